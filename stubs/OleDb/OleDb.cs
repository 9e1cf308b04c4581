// Stand-in for the System.Data.OleDb members that MeterDueDatabase calls. SQL Server and its
// OLE DB provider cannot be had off Windows (Mono's OleDb is not implemented), so these classes
// hand the same SQL to MariaDB through MySqlConnector. Compiled only when not building on Windows.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Date = 7
    }

    public class OleDbConnection : IDisposable
    {
        internal readonly MySqlConnection Connection;

        /// <summary>
        /// Takes SERVER, DATABASE, UID and PWD of the OLE DB connection string; the rest
        /// (Provider, DRIVER, ...) belongs to the provider this replaces.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            if (given.TryGetValue("SERVER", out object server))
                builder.Server = server.ToString();
            if (given.TryGetValue("DATABASE", out object database))
                builder.Database = database.ToString();
            if (given.TryGetValue("UID", out object user))
                builder.UserID = user.ToString();
            if (given.TryGetValue("PWD", out object password))
                builder.Password = password.ToString();
            Connection = new MySqlConnection(builder.ConnectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// Parameters fill the '?' placeholders by position, as OLE DB does; their names are ignored.
    /// </summary>
    public class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> Items = new List<OleDbParameter>();

        public OleDbParameter Add(string name, OleDbType type)
        {
            OleDbParameter parameter = new OleDbParameter();
            Items.Add(parameter);
            return parameter;
        }

        public OleDbParameter AddWithValue(string name, object value)
        {
            OleDbParameter parameter = new OleDbParameter { Value = value };
            Items.Add(parameter);
            return parameter;
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public class OleDbCommand : IDisposable
    {
        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        private MySqlCommand Build()
        {
            // SQL Server's Convert(INT, expr) is the one form of the given SQL that MariaDB rejects.
            string sql = Regex.Replace(CommandText, @"Convert\(\s*INT\s*,\s*([^)]+)\)", "CAST($1 AS SIGNED)", RegexOptions.IgnoreCase);
            MySqlCommand command = new MySqlCommand(sql, Connection.Connection);
            foreach (OleDbParameter parameter in Parameters.Items)
            {
                command.Parameters.Add(new MySqlParameter { Value = parameter.Value ?? DBNull.Value });
            }
            return command;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Build().ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            using (MySqlCommand command = Build())
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly MySqlDataReader reader;

        internal OleDbDataReader(MySqlDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows
        {
            get { return reader.HasRows; }
        }

        public int FieldCount
        {
            get { return reader.FieldCount; }
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object GetValue(int ordinal)
        {
            return reader.GetValue(ordinal);
        }

        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
