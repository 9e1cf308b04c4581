/*
 * Gives every test the same starting point. Each instance recreates the MariaDB test database from
 * db/schema.sql, seeds one customer, one equipment with one meter and one contract whose bill date
 * is two days out, clears the Maildir, and resets the Program statics and connection string. Tests
 * then change the seed with Exec, drive the program through RunAutomated, and read results back
 * with Mails, Log and EmailStatus. Parallel runs are disabled for the assembly because all tests
 * share one database, one Maildir and the static Program state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireVia.Tests
{
    /// <summary>
    /// Each test starts behind the licence check with its own database (db/schema.sql plus one due
    /// contract), an empty Maildir and the program's static state reset, as a run past the check.
    /// </summary>
    public abstract class RunTestBase
    {
        /// <summary>
        /// Four levels up from the test binary folder is taken as the root that holds
        /// db/schema.sql.
        /// </summary>
        protected static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Environment variables can override these local defaults; Var holds the Maildir and each
        /// test's folder.
        /// </summary>
        protected static readonly string Var = Environment.GetEnvironmentVariable("MD_VAR") ?? "/tmp/meterdue";
        protected static readonly string User = Environment.GetEnvironmentVariable("MD_USER") ?? "meterdue";
        protected static readonly string Password = Environment.GetEnvironmentVariable("MD_PASSWORD") ?? "meterdue-pw";
        protected const string TestDb = "meterdue_test";
        protected static readonly string MailDir = Path.Combine(Var, "Maildir", "new");
        /// <summary>
        /// Set per instance, so each test gets a fresh folder for its log, index file and
        /// connection files.
        /// </summary>
        protected readonly string Folder = Path.Combine(Var, "tests", Guid.NewGuid().ToString("N"));
        protected static DateTime Today { get { return DateTime.Today; } }

        protected RunTestBase()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            using (MySqlConnection conn = new MySqlConnection(Connection(null)))
            {
                conn.Open();
                // Connection(null) names no database, so the script can drop and recreate it. USE
                // makes the schema land in the new database.
                new MySqlCommand(string.Format("DROP DATABASE IF EXISTS {0}; CREATE DATABASE {0}; USE {0}; {1}", TestDb, File.ReadAllText(Path.Combine(Root, "db", "schema.sql"))), conn).ExecuteNonQuery();
            }
            Exec("INSERT INTO tblMillennium (Module1, Module2, lngIdentifier) VALUES (0, 0, 1000)");
            Exec("INSERT INTO tblOptions VALUES (@p0, 1, 5, 5)", Folder);
            Exec("INSERT INTO tblPreferences VALUES ('https://portal.example/')");
            Exec("INSERT INTO tblPreferencesEmail VALUES ('Meter readings due', 'Thank you.', 'This is an automated message.', 'Please send your meter readings.', 0, 1, 1, NULL, 0, '', 3)");
            Exec("INSERT INTO tblPreferencesPaging VALUES ('127.0.0.1', 2525, 100, 0, 'meters@service.example', 'Service Desk', '', '', 0, 0)");
            Exec("INSERT INTO tblCustomers VALUES ('C100', 'Acme Printing', 'office@acme.example', 1)");
            Exec("INSERT INTO tblMCMN VALUES (1, 'Copier', 'X200')");
            AddEquipment(10, "meters@acme.example");
            // Contract 1 runs from a year ago to a year ahead. Its contract meter 1000 links meter
            // 100 with a last billed reading of 500, and the bill date two days out is the due
            // date the mails show.
            Exec("INSERT INTO tblServiceEquipmentContract VALUES (1, 'C100', @p0, @p1, 1, 0, 1, NULL)", Today.AddDays(-365), Today.AddDays(365));
            Exec("INSERT INTO tblServiceEquipmentContractMeter VALUES (1000, 1, 100, 500)");
            Exec("INSERT INTO tblServiceEquipmentContractMeterBilling VALUES (1, @p0, NULL)", Today.AddDays(2));

            Directory.CreateDirectory(MailDir);
            // Deletes earlier tests' messages, so Mails sees only this run's.
            foreach (string file in Directory.GetFiles(MailDir))
                File.Delete(file);
            // Program keeps its run state in statics, so each one is reset here. Log reads the
            // file named by sLogPath plus sFileName.
            Program.FilterDataSet = new DataSetFilter();
            Program.sInstallDir = Folder + "/";
            Program.sLogPath = Folder;
            Program.sFileName = "/run.log";
            Program.iEmailingType = 0;
            Program.hasMeterCenter = false;
            Program.lTotalEntries = Program.iTotalSECExpired = Program.iTotalSECNotAuto = Program.iTotalSECReadingGood = 0;
            Program.iTotalMeterOutCallBufer = Program.iTotalEmailsSent = Program.iTotalSECFrequency = 0;
            // Writes both connection files, then lets the database layer build its connection
            // string from the test folder.
            WriteConnectionFiles(Folder, Encrypt(Password));
            MeterDueDatabase.getUserConnectionString(Folder);
        }

        protected static string Connection(string database)
        {
            // A null database becomes an empty name, which connects without choosing a database.
            return new MySqlConnectionStringBuilder { Server = "127.0.0.1", UserID = User, Password = Password, Database = database ?? "" }.ConnectionString;
        }

        /// <summary>Runs SQL on the test database with @p0, @p1, ... bound to values.</summary>
        protected static void Exec(string sql, params object[] values)
        {
            // The result is discarded; Scalar opens a fresh connection for every call.
            Scalar(sql, values);
        }

        protected static object Scalar(string sql, params object[] values)
        {
            using (MySqlConnection conn = new MySqlConnection(Connection(TestDb)))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                // Value i is bound to @p{i}, so the SQL must name @p0, @p1, ... in the order the
                // values are passed.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>One equipment of customer C100 with one meter (SEMID = id * 10) on contract 1.</summary>
        protected static void AddEquipment(int id, string email)
        {
            // The serial is SN-{id} and the unit is U-{id}. For example, id 10 gives SN-10 and
            // U-10, with meter 100.
            Exec("INSERT INTO tblServiceEquipment VALUES (@p0, 'C100', 1, @p1, @p2, 'Main office', 'printer.local', 'Lobby copier', @p3)", id, "SN-" + id, "U-" + id, email);
            Exec("INSERT INTO tblServiceEquipmentMeter VALUES (@p0, @p1, 'Black', 'Panel')", id * 10, id);
        }

        /// <summary>msclient.xml in the install folder; ms.xml in the test's data folder.</summary>
        protected void WriteConnectionFiles(string installFolder, string cipher)
        {
            // msclient.xml names the test database and server. ms.xml holds the user and the given
            // cipher and is always written under this test's Folder, even when installFolder
            // differs.
            File.WriteAllText(Path.Combine(installFolder, "msclient.xml"), string.Format("<settings><config><database>{0}</database><server>127.0.0.1</server><path>{1}/data/ms.mdf</path></config></settings>", TestDb, Folder));
            File.WriteAllText(Path.Combine(Folder, "data", "ms.xml"), string.Format("<settings><connectionString><user>{0}</user><password>{1}</password></connectionString></settings>", User, cipher));
        }

        /// <summary>The form of the stored password that MS_Encrypt.Decrypt reads back.</summary>
        protected static string Encrypt(string text)
        {
            // The key is the MD5 hash of the SecurityKey setting and the mode is ECB, matching
            // Decrypt with useHashing true. Padding stays at the TripleDES default, PKCS7.
            using (MD5 md5 = MD5.Create())
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(System.Configuration.ConfigurationManager.AppSettings["SecurityKey"]));
                des.Mode = CipherMode.ECB;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        protected static void RunAutomated()
        {
            // Selection first, then processing, the two steps an automated run takes.
            MeterDueDatabase.BuildSECList_FromQuery();
            MeterDueDatabase.ProcessContracts();
        }

        /// <summary>The delivered messages, oldest first, line ends as \\n, quoted-printable text decoded.</summary>
        protected static List<string> Mails()
        {
            // Normalises line ends and drops quoted-printable soft breaks (an = at line end). It
            // then turns each =XX hex escape into the character with that code, so =3D becomes =.
            // Files are ordered by last write time, so the first delivered message comes first.
            return Directory.GetFiles(MailDir).OrderBy(File.GetLastWriteTimeUtc).Select(file =>
                Regex.Replace(Regex.Replace(File.ReadAllText(file).Replace("\r\n", "\n"), "=\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())).ToList();
        }

        protected string Log()
        {
            // This is the same path as sLogPath plus sFileName from the constructor; the text is
            // empty when the run wrote no log.
            string path = Folder + "/run.log";
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        protected static string EmailStatus(int secId)
        {
            // The as cast gives null both for a NULL status and when no contract matches.
            return Scalar("SELECT strEmailStatus FROM tblServiceEquipmentContract WHERE lngSECID = @p0", secId) as string;
        }
    }
}
