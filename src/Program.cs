/*
 * Runs the meter-due notification job once from the console. It reads the optional date argument,
 * which also selects the source of the contract list, then finds the folder for connection
 * settings, checks the modules, loads the log path, builds the contract list, processes the
 * contracts and writes the totals to both the log and the console. Its static fields are the
 * shared state of the run: FilterDataSet supplies the preferences that Email.cs reads, hasCP and
 * hasMeterCenter gate behaviour, and the counters are raised during processing and reported at the
 * end. WriteToFile appends one line to the run's log file on each call.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Melmeza.MiracleService.Encrypt;

namespace BrireVia
{
    class Program
    {
        public static string sLogPath = "";
        /// <summary>
        /// Always ends with a backslash, so file names can be appended directly.
        /// </summary>
        public static string sInstallDir = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
        /// <summary>
        /// File name for writing log
        /// </summary>
        public static string sFileName = "";
        /// <summary>
        /// Set in Main from the first argument, or to the current time when there are no arguments.
        /// </summary>
        public static DateTime dAgingDate = DateTime.MinValue;
        /// <summary>
        /// 0 builds the contract list from a database query; 1 loads it from the index file.
        /// </summary>
        public static int iEmailingType = 0;
        public static int lTotalEntries = 0;
        public static int iTotalSECExpired = 0;
        public static int iTotalSECNotAuto = 0;
        public static int iTotalSECReadingGood = 0;
        public static int iTotalMeterOutCallBufer = 0;
        /// <summary>
        /// Raised by the Email send methods after each successful send.
        /// </summary>
        public static int iTotalEmailsSent = 0;
        public static int iTotalSECFrequency = 0;

        public static bool hasCP = false;
        /// <summary>
        /// When true, the relay and SendGrid senders also set the reply-to address.
        /// </summary>
        public static bool hasMeterCenter = false;

        // Client AWS Server
        public static string sClient_AWSPath = @"C:\Users\PhotonUser\My Files\Home Folder";

        /// <summary>
        /// Holds the Preferences table whose first row configures every send; in index mode it is
        /// filled from the index file.
        /// </summary>
        public static DataSetFilter FilterDataSet = new DataSetFilter();
        static void Main(string[] args)
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();           
            System.Reflection.AssemblyName assemblyName = assembly.GetName();
            //screen titlebar
            Console.Title = "Miracle Service Meter Due Notifications";
            Console.WriteLine(string.Format("Miracle Service Meter Due Notifications :: {0}", assemblyName.Version.ToString()));
            Console.WriteLine("\n");
            //get log path
            sFileName = string.Format(@"{0}\{1}", sLogPath, "MSMeterDue_" + DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss") + ".txt");

            // Check argument if there is Aging Date
            if (args.Length > 0)
            {
                // Only the text before the first '|' is used. Convert.ToDateTime throws
                // FormatException on text that is not a date, which ends the run before the
                // database is touched.
                string[] args2 = args[0].Split('|');
                dAgingDate = Convert.ToDateTime(args2[0]);
                iEmailingType = 1; //using index
            }
            else
            {
                iEmailingType = 0; //using query
                dAgingDate = DateTime.Now;
            }

            // Check if there is AWSPath
            string sAWSPath = sInstallDir;
            // When the client folder exists, connection settings are sought there instead of
            // beside the executable.
            if (isRunningAWS(sClient_AWSPath))
            {
                sAWSPath = sClient_AWSPath;
            }

            // Connection setup runs first, before checkModules and the log-path query.
            MeterDueDatabase.getUserConnectionString(sAWSPath);
            MeterDueDatabase.checkModules();
            sLogPath = MeterDueDatabase.getDataField2("SELECT strLogFilePath FROM tblOptions");

            // A result of "ERROR" skips the whole job; the console then waits for Enter so the
            // window stays open.
            if (!sLogPath.Equals("ERROR"))
            {
                // Without the Customer Portal flag, the run logs the refusal and exits with code
                // 0.
                if (!hasCP)
                {
                    WriteToFile("Attempted to run Miracle Service Meter Due Notifications without Customer Portal enabled.");
                    Environment.Exit(0);
                }
                WriteToFile(string.Format("Miracle Service Meter Due Notifications :: {0}", assemblyName.Version.ToString()));
                WriteToFile(string.Format("Emailing Type: {0}", iEmailingType));
                WriteToFile(string.Format("Aging Date: {0}", dAgingDate.ToShortDateString()));
                Console.WriteLine(string.Format("Running meter due notification with emailing type: {0}", iEmailingType));
                Console.WriteLine("\n");
                // Either builder must run before ProcessContracts.
                if (iEmailingType == 0)
                {
                    MeterDueDatabase.BuildSECList_FromQuery();
                }
                else
                {
                    BuildSECList_FromIndex();
                }
                MeterDueDatabase.ProcessContracts();

                WriteToFile(string.Format("Total Metered Contracts Processed: {0}", lTotalEntries));
                WriteToFile(string.Format("Total Emails successfully sent: {0}", iTotalEmailsSent));
                WriteToFile(string.Format("Total Contracts with Current Readings and not processed: {0}", iTotalSECReadingGood));
                WriteToFile(string.Format("Total Contracts Expired and not sent: {0}", iTotalSECExpired));
                WriteToFile(string.Format("Total Contracts not set for Automatic Notifications and not sent: {0}", iTotalSECNotAuto));
                WriteToFile(string.Format("Total Contracts not under Frequency Check and not processed: {0}", iTotalSECFrequency));
                WriteToFile(string.Format("Total Contracts outside Call Buffer and not processed: {0}", iTotalMeterOutCallBufer));
                Console.WriteLine(string.Format("Total Metered Contracts Processed: {0}", lTotalEntries));
                Console.WriteLine(string.Format("Total Emails successfully sent: {0}", iTotalEmailsSent));
                Console.WriteLine(string.Format("Total Contracts with Current Readings and not processed: {0}", iTotalSECReadingGood));
                Console.WriteLine(string.Format("Total Contracts Expired and not sent: {0}", iTotalSECExpired));
                Console.WriteLine(string.Format("Total Contracts not set for Automatic Notifications and not sent: {0}", iTotalSECNotAuto));
                Console.WriteLine(string.Format("Total Contracts not under Frequency Check and not processed: {0}", iTotalSECFrequency));
                Console.WriteLine(string.Format("Total Contracts outside Call Buffer and not processed: {0}", iTotalMeterOutCallBufer));
                Console.WriteLine("Meter Due Email complete");
                // Runs started with an argument keep the console open until Enter is pressed;
                // query runs end at once.
                if (iEmailingType == 1)
                    Console.ReadLine();
                Application.Exit();
            }
            else
            {
                Console.ReadLine();
                Application.Exit();
            }
        }

        private static void BuildSECList_FromIndex()
        {
            // The FileStream constructor throws FileNotFoundException if the index file is
            // missing, before the try block is entered.
            System.IO.FileStream fs = new System.IO.FileStream(sInstallDir + "\\" + "MeterDueEmail.index", System.IO.FileMode.Open);
            try
            {
                //deserialize and load the dataset...
                FilterDataSet.ReadXml(fs);
            }
            finally
            {
                fs.Close();
                fs.Dispose();
                FilterDataSet.Dispose();
            }
        }

        /// <summary>
        /// Each call opens the log in append mode, writes one line and closes it, so every line is
        /// on disk before the next step runs.
        /// </summary>
        public static void WriteToFile(string lineText)
        {
            
            try
            {
                string sPath = "";
                try
                {
                    // Creates the log folder on first use. If the check or the creation fails, the
                    // same path is still tried, and the write below reports any failure.
                    if (!System.IO.Directory.Exists(sLogPath))
                    {
                        System.IO.Directory.CreateDirectory(sLogPath);
                    }
                    sPath = string.Format(@"{0}{1}", sLogPath, sFileName);
                }
                catch
                {
                    sPath = string.Format(@"{0}{1}", sLogPath, sFileName);
                }

                TextWriter Tex = new StreamWriter(sPath, true);
                Tex.WriteLine(lineText);
                Tex.Close();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message starts with the
                // method name; the original exception is not kept as InnerException.
                throw new Exception("BrireVia.WriteToFile(): " + ex.Message);
            }
        }
        /// <summary>
        /// Get the login credentials
        /// </summary>
        /// <param name="xmlpath">xml file path</param>
        /// <returns>Connection string</returns>
        public static string getLoginCredentials(string xmlpath)
        {
            // The first connectionString element's first child holds the user name and its second
            // child the encrypted password, which MS_Encrypt.Decrypt turns back into text. Any
            // failure, such as a missing file, element or child, yields the empty pair
            // "UID=;PWD=".
            try
            {
                string username = "";
                string password = "";

                XmlDocument doc = new XmlDocument();
                doc.Load(xmlpath);
                XmlNodeList connectionString = doc.GetElementsByTagName("connectionString");
                username = connectionString[0].ChildNodes.Item(0).InnerText.Trim();
                password = connectionString[0].ChildNodes.Item(1).InnerText.Trim();

                return string.Format("UID={0};PWD={1}", username, MS_Encrypt.Decrypt(password, true));
            }
            catch (Exception)
            {
                return "UID=;PWD=";
            }
        }

        public static bool isRunningAWS(string sClientAWSPath)
        {
            // Returns false both for a missing folder and for any error raised while checking.
            try
            {
                if (Directory.Exists(sClientAWSPath)) return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }        
    }
}
