/*
 * Holds one run's working data as a typed DataSet of three tables: Preferences, Contracts and
 * Details. A generic FilterDataTable base builds each table's columns from name/type pairs and
 * hooks row creation, so every row a table makes is its matching typed row class. Callers get a
 * detached row from a NewXRow method, fill it (the tests use ItemArray, which follows the column
 * order given here) and add it with the matching AddXRow. Preferences and Contracts rows expose
 * read-only typed getters, while Details rows are read through the plain DataRow indexer.
 */
using System;
using System.Data;

namespace BrireVia
{
    /// <summary>
    /// The run's data: one Preferences row, the selected Contracts and the Details (meters) of the
    /// contract being processed. Rows are filled by position, so the column order is fixed.
    /// </summary>
    public class DataSetFilter : DataSet
    {
        /// <summary>
        /// Each table is created once with the data set and never replaced, so a reference taken to
        /// it stays valid for the data set's whole life.
        /// </summary>
        public PreferencesDataTable Preferences { get; } = new PreferencesDataTable();
        public ContractsDataTable Contracts { get; } = new ContractsDataTable();
        public DetailsDataTable Details { get; } = new DetailsDataTable();

        /// <summary>
        /// The tables become part of the DataSet only once they are added to Tables, so WriteXml
        /// and ReadXml cover them. DataSetName becomes the root element of that XML.
        /// </summary>
        public DataSetFilter()
        {
            DataSetName = "DataSetFilter";
            Tables.Add(Preferences);
            Tables.Add(Contracts);
            Tables.Add(Details);
        }

        /// <summary>
        /// A table whose rows are of type TRow; columns are given as name and type pairs.
        /// </summary>
        public abstract class FilterDataTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// This factory turns the framework's DataRowBuilder into a TRow. NewRowFromBuilder
            /// calls it, so every row NewRow makes is a TRow instance.
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> createRow;

            protected FilterDataTable(string tableName, Func<DataRowBuilder, TRow> createRow, params object[] columns) : base(tableName)
            {
                this.createRow = createRow;
                // The columns must alternate name and Type. For example, "SECID", typeof(int),
                // "CustomerID", typeof(string) gives two columns. The step of 2 pairs each name
                // with the element after it, so an odd count fails on the last index.
                for (int i = 0; i < columns.Length; i += 2)
                {
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
                }
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// The cast holds because every row of this table is created through createRow as a
            /// TRow. The index is zero-based, and an out-of-range value throws from Rows.
            /// </summary>
            public TRow this[int index]
            {
                get { return (TRow)Rows[index]; }
            }

            /// <summary>
            /// NewRow calls NewRowFromBuilder below, which is why this cast is valid. The returned
            /// row carries the column defaults and stays detached until it is added to Rows.
            /// </summary>
            protected TRow NewTypedRow()
            {
                return (TRow)NewRow();
            }

            /// <summary>
            /// Tells DataTable which row class this table uses, matching what createRow returns.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return createRow(builder);
            }
        }

        public class PreferencesDataTable : FilterDataTable<PreferencesRow>
        {
            /// <summary>
            /// Rows are filled by position, so this column order matters. Moving one pair shifts
            /// every later value into the wrong column.
            /// </summary>
            public PreferencesDataTable() : base("Preferences", builder => new PreferencesRow(builder),
                "Subject", typeof(string), "BodyEnd", typeof(string), "AutoMsg", typeof(string), "Body", typeof(string),
                "ShowCPURL", typeof(bool), "IncNewMeterReadings", typeof(bool), "EmailTemplateID", typeof(int),
                "ReplyAddress", typeof(string), "intInternalSendingType", typeof(int), "sInternalEmail", typeof(string),
                "lngEmailApp", typeof(int), "MeterNoticeURL", typeof(string), "EmailFrequency", typeof(int),
                "SendEmailBuffer", typeof(int), "Host", typeof(string), "Port", typeof(int), "Timeout", typeof(int),
                "Authenticate", typeof(bool), "SenderAddress", typeof(string), "SenderName", typeof(string),
                "UserName", typeof(string), "Password", typeof(string), "SSL", typeof(bool), "SMTPDelay", typeof(int))
            {
            }

            public PreferencesRow NewPreferencesRow()
            {
                return NewTypedRow();
            }

            public void AddPreferencesRow(PreferencesRow row)
            {
                Rows.Add(row);
            }
        }

        public class ContractsDataTable : FilterDataTable<ContractsRow>
        {
            /// <summary>
            /// The tests fill a contract row by ItemArray in exactly this order, from SECID to
            /// CurrentUser.
            /// </summary>
            public ContractsDataTable() : base("Contracts", builder => new ContractsRow(builder),
                "SECID", typeof(int), "CustomerID", typeof(string), "SECEndDate", typeof(DateTime), "NMBD", typeof(DateTime),
                "EmailAuto", typeof(bool), "WebActive", typeof(bool), "CurrentUser", typeof(string))
            {
            }

            public ContractsRow NewContractsRow()
            {
                return NewTypedRow();
            }

            public void AddContractsRow(ContractsRow row)
            {
                Rows.Add(row);
            }
        }

        public class DetailsDataTable : FilterDataTable<DetailsRow>
        {
            public DetailsDataTable() : base("Details", builder => new DetailsRow(builder),
                "SECMID", typeof(int), "SEMID", typeof(int), "SEID", typeof(int), "MeterLocation", typeof(string),
                "MeterName", typeof(string), "SN", typeof(string), "UnitID", typeof(string), "CustomerID", typeof(string),
                "Location", typeof(string), "IPAddress", typeof(string), "Email", typeof(string), "Description", typeof(string),
                "ModelClass", typeof(string), "ModelNumber", typeof(string), "CompanyName", typeof(string),
                "LastBilledReading", typeof(int), "LastBilledDate", typeof(DateTime), "CurrentReading", typeof(int),
                "CurrentDate", typeof(DateTime), "FailReason", typeof(int), "bSendEmail", typeof(bool))
            {
                // These four columns default to 0 or false, so a new row that never sets them
                // reads a value instead of DBNull. The other columns stay DBNull until they are
                // set.
                Columns["LastBilledReading"].DefaultValue = 0;
                Columns["CurrentReading"].DefaultValue = 0;
                Columns["FailReason"].DefaultValue = 0;
                Columns["bSendEmail"].DefaultValue = false;
            }

            public DetailsRow NewDetailsRow()
            {
                return NewTypedRow();
            }

            public void AddDetailsRow(DetailsRow row)
            {
                Rows.Add(row);
            }
        }

        public class PreferencesRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so rows are made only through the table's factory.
            /// Outside callers use NewPreferencesRow.
            /// </summary>
            internal PreferencesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Subject { get { return Text("Subject"); } }
            public string BodyEnd { get { return Text("BodyEnd"); } }
            public string AutoMsg { get { return Text("AutoMsg"); } }
            public string Body { get { return Text("Body"); } }
            /// <summary>
            /// The bool and int getters cast the cell directly, so a DBNull cell in one of these
            /// columns throws InvalidCastException. Only the string getters go through Text.
            /// </summary>
            public bool ShowCPURL { get { return (bool)this["ShowCPURL"]; } }
            public bool IncNewMeterReadings { get { return (bool)this["IncNewMeterReadings"]; } }
            public int EmailTemplateID { get { return (int)this["EmailTemplateID"]; } }
            public string ReplyAddress { get { return Text("ReplyAddress"); } }
            public int intInternalSendingType { get { return (int)this["intInternalSendingType"]; } }
            public string sInternalEmail { get { return Text("sInternalEmail"); } }
            public int lngEmailApp { get { return (int)this["lngEmailApp"]; } }
            public string MeterNoticeURL { get { return Text("MeterNoticeURL"); } }
            public int EmailFrequency { get { return (int)this["EmailFrequency"]; } }
            public int SendEmailBuffer { get { return (int)this["SendEmailBuffer"]; } }
            public string Host { get { return Text("Host"); } }
            public int Port { get { return (int)this["Port"]; } }
            public string SenderAddress { get { return Text("SenderAddress"); } }
            public string SenderName { get { return Text("SenderName"); } }
            public string UserName { get { return Text("UserName"); } }
            public string Password { get { return Text("Password"); } }
            public bool SSL { get { return (bool)this["SSL"]; } }
            public int SMTPDelay { get { return (int)this["SMTPDelay"]; } }

            /// <summary>
            /// Maps DBNull to null, so a string getter can be read on an unset cell. Any other
            /// value must be a string.
            /// </summary>
            private string Text(string column)
            {
                return IsNull(column) ? null : (string)this[column];
            }
        }

        public class ContractsRow : DataRow
        {
            internal ContractsRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// SECID, the two dates and the two flags are cast without a null check, so these
            /// columns must be set before they are read. CustomerID and CurrentUser return null for
            /// DBNull.
            /// </summary>
            public int SECID { get { return (int)this["SECID"]; } }
            public string CustomerID { get { return IsNull("CustomerID") ? null : (string)this["CustomerID"]; } }
            public DateTime SECEndDate { get { return (DateTime)this["SECEndDate"]; } }
            public DateTime NMBD { get { return (DateTime)this["NMBD"]; } }
            public bool EmailAuto { get { return (bool)this["EmailAuto"]; } }
            public bool WebActive { get { return (bool)this["WebActive"]; } }
            public string CurrentUser { get { return IsNull("CurrentUser") ? null : (string)this["CurrentUser"]; } }
        }

        /// <summary>
        /// There are no typed getters here; cells are read and written through the DataRow indexer
        /// by column name.
        /// </summary>
        public class DetailsRow : DataRow
        {
            internal DetailsRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }
}
