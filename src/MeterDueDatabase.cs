/*
 * Builds a database connection from local XML settings, then finds service contracts with open
 * meter bills due by a look-ahead date and e-mails meter-reading reminders.
 * getUserConnectionString sets the static ConnectionString that every query uses, so it must run
 * first. BuildSECList_FromQuery fills Program.FilterDataSet.Contracts. ProcessContracts then loads
 * one Preferences row, fills Details with one contract's meters at a time, and classifies each
 * meter with GetReadings and checkFrequencyDay. Qualifying meters are sent through
 * doFormatStandard or doFormatHTML, and the contract is stamped by updateSECStatus. Progress goes
 * to Program's log and counters, which the loop updates as shared state.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.Xml;
using System.Data;
using System.IO;
using Melmeza.MiracleService.Database;

namespace BrireVia {
    /// <summary>
    /// All members are static. They share ConnectionString and the tables and counters on Program,
    /// so there is no per-instance state.
    /// </summary>
    class MeterDueDatabase {

        /// <summary>
        /// Assigned only by getUserConnectionString. Every method that opens its own connection,
        /// including getDataField2, reads it at call time.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Reads server and database names from msclient.xml in the install folder. Reads a
        /// credentials fragment from ms.xml beside the configured path. Joins all three into an
        /// SQLOLEDB connection string.
        /// </summary>
        public static void getUserConnectionString(string sInstallPath) {

            string sXMLDBPath;
            string sXMLServerName;
            string sXMLDatabaseName;
            string sCredentials;

            XmlDocument xdoc = new XmlDocument();
            // The file name is joined to the install path with a backslash, so sInstallPath is
            // expected without a trailing separator.
            xdoc.Load(string.Format(@"{0}\msclient.xml", sInstallPath));
            // Only the first element named config is used. If there is none, nodelist[0] is null
            // and the next lines throw.
            XmlNodeList nodelist = xdoc.GetElementsByTagName("config");


            // Children are read by position, not by name. The first three child nodes must be, in
            // order, the database name, the server name and a file path. Any extra node placed
            // before them, such as an XML comment, shifts every value.
            sXMLDatabaseName = nodelist[0].ChildNodes.Item(0).InnerText.Trim();
            sXMLServerName = nodelist[0].ChildNodes.Item(1).InnerText.Trim();
            sXMLDBPath = nodelist[0].ChildNodes.Item(2).InnerText.Trim();

            // Only the directory part of the third value is used. A value like dir\file gives
            // dir\ms.xml as the credentials file.
            sCredentials =  Program.getLoginCredentials(string.Format(@"{0}\ms.xml", Path.GetDirectoryName(sXMLDBPath)));

            // The credentials text is appended unchanged as the last part. It must already be in
            // key=value; form to yield a valid connection string.
            ConnectionString = string.Format("Provider=SQLOLEDB;DRIVER=SQL Server;SERVER={0};Persist Security Info=True;DATABASE={1};{2}", sXMLServerName, sXMLDatabaseName, sCredentials);
        }

        /// <summary>
        /// Returns the first column of the first row of sqlText as a string. It uses its own
        /// short-lived connection, separate from any connection a caller holds open.
        /// </summary>
        public static string getDataField2(string sqlText) {
            try {
                string ret = "";

                using(OleDbConnection conn = new OleDbConnection(ConnectionString)) {
                    conn.Open();

                    using (OleDbCommand cmd = new OleDbCommand()) {

                        cmd.Connection = conn;

                        using (OleDbDataReader rd = getDataReader(cmd, sqlText)) {
                            // Read's result is ignored. HasRows decides whether a value exists.
                            rd.Read();


                            if (rd.HasRows) {
                                // A NULL value becomes an empty string through DBNull.ToString.
                                // Callers therefore see the same "" for a NULL field and for no
                                // rows at all.
                                ret = rd.GetValue(0).ToString();
                            }
                            rd.Close();
                            rd.Dispose();
                        }

                        cmd.Dispose();

                    }

                    conn.Dispose();
                }

                return ret;
            }

            catch (Exception e) {
                // Every failure, including a bad connection string, is reported only on the
                // console and turned into the literal "ERROR". Callers that convert the result to
                // a number will throw on it.
                Console.WriteLine(string.Format("db.getDataField2(): {0}", e.Message));
                return "ERROR";
            }
        }

        /// <summary>
        /// Sets the command text and executes it. Any parameters must already be on cmd, and cmd's
        /// connection must be open. An open reader holds its connection, so callers close each
        /// reader before running the next command on that connection.
        /// </summary>
        public static OleDbDataReader getDataReader(OleDbCommand cmd, string sqlText) {

            try {
                cmd.CommandText = sqlText;
                return cmd.ExecuteReader();
            }
            catch (Exception e) {
                // The rethrown exception keeps only the original message with a prefix, not the
                // original exception object.
                throw new Exception("db.getDataReader(): " + e.Message);
            }


        }

        /// <summary>
        /// Sets two flags on Program from bit masks in single-row license fields. Each query goes
        /// through getDataField2 and its own connection.
        /// </summary>
        public static void checkModules() {
            int iMod1, iMod2;

            iMod1 = Convert.ToInt32(getDataField2("SELECT Module1 FROM tblMillennium"));
            // Worked example: Module1 = 1030 gives 1030 & 1024 = 1024, so hasCP becomes true.
            // Module1 = 6 gives 0, so it becomes false.
            Program.hasCP = ((iMod1 & 1024) == 1024);

            iMod2 = Convert.ToInt32(getDataField2("SELECT Module2 FROM tblMillennium"));
            // Same test on Module2 with mask 16. For example, 20 & 16 = 16, so hasMeterCenter is
            // true.
            Program.hasMeterCenter = ((iMod2 & 16) == 16);
        }

        /// <summary>
        /// Builds one Preferences row from three tables, using the caller's open connection. It
        /// appends that row to Program.FilterDataSet.Preferences, whose row 0 the rest of this
        /// class reads.
        /// </summary>
        public static void SetEmailPreferences(OleDbConnection dbConn) {

            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = dbConn;
            OleDbDataReader rs = null;

            try {
                // The new row belongs to no table until AddPreferencesRow at the end. Nothing is
                // visible to other methods if a step fails first.
                DataSetFilter.PreferencesRow pre = Program.FilterDataSet.Preferences.NewPreferencesRow();
                // Read through getDataField2 on a separate connection. A lookup failure stores the
                // text "ERROR" as the URL.
                string sMeterNoticeURL = getDataField2("SELECT sMeterNoticeURL FROM tblPreferences");

                // This select list is copied by column position into the row's first eleven
                // columns. Its order must match the Preferences table's column order.
                rs = getDataReader(cmd, "SELECT MDSubject, MDBodyEnd, MDAutoMsg, MDBody, ysnShowCPURL, ysnIncludeNewMeterReadings, lngEmailTemplateID, strReplyAddress, intInternalSendingType, sInternalEmail, lngEmailApp FROM tblPreferencesEmail");

                if (rs.Read()) {
                    for (int i = 0; i < rs.FieldCount; i++) {
                        pre[i] = rs.GetValue(i);
                    }
                    // The URL is stored only when tblPreferencesEmail has a row.
                    pre["MeterNoticeURL"] = sMeterNoticeURL;
                }
                rs.Close();



                // The same command is reused. Only CommandText changes, and there are no
                // parameters to clear.
                rs = getDataReader(cmd, "SELECT intEmailFrequency, intSendEmailBuffer FROM tblOptions");

                if (rs.Read()) {
                    pre["EmailFrequency"] = Convert.ToInt32(rs["intEmailFrequency"]);
                    pre["SendEmailBuffer"] = Convert.ToInt32(rs["intSendEmailBuffer"]);
                }
                rs.Close();

                rs = getDataReader(cmd, "SELECT SMTPHost, SMTPPort, SMTPTimeout, SMTPAuthenticate, SMTPSenderAddress, SMTPSenderName, SMTPUserName, SMTPpassword, ysnSSL, SMTPDelay FROM tblPreferencesPaging");

                if (rs.Read()) {

                    pre["Host"] = rs["SMTPHost"].ToString();
                    pre["Port"] = Convert.ToInt32(rs["SMTPPort"]);
                    pre["Timeout"] = Convert.ToInt32(rs["SMTPTimeout"]);
                    // The value is converted to text and parsed. It must read as "True" or
                    // "False", or Convert.ToBoolean throws and the row is never added.
                    pre["Authenticate"] = Convert.ToBoolean(rs["SMTPAuthenticate"].ToString());
                    pre["SenderAddress"] = rs["SMTPSenderAddress"].ToString();
                    pre["SenderName"] = rs["SMTPSenderName"].ToString();
                    pre["UserName"] = rs["SMTPUserName"].ToString();
                    pre["password"] = rs["SMTPpassword"].ToString();
                    pre["SSL"] = Convert.ToBoolean(rs["ysnSSL"].ToString()); 
                    pre["SMTPDelay"] = Convert.ToInt32(rs["SMTPDelay"]);
                }

                rs.Close();

                // The row is added even when some of the three queries found no row; those columns
                // keep whatever the new row started with.
                Program.FilterDataSet.Preferences.AddPreferencesRow(pre);

                cmd.Dispose();
            }

            catch (Exception e) {
                // If getDataReader threw before the first assignment, rs is still null here.
                if (rs != null)
                    rs.Close();
                cmd.Dispose();
                // On any failure no Preferences row is added. ProcessContracts' later read of
                // Preferences[0] then throws and ends the run in its outer catch.
                Program.WriteToFile(string.Format("db.SetEmailPreferences \r\n Error = {0}", e.ToString()));
            }
        }

        /// <summary>
        /// Loads into Program.FilterDataSet.Contracts one row per active, uncancelled contract that
        /// has an unbilled meter billing dated on or before today plus the aging days.
        /// </summary>
        public static void BuildSECList_FromQuery() {

            using (OleDbConnection dbConn = new OleDbConnection(ConnectionString)) {

                dbConn.Open();

                string strSQL;
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = dbConn;
                OleDbDataReader rs = null;

                try {

                    // An empty or "ERROR" result from the lookup makes this conversion throw. The
                    // catch below then logs it and no contracts are loaded.
                    int iAgingDays = Convert.ToInt32(getDataField2("SELECT intSendAgingDays FROM tblOptions"));
                    // Worked example: with intSendAgingDays = 7, bills dated up to a week from now
                    // qualify.
                    Program.WriteToFile(string.Format("Aging Date: {0}", DateTime.Now.AddDays(iAgingDays)));
                    Console.WriteLine(string.Format("Aging Date: {0}", DateTime.Now.AddDays(iAgingDays)));




                    string sField;

                    // SQL Server's MIN does not accept bit columns, so the flags are converted to
                    // INT before aggregating over the joined rows of one contract.
                    sField = " Min(Convert(INT,tblServiceEquipmentContract.ysnEmailAuto)) AS ysnEmailAuto, Min(Convert(INT,tblCustomers.ysnWebActive)) AS MinOfysnWebActive ";

                    // Grouping by contract with Min gives the earliest unbilled bill date as
                    // dtmNMBD, and one value for each other field. The single ? is bound by
                    // position to the parameter added next.
                    strSQL = string.Format("SELECT tblServiceEquipmentContract.lngSECID, Min(tblServiceEquipmentContract.strCustomerID) AS CustomerID, Min(tblServiceEquipmentContract.dtmEndDate) AS dtmEndDate, Min(tblServiceEquipmentContractMeterBilling.dtmBillDate) AS dtmNMBD, {0} FROM tblCustomers INNER JOIN (tblServiceEquipmentContract INNER JOIN tblServiceEquipmentContractMeterBilling ON tblServiceEquipmentContract.lngSECID = tblServiceEquipmentContractMeterBilling.lngSECID) ON tblCustomers.CustomerID = tblServiceEquipmentContract.strCustomerID WHERE ((tblServiceEquipmentContract.ysnCancelled=0) AND (tblServiceEquipmentContractMeterBilling.dtmDateofBill Is Null) AND (tblServiceEquipmentContract.ysnActive<>0) AND (tblServiceEquipmentContractMeterBilling.dtmBillDate <= ?)) GROUP BY tblServiceEquipmentContract.lngSECID", sField);
                    cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now.AddDays(iAgingDays);

                    rs = getDataReader(cmd, strSQL);

                    while (rs.Read()) {
                        DataSetFilter.ContractsRow con = Program.FilterDataSet.Contracts.NewContractsRow();
                        // Copies the six selected columns by position, so their order must match
                        // the Contracts table's column order.
                        for (int i = 0; i < rs.FieldCount; i++) {
                            con[i] = rs.GetValue(i);
                        }
                        Program.FilterDataSet.Contracts.AddContractsRow(con);
                    }

                    rs.Close();

                }

                catch (Exception e) {
                    // Rows added before a failure stay in Contracts. The using block still closes
                    // the connection.
                    Program.WriteToFile(string.Format("db.BuildSECList_FromQuery \r\n Error = {0}", e.ToString()));
                }
            }
        }

        /// <summary>
        /// Main per-run driver. It loads e-mail settings, walks every row of Contracts, decides per
        /// meter whether a reminder is due, sends reminders and stamps the contract. It also
        /// updates Program's summary counters.
        /// </summary>
        public static void ProcessContracts() {

            #region Process Contracts

            try {
                bool bIncludeURL = false;
                bool bHasContractData = false;
                string strSQL = "";

                using OleDbConnection dbConn = new OleDbConnection(ConnectionString);
                dbConn.Open();

                // Must run before any Preferences[0] access below, which depends on the row this
                // call adds.
                SetEmailPreferences(dbConn);

                string sEmailingType;
                // Only the log label depends on this comparison. The lngEmailApp value itself is
                // passed unchanged to the send methods.
                sEmailingType = (Program.FilterDataSet.Preferences[0].lngEmailApp == (int)EmailApplication.GmailSMTP_SSL) ? "SMTP" : "SendGrid";

                Program.WriteToFile(string.Format("Sending via {0}", sEmailingType));
                Console.WriteLine(string.Format("Sending via {0}", sEmailingType));
                
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = dbConn;
                OleDbDataReader rs = null;

                Program.lTotalEntries = Program.FilterDataSet.Contracts.Count;

                Program.WriteToFile(string.Format("Total selected contracts with meters due: {0}", Program.lTotalEntries));

                // Each contract has its own try, so one contract's failure is logged and the loop
                // moves on to the next.
                for (int i=0; i < Program.FilterDataSet.Contracts.Count; i++ ) {

                    bHasContractData=false;

                    try {

                        int intSECID = Program.FilterDataSet.Contracts[i].SECID;
                        string strCurrentUser = "";
                        string strCustomerID = Program.FilterDataSet.Contracts[i].CustomerID.ToString();
                        DateTime dtmSECEndDate = Program.FilterDataSet.Contracts[i].SECEndDate;
                        DateTime dtmNMBD = Program.FilterDataSet.Contracts[i].NMBD;

                        // The same two preference values apply to every contract. They set the
                        // call window and, for the iEmailingType 0 path, the reminder cadence.
                        int iCallBufferDays = Program.FilterDataSet.Preferences[0].SendEmailBuffer;
                        int iFrequency = Program.FilterDataSet.Preferences[0].EmailFrequency;

                        // Worked example: NMBD on the 15th with a 5-day buffer gives a call window
                        // from the 10th to the 20th, inclusive.
                        DateTime dtmConvertedCBD_Before = dtmNMBD.AddDays(-iCallBufferDays);
                        DateTime dtmConvertedCBD_After = dtmNMBD.AddDays(iCallBufferDays);

                        if (Program.FilterDataSet.Contracts[i].CurrentUser != null) {
                            strCurrentUser = Program.FilterDataSet.Contracts[i].CurrentUser;
                        }
                               
                        Program.WriteToFile(string.Format("Current User: {0}", strCurrentUser));
                        Program.WriteToFile(string.Format("Contract ID: {0}", intSECID));
                        Program.WriteToFile(string.Format("Contract End Date: {0}", dtmSECEndDate));
                        Program.WriteToFile(string.Format("Next Meter Due Date: {0}", dtmNMBD));
                        Program.WriteToFile(string.Format("Call Buffer is {0} days", iCallBufferDays));
                        Program.WriteToFile(string.Format("Call Window from {0} to {1}", dtmConvertedCBD_Before.ToShortDateString(), dtmConvertedCBD_After.ToShortDateString()));
                        Program.WriteToFile(string.Format("Frequency: {0}", iFrequency));
                        





                        Program.WriteToFile(string.Format("Checking contract end date with default email send buffer of {0} days", Program.FilterDataSet.Preferences[0].SendEmailBuffer));

                        // The buffer also extends the contract end. An end date on the 1st with a
                        // 5-day buffer is skipped only once now is past the 6th.
                        if (dtmSECEndDate.AddDays(iCallBufferDays) < DateTime.Now) {
                            Program.WriteToFile(string.Format("The contract has expired on {0}.  The system will not send an email notification as the current date is after the specified send buffer for meter due notifications.  Contact customer for any applicable meter readings.", dtmSECEndDate));
                            Program.iTotalSECExpired++;
                            continue;
                        }

                        // When iEmailingType is 0, a contract without EmailAuto set is skipped
                        // before any meter queries run.
                        if (Program.iEmailingType == 0) {
                            Program.WriteToFile("Checking if auto email is turned on (for automated run only)");
                            if (!Program.FilterDataSet.Contracts[i].EmailAuto) {
                                Program.WriteToFile("Automatic email is not enabled for this contract, skip this contract.");
                                Program.iTotalSECNotAuto++;
                                continue;
                            }
                        }



                        // The portal URL goes into standard e-mails only when ShowCPURL is on, a
                        // notice URL is configured and the customer is web active.
                        if (Program.FilterDataSet.Preferences[0].ShowCPURL) {

                            if (!string.IsNullOrEmpty(Program.FilterDataSet.Preferences[0].MeterNoticeURL)) {
                                if (Program.FilterDataSet.Contracts[i].WebActive) {
                                    bIncludeURL = true;
                                    Program.WriteToFile(string.Format("The customer ({0}) is Web Active", strCustomerID));
                                }
                                else {
                                    bIncludeURL = false;
                                    Program.WriteToFile(string.Format("The customer ({0}) is not  Web Active", strCustomerID));
                                }
                            }
                            else {
                                bIncludeURL = false;
                                Program.WriteToFile(string.Format("The Customer Portal URL is not specified.", strCustomerID));
                            }
                        }

                        string sIfClause = "";

                        #region Pull meter info for this contract
                        // The equipment's own address wins over the customer address, unless it
                        // is null or empty.
                        sIfClause = "CASE WHEN tblServiceEquipment.strSEEmail IS NOT NULL AND tblServiceEquipment.strSEEmail <> '' THEN tblServiceEquipment.strSEEmail ELSE tblCustomers.EMail END ";

                        // Fetches one row per meter attached to this contract, with equipment,
                        // customer and model fields. Rows are ordered by the equipment's own
                        // address descending, then by equipment ID. The only bound value is the ?
                        // placeholder.
                        strSQL = string.Format("SELECT " +
                                                                "tblServiceEquipmentContractMeter.lngSECMID, " +
                                                                "tblServiceEquipmentContractMeter.lngSEMID, " +
                                                                "tblServiceEquipmentMeter.lngSEID, " +
                                                                "tblServiceEquipmentMeter.strMeterLocation, " +
                                                                "tblServiceEquipmentMeter.strMeterName, " +
                                                                "tblServiceEquipment.strSerialNumber," +
                                                                "tblServiceEquipment.strUnitID, " +
                                                                "tblServiceEquipment.strCustomerID, " +
                                                                "tblServiceEquipment.strLocation, " +
                                                                "tblServiceEquipment.strIPAddress, " +
                                                                "{1} as EmailUse, " +
                                                                "tblServiceEquipment.strDescription, " +
                                                                "tblMCMN.strModelClass, " +
                                                                "tblMCMN.strModelNumber, " +
                                                                "tblCustomers.CompanyName " +
                                                            "FROM " +
                                                                "tblMCMN INNER JOIN (((tblCustomers INNER JOIN tblServiceEquipment ON tblCustomers.CustomerID = tblServiceEquipment.strCustomerID) INNER JOIN tblServiceEquipmentMeter ON tblServiceEquipment.lngSEID = tblServiceEquipmentMeter.lngSEID) INNER JOIN tblServiceEquipmentContractMeter ON tblServiceEquipmentMeter.lngSEMID = tblServiceEquipmentContractMeter.lngSEMID) ON tblMCMN.lngMCMNID = tblServiceEquipment.lngMCMNID " +
                                                            "WHERE " +
                                                                "tblServiceEquipmentContractMeter.lngSECID = ? " +
                                                            "ORDER BY " +
                                                                "tblServiceEquipment.strSEEmail DESC, " +
                                                                "tblServiceEquipmentMeter.lngSEID"
                                                    , intSECID, sIfClause);

                        // The command is reused for every contract. Clearing first leaves exactly
                        // one value for the single positional placeholder.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("?", intSECID);
                        rs = getDataReader(cmd, strSQL);


                        while (rs.Read()) {
                            DataSetFilter.DetailsRow det = Program.FilterDataSet.Details.NewDetailsRow();
                            for (int j = 0; j < rs.FieldCount; j++) {
                                // Columns are copied by position, so the select list order must
                                // match the Details table's column order.
                                det[j] = rs.GetValue(j);
                            }
                            Program.FilterDataSet.Details.AddDetailsRow(det);
                        }

                        #endregion

                        // Details holds only this contract's meters, because it is cleared at the
                        // end of every iteration.
                        Program.WriteToFile(string.Format("Contract has {0} meters attached.", Program.FilterDataSet.Details.Count));
                        // The reader must be closed here because GetReadings runs further commands
                        // on the same connection.
                        rs.Close();


                        #region Check meters for new readings
                        // j2 indexes foundMeters in step with drMeters. Every path through the
                        // loop body, including each continue, adds one to it so both refer to the
                        // same row.
                        int j2 = 0;

                        // Only meters with an address are classified. Rows without one keep their
                        // initial values and are reported as unreachable by the send methods.
                        DataRow[] foundMeters = Program.FilterDataSet.Details.Select("Email IS Not Null");

                        foreach (DataRow drMeters in foundMeters) {

                            Program.WriteToFile(string.Format("Serial Number {0}, UnitID {1}, Meter {2}", foundMeters[j2].Field<string>("SN"), foundMeters[j2].Field<string>("UnitID"), foundMeters[j2].Field<string>("MeterName")));

                            // If neither billed-reading lookup finds a row, these stay MinValue
                            // and 0 and the LastBilled fields are left unset.
                            DateTime dtmLastBilledMeter = DateTime.MinValue;
                            int lngLastBilledMeter = 0;

                            // first try for a contract finalization record 
                            if (GetReadings(1, foundMeters[j2].Field<int>("SECMID"), ref dtmLastBilledMeter, ref lngLastBilledMeter, dbConn)) {
                                drMeters.SetField<int>("LastBilledReading", lngLastBilledMeter);
                                drMeters.SetField<DateTime>("LastBilledDate", dtmLastBilledMeter);
                            }
                            else {
                                // try for the contract 
                                if (GetReadings(3, foundMeters[j2].Field<int>("SECMID"), ref dtmLastBilledMeter, ref lngLastBilledMeter, dbConn)) {
                                    drMeters.SetField<int>("LastBilledReading", lngLastBilledMeter);
                                    drMeters.SetField<DateTime>("LastBilledDate", dtmLastBilledMeter);
                                }
                            }
                            
                            DateTime dtmReadingDate = DateTime.MinValue;
                            int lngMeterReading = 0;

                            // The current reading is looked up by the meter's SEMID, while the
                            // billed lookups above use the contract meter's SECMID.
                            if (GetReadings(2, foundMeters[j2].Field<int>("SEMID"), ref dtmReadingDate, ref lngMeterReading, dbConn)) {

                                drMeters.SetField<int>("CurrentReading", lngMeterReading);
                                drMeters.SetField<DateTime>("CurrentDate", dtmReadingDate);

                                // With the 10th–20th window, a reading dated the 12th marks
                                // FailReason 1 and the meter gets no reminder.
                                if (dtmReadingDate >= dtmConvertedCBD_Before && dtmReadingDate <= dtmConvertedCBD_After) {
                                    drMeters.SetField<int>("FailReason", 1);  // 1 = current reading is inside of the the buffer window.

                                    Program.WriteToFile(string.Format("Current Reading Date {0}, Reading {1}", dtmReadingDate.ToShortDateString(), lngMeterReading));
                                    Program.WriteToFile("Current meter reading date is within call window, skip meter.");
                                    j2 += 1;
                                    continue;
                                }

                                else {

                                    // The iEmailingType 0 path sends only on days inside the call
                                    // window that are also frequency days. Any other emailing type
                                    // marks the meter at once.
                                    if (Program.iEmailingType == 0) {

                                        if (DateTime.Now >= dtmConvertedCBD_Before && DateTime.Now <= dtmConvertedCBD_After) {

                                            Program.WriteToFile("Today is within call buffer window, mark for notification.");
                                            
                                            Program.WriteToFile("Checking if it falls on the frequency day.");

                                            // Worked example: on the 10th, the first day of the
                                            // 10th–20th window, checkFrequencyDay returns true, so
                                            // the meter is marked for sending.
                                            if (!checkFrequencyDay(iFrequency, iCallBufferDays, dtmNMBD)) {

                                                drMeters.SetField<int>("FailReason", 3); // 3 = not a frequency day

                                                Program.WriteToFile("It is not falling on the frequency day.  No need to send email, skip this contract");
                                                j2 += 1;
                                                continue;
                                            }
                                            else {
                                                drMeters.SetField<bool>("bSendEmail", true);
                                            }

                                        }
                                        else {
                                            // This branch has no continue. It falls through to the
                                            // shared j2 increment without marking bSendEmail.
                                            drMeters.SetField<int>("FailReason", 2);  // 2 = Not inside call window
                                            Program.WriteToFile("Today is not within call buffer window, skip meter.");
                                        }

                                    }

                                    else {
                                        drMeters.SetField<bool>("bSendEmail", true);
                                        Program.WriteToFile("Mark for notification.");
                                    }

                                }
                            }
                            else {
                                // A meter with no reading at all is always marked, whatever the
                                // window, day or emailing type.
                                drMeters.SetField<bool>("bSendEmail", true);
                                Program.WriteToFile("No readings for this meter, mark for notification.");
                            }


                            j2 += 1;
                        }

                        // These counters count contracts, not meters. Each one grows by at most
                        // one per contract, however many meters share a reason.
                        if (Convert.ToInt32(Program.FilterDataSet.Details.Compute("COUNT(FailReason)", "FailReason=1")) > 0) {
                            Program.iTotalSECReadingGood++;
                        }

                        if (Convert.ToInt32(Program.FilterDataSet.Details.Compute("COUNT(FailReason)", "FailReason=2")) > 0) {
                            Program.iTotalMeterOutCallBufer++;
                        }

                        if (Convert.ToInt32(Program.FilterDataSet.Details.Compute("COUNT(FailReason)", "FailReason=3")) > 0) {
                            Program.iTotalSECFrequency++;
                        }

                        // This loop never writes FailReason 0, so rows with 0 are ones it left
                        // unclassified. A single such row is enough to attempt sending.
                        if (Convert.ToInt32(Program.FilterDataSet.Details.Compute("COUNT(FailReason)", "FailReason=0")) > 0) {
                            bHasContractData = true;
                        }


                        #endregion

                        #region Send out emails
                        if (bHasContractData) {
                            // Template ID 1 selects the plain-text layout. Every other ID goes to
                            // the HTML row layout with that ID passed along.
                            if (Program.FilterDataSet.Preferences[0].EmailTemplateID == 1) {

                                if (doFormatStandard(intSECID, dtmNMBD, bIncludeURL, strCurrentUser, Program.FilterDataSet.Preferences[0].lngEmailApp)) {
                                    // The contract is stamped only when at least one message was
                                    // sent. A failure in updateSECStatus lands in the catch below,
                                    // which also clears Details.
                                    updateSECStatus(intSECID, dbConn);
                                }
                            }
                            else {
                                if (doFormatHTML(intSECID, dtmNMBD, strCurrentUser, Program.FilterDataSet.Preferences[0].EmailTemplateID, Program.FilterDataSet.Preferences[0].lngEmailApp)) {
                                    updateSECStatus(intSECID, dbConn);
                                }
                            }
                        }
                        #endregion

                        // Details holds the meters of only one contract at a time. If this Clear
                        // is skipped, the next contract's counts and e-mails would include these
                        // rows, so the catch below clears it too.
                        Program.FilterDataSet.Details.Clear();
                        // A blank log line separates one contract's entries from the next.
                        Program.WriteToFile("");

                    }

                    catch (Exception e) {
                        Program.FilterDataSet.Details.Clear();
                        // Only the message is logged here, unlike the outer catch, which logs the
                        // full exception.
                        Program.WriteToFile(string.Format("db.ProcessContracts{0}\r\n", e.Message));
                    }
                }
    

            }


            catch (Exception e) {
                // Reached for failures outside the per-contract try, such as a missing Preferences
                // row. Then no contracts are processed.
                Program.WriteToFile(string.Format("db.ProcessContracts \r\n Error = {0}", e.ToString()));
            }

            #endregion
        }

        /// <summary>
        /// Return customer portal URL with the meter option, depending on the licensed portal version.
        /// Note: this pertains to contracts that include meters.
        /// </summary>
        /// <returns></returns>
        public static string getCPURL() {
            string strVer = "";
            string URLadd = "";
            // When the license ID is empty, no web request is made and an empty string is
            // returned.
            string sLicenseID = getDataField2("SELECT lngIdentifier FROM tblMillennium");

            if (!string.IsNullOrEmpty(sLicenseID)) {

                using (System.Net.WebClient client = new System.Net.WebClient()) {
                    // Fetches a plain-text version marker for this license. Network errors are not
                    // caught here; they propagate to doFormatStandard, whose catch returns false.
                    strVer = client.DownloadString(string.Format("http://license.example/license/getversionmsweb.asp?LicenseID={0}", sLicenseID));
                }

                
                // The comparison is exact and case-sensitive. Any other reply, including an empty
                // one, selects the newer route form.
                if (strVer.Equals("none")) {
                    // older version
                    URLadd = string.Format("{0}login.asp?start=multmeter{1}", Program.FilterDataSet.Preferences[0].MeterNoticeURL.ToString(), Environment.NewLine);
                }
                else {
                    // newer version
                    URLadd = string.Format("{0}/#/cp/equipment?metered=true{1}", Program.FilterDataSet.Preferences[0].MeterNoticeURL.ToString(), Environment.NewLine);
                        
                }
            }
            // Either empty or one URL line ending in a newline, ready to append to the message
            // body.
            return URLadd;

        }

        /// <summary>
        /// Builds plain-text reminders from Details rows marked bSendEmail. It sends one message
        /// for each run of adjacent rows that share an address, each prefixed by a common contract
        /// header. Returns true if any send succeeded.
        /// </summary>
        private static bool doFormatStandard(int lSECID, DateTime dtmNMBD, bool bIncludeURL, string sCurrentUser, int lEmailApp) {

            try {
                bool bHasEmail = false;
                bool bHasData = false;
                string strEmailUse = "";
                string strTemp = "";
                string strNewMeterReadingStuff = "";
                string sBlankLine = "";
                int i;
                int lCurSEID = 0;

                // This header is shared by every message of the contract and is re-prepended at
                // each send.
                string strBody = string.Format("{0}{1}", Program.FilterDataSet.Preferences[0].Body.ToString(), Environment.NewLine);
                strBody += string.Format("Contract ID: {0}{1}", lSECID, Environment.NewLine);
                strBody += string.Format("Meter Reading Due Date: {0}{1}{1}", dtmNMBD.ToShortDateString(), Environment.NewLine);


                if (bIncludeURL) {
                    strBody += getCPURL();
                                     
                }

                i = 0;
                DataRow[] foundRows;

                // Rows for one address must be adjacent to share a message. The same address
                // appearing again after another address gets a separate e-mail.
                foundRows = Program.FilterDataSet.Details.Select("bSendEmail = true AND Email IS Not Null");

                foreach (DataRow dr in foundRows) {

                    bHasData = true;

                    // The first row sets the current address and writes its equipment block.
                    // lCurSEID is set here too, so the SEID check below does not repeat that
                    // block.
                    if (strEmailUse == "") {

                        lCurSEID = foundRows[i].Field<int>("SEID");
                        strEmailUse = foundRows[i].Field<string>("Email");

                        strTemp += string.Format("{0}Equipment ID: {1}{0}Serial Number: {2}{0}Unit ID: {3}{0}Location: {4}{0}Description: {5}{0}{0}", Environment.NewLine, foundRows[i].Field<int>("SEID"), foundRows[i].Field<string>("SN"), foundRows[i].Field<string>("UnitID"), foundRows[i].Field<string>("Location"), foundRows[i].Field<string>("Description"));
                        strTemp += string.Format("Meters that are due for {0}:{1}", foundRows[i].Field<string>("SN"), Environment.NewLine);
                    }

                    // When the address changes, the block built so far is closed with the optional
                    // new-reading lines, BodyEnd and, when iEmailingType is 0, AutoMsg. It is then
                    // sent to the previous address before tracking restarts.
                    if (strEmailUse != foundRows[i].Field<string>("Email")) {
                        strTemp += Environment.NewLine + strNewMeterReadingStuff + sBlankLine;
                        strTemp += string.Format("{1}{0}{1}", Program.FilterDataSet.Preferences[0].BodyEnd.ToString(), Environment.NewLine);
                        if (Program.iEmailingType == 0) {
                            strTemp += string.Format("{1}{0}", Program.FilterDataSet.Preferences[0].AutoMsg.ToString(), Environment.NewLine);
                        }

                        Program.WriteToFile(string.Format("Sending email to {0}", strEmailUse));
                        // A failed send still resets the buffers, so that address's text is
                        // dropped rather than retried.
                        if (Email.sendMail(strBody + strTemp, strEmailUse, sCurrentUser, lEmailApp, lSECID)) {
                            // set to true, meaning we have sent email at least to one
                                bHasEmail = true;

                            }

                        strTemp = "";
                        strNewMeterReadingStuff = "";
                        strEmailUse = foundRows[i].Field<string>("Email");
                    }



                    // Starts a new equipment block whenever the equipment ID differs from the
                    // previous row's.
                    if (lCurSEID != foundRows[i].Field<int>("SEID")) {
                        lCurSEID = foundRows[i].Field<int>("SEID");
                        strTemp += string.Format("{0}Equipment ID: {1}{0}Serial Number: {2}{0}Unit ID: {3}{0}Location: {4}{0}Description: {5}{0}{0}", Environment.NewLine, foundRows[i].Field<int>("SEID"), foundRows[i].Field<string>("SN"), foundRows[i].Field<string>("UnitID"), foundRows[i].Field<string>("Location"), foundRows[i].Field<string>("Description"));
                        strTemp += string.Format("Meters that are due for {0}:{1}", foundRows[i].Field<string>("SN"), Environment.NewLine);
                    }


                    string sLastBilledMeterReading;

                    // A meter with no billed reading found has no last billed date.
                    sLastBilledMeterReading = !foundRows[i].Field<DateTime?>("LastBilledDate").HasValue ? "Last Billed Meter Reading: none" : string.Format("Last Billed Meter Reading: {0} on {1}", foundRows[i].Field<int>("LastBilledReading"), foundRows[i].Field<DateTime>("LastBilledDate").ToShortDateString());
                            
                    strTemp += string.Format("Meter Name: {0}\tMeter Location: {1} \t {2}{3}", foundRows[i].Field<string>("MeterName"), foundRows[i].Field<string>("MeterLocation"), sLastBilledMeterReading, Environment.NewLine);

                    // The reply lines for new readings are collected per address. sBlankLine
                    // becomes the divider once any row adds one.
                    if (Program.FilterDataSet.Preferences[0].IncNewMeterReadings) {
                        strNewMeterReadingStuff += string.Format("Serial Number: {0}\tMeter Name: {1}\tNew Reading: <Enter New Reading Here>{2}", foundRows[i].Field<string>("SN"), foundRows[i].Field<string>("MeterName"), Environment.NewLine);
                        sBlankLine = "***********************";
                    }

                    string strCD = "";
                    // CurrentDate is left blank in the log when the meter had no current reading.
                    if (foundRows[i].Field<DateTime?>("CurrentDate").HasValue) {
                        strCD = foundRows[i].Field<DateTime>("CurrentDate").ToShortDateString();
                    }

                    Program.WriteToFile(string.Format("Serial Number: {5}\tMeter Name: {0}\tMeter Location: {1}\t Meter Last Read: {2}\tMeter Last Date: {3}  {4}", foundRows[i].Field<string>("MeterName"), foundRows[i].Field<string>("MeterLocation"), foundRows[i].Field<int>("CurrentReading"), strCD, sLastBilledMeterReading, foundRows[i].Field<string>("SN")));

                    i += 1;
                }

                // Sends the last address's block. Without this step, the final group would never
                // be sent.
                if (bHasData) {
                    if (Program.FilterDataSet.Preferences[0].IncNewMeterReadings) {
                        // Worked example: two due meters with IncNewMeterReadings on give a
                        // heading, two reply lines, then the divider.
                        strTemp += string.Format("{0}New Meter Readings (enter reading beside the meter when you reply):{0}{1}{0}{2}", Environment.NewLine, strNewMeterReadingStuff, sBlankLine);
                    }

                    strTemp += string.Format("{1}{0}{1}", Program.FilterDataSet.Preferences[0].BodyEnd.ToString(), Environment.NewLine);
                    if (Program.iEmailingType == 0) {
                        strTemp += string.Format("{1}{0}", Program.FilterDataSet.Preferences[0].AutoMsg.ToString(), Environment.NewLine);
                    }

                    Program.WriteToFile(string.Format("Sending email to {0}", strEmailUse));
                    if (Email.sendMail(strBody + strTemp, strEmailUse, sCurrentUser, lEmailApp, lSECID)) {
                        bHasEmail = true;
                    }
                }

                i = 0;
                // Meters without an address are only logged, never sent. Their count does not
                // affect the return value.
                DataRow[] noEmailRows = Program.FilterDataSet.Details.Select("Email IS Null");
                foreach (DataRow dr in noEmailRows) {
                    Program.WriteToFile(string.Format("No email address for this meter: {0} ({1})", noEmailRows[i].Field<string>("SN"), noEmailRows[i].Field<string>("MeterName")));
                    i += 1;
                }
               
                return bHasEmail;

    

            }

            catch (Exception e) {
                // Any failure, including one from getCPURL or a send, returns false, so the
                // contract is not stamped.
                Program.WriteToFile(string.Format("db.doFormatStandard \r\n Error = {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Builds HTML table rows from marked Details rows and sends each run of adjacent rows that
        /// share an address as one message. The body is only the concatenated rows; emailTemplateId
        /// chooses the first cell's value. Returns true if any send succeeded.
        /// </summary>
        private static bool doFormatHTML(int lSECID, DateTime dtmNMBD, string sCurrentUser, int emailTemplateId, int lEmailApp) {
            try {
                bool bHasEmail = false;
                bool bHasData = false;
                string strEmailUse = "";
                string strTemp = "";
                int i;
                string custVal;


                i = 0;
                DataRow[] foundRows;
                foundRows = Program.FilterDataSet.Details.Select("bSendEmail = true AND Email IS Not Null");

                foreach (DataRow dr in foundRows) {

                    // The MeterDueNotification template shows the customer ID in the first cell.
                    // Every other template shows the company name.
                    if (emailTemplateId == (int)EmailTemplateTypes.MeterDueNotification) {
                        custVal = foundRows[i].Field<string>("CustomerID");
                    } else {
                        custVal = foundRows[i].Field<string>("CompanyName");
                    }

                    bHasData = true;

                    string strCD = "";
                    if (foundRows[i].Field<DateTime?>("CurrentDate").HasValue) {
                        strCD = foundRows[i].Field<DateTime>("CurrentDate").ToShortDateString();
                    }

                    if (strEmailUse == "") {

                        strEmailUse = foundRows[i].Field<string>("Email");

                        // {0} is "<td>" and {12} is "</td>", giving ten cells per row. Model class
                        // and model number share one cell, separated by a space.
                        strTemp += string.Format("<tr>{0}{1}{12}{0}{2}{12}{0}{3}{12}{0}{4} {5}{12}{0}{6}{12}{0}{7}{12}{0}{8}{12}{0}{9}{12}{0}{10}{12}{0}{11}{12}</tr>", 
                            "<td>", custVal, foundRows[i].Field<string>("UnitID"), 
                            foundRows[i].Field<string>("SN"), foundRows[i].Field<string>("ModelClass"), foundRows[i].Field<string>("ModelNumber"), 
                            foundRows[i].Field<string>("Location"), foundRows[i].Field<string>("IPAddress"), foundRows[i].Field<string>("MeterName"), 
                            foundRows[i].Field<int>("CurrentReading"), strCD, foundRows[i].Field<string>("MeterLocation"), "</td>");
                    }
                    else {

                        // On an address change, the rows so far go to the previous address. The
                        // current row then starts the new address's buffer.
                        if (strEmailUse != foundRows[i].Field<string>("Email")) {

                            Program.WriteToFile(string.Format("Sending email to {0}", strEmailUse));
                            if (Email.sendMail(strTemp, strEmailUse, sCurrentUser, lEmailApp, lSECID)) {
                                bHasEmail = true;
                            }
                            strTemp = "";
                            strEmailUse = foundRows[i].Field<string>("Email");
                        }

                        strTemp += string.Format("<tr>{0}{1}{12}{0}{2}{12}{0}{3}{12}{0}{4} {5}{12}{0}{6}{12}{0}{7}{12}{0}{8}{12}{0}{9}{12}{0}{10}{12}{0}{11}{12}</tr>",
                            "<td>", custVal, foundRows[i].Field<string>("UnitID"),
                            foundRows[i].Field<string>("SN"), foundRows[i].Field<string>("ModelClass"), foundRows[i].Field<string>("ModelNumber"),
                            foundRows[i].Field<string>("Location"), foundRows[i].Field<string>("IPAddress"), foundRows[i].Field<string>("MeterName"),
                            foundRows[i].Field<int>("CurrentReading"), strCD, foundRows[i].Field<string>("MeterLocation"), "</td>");
                    }

                    Program.WriteToFile(string.Format("Serial Number: {4}   Meter Name:{0}   Meter Location:{1}   Meter Last Read:{2}   Meter Last Date:{3}", foundRows[i].Field<string>("MeterName"), foundRows[i].Field<string>("MeterLocation"), foundRows[i].Field<int>("CurrentReading"), strCD, foundRows[i].Field<string>("SN")));


                    i += 1;
                }

                // Sends the final address's rows. bHasData guarantees strEmailUse was set by at
                // least one row.
                if (bHasData) {
                    Program.WriteToFile(string.Format("Sending email to {0}", strEmailUse));
                    if (Email.sendMail(strTemp, strEmailUse, sCurrentUser, lEmailApp, lSECID)) {
                        bHasEmail = true;
                    }
                }


                i = 0;
                // Rows without an address are logged only and do not affect the returned flag.
                DataRow[] noEmailRows = Program.FilterDataSet.Details.Select("Email IS Null");
                foreach (DataRow dr in noEmailRows) {
                    Program.WriteToFile(string.Format("No email address for this meter: {0} ({1})", noEmailRows[i].Field<string>("SN"), noEmailRows[i].Field<string>("MeterName")));
                    i += 1;
                }

                return bHasEmail;

            }

            catch (Exception e) {
                Program.WriteToFile(string.Format("db.doFormatHTML \r\n Error = {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// iSrc: 1 = tblServiceEquipmentContractMeterLBMR, 2 = tblServiceEquipmentMeterReading, 3 = tblServiceEquipmentContract
        /// </summary>
        private static bool GetReadings(int iSrc, int lID, ref DateTime dtmDate, ref int Reading, OleDbConnection dbConn) {

            // Fills dtmDate and Reading from one source and returns true only when a date was
            // found; otherwise both ref values stay as the caller set them. iSrc 1 and 3 take a
            // contract meter's SECMID, iSrc 2 a meter's SEMID, and any value other than 1 or 2
            // uses the contract-start query.
            bool bHasReadings = false;

            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = dbConn;
            OleDbDataReader rs = null;

            try {

                string sSQL = "";

                if (iSrc == 1) {
                    // first try for a finalized contract meter record
                    sSQL = "SELECT Max(dtmReadingDate), Max(lngMeterReading) FROM tblServiceEquipmentContractMeterLBMR WHERE lngSECMID = ?";
                } else if (iSrc == 2) {
                    // no contract meter, get the last meter record
                    sSQL = "SELECT Max(dtmReadingDate), Max(lngMeterReading) FROM tblServiceEquipmentMeterReading WHERE lngSEMID = ?";
                } else {
                    // use the contract start date and starting reading
                    sSQL = "SELECT tblServiceEquipmentContract.dtmStartDate, tblServiceEquipmentContractMeter.lngStartMeterReading FROM ";
                    sSQL += "tblServiceEquipmentContract INNER JOIN tblServiceEquipmentContractMeter ON tblServiceEquipmentContract.lngSECID =";
                    sSQL += "tblServiceEquipmentContractMeter.lngSECID WHERE (tblServiceEquipmentContractMeter.lngSECMID = ?)";
                }

                // One positional value for the single ? placeholder in whichever query was chosen.
                cmd.Parameters.AddWithValue("?", lID);
                rs = getDataReader(cmd, sSQL);
                // The Max queries always return one row. With no matching records, that row holds
                // NULLs and the empty-string test below rejects it.
                rs.Read();
                if (rs.HasRows) {
                    if (!string.IsNullOrEmpty(rs.GetValue(0).ToString())) {

                        // For iSrc 1 and 2, the date and the reading are separate maxima. They can
                        // come from different records.
                        dtmDate = Convert.ToDateTime(rs.GetValue(0));
                        Reading = Convert.ToInt32(rs.GetValue(1));
                        bHasReadings = true;
                    }
                }

                rs.Close();
                rs.Dispose();
                cmd.Dispose();

                return bHasReadings;
            }

            catch (Exception e) {
                // The reader is closed so that later commands on the shared connection still run.
                if (rs != null)
                    rs.Close();
                cmd.Dispose();
                Program.WriteToFile(string.Format("db.GetReadings \r\n Error = {0}", e.ToString()));
                // Failures are logged and reported as no readings. The caller then falls back to
                // the next source or marks the meter for notification.
                return false;
            }
        }

        /// <summary>
        /// Records on the contract that reminders were e-mailed today. It uses the caller's open
        /// connection, so no reader may be open on it.
        /// </summary>
        private static void updateSECStatus(int lSECID, OleDbConnection dbConn) {

            try {
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = dbConn;
                // OleDb binds ? placeholders by order, so the status value must be added before
                // the contract ID.
                cmd.CommandText = "UPDATE tblServiceEquipmentContract SET strEmailStatus = ? WHERE lngSECID = ?";
                cmd.Parameters.AddWithValue("?", string.Format("Emailed on {0}", DateTime.Now.ToShortDateString()));
                cmd.Parameters.AddWithValue("?", lSECID);
                cmd.ExecuteNonQuery();
            }

            catch (Exception e) {
                // Rethrows with a prefix. ProcessContracts' per-contract catch then logs it and
                // clears Details.
                throw new Exception("db.updateSECStatus(): " + e.Message);
            }
        }


        /// <summary>
        /// Decides whether today is a reminder day inside the call window. The window's first day
        /// always qualifies; later days are spaced by the frequency step.
        /// </summary>
        private static bool checkFrequencyDay(int Frequency, int CallBufferDays, DateTime dtmNMBD) {
            try {

                // This is the start of the call window, the same date as dtmConvertedCBD_Before in
                // ProcessContracts.
                DateTime dtmCallBufferDate = dtmNMBD.AddDays(-CallBufferDays);

                if (DateTime.Now.Date == dtmCallBufferDate.Date) {
                    return true; // The first day the customer is sent email notification.
                }

                // Worked example: buffer 10 and Frequency 2 give 20 / 2 = 10 checks. A Frequency
                // of 0 throws here, which the catch turns into false.
                int iDays = (CallBufferDays * 2) / Frequency;


                switch (Frequency) {
                    case 1:
                        return isFrequencyDay(1, iDays, dtmCallBufferDate);
                    case 2:
                        return isFrequencyDay(2, iDays, dtmCallBufferDate);
                    case 3:
                        return isFrequencyDay(3, iDays, dtmCallBufferDate);
                    case 4:
                        return isFrequencyDay(4, iDays, dtmCallBufferDate);
                    default:
                        // Any Frequency other than 1 to 4 uses a 5-day step, with the check count
                        // still taken from the real Frequency. For example, buffer 10 and
                        // Frequency 7 give 20 / 7 = 2 checks, on days 5 and 10.
                        return isFrequencyDay(5, iDays, dtmCallBufferDate);

                }
            }



            catch (Exception e) {
                Program.WriteToFile(string.Format("db.checkFrequencyDay \r\n Error = {0}", e.ToString()));
                return false;
            }

        }

        /// <summary>
        /// Returns true if today equals dtmFirstDay plus iDays, 2×iDays and so on, up to
        /// iTotalNotice steps.
        /// </summary>
        private static bool isFrequencyDay(int iDays, int iTotalNotice, DateTime dtmFirstDay) {
            try {

                int i = iDays;
                // Worked example: step 2 with 10 checks tests days 2, 4, …, 20 after the first
                // day. That reaches the window's last day when the buffer is 10.
                for (int j = 0; j < iTotalNotice; j++) {

                    if (DateTime.Now.Date == dtmFirstDay.AddDays(i).Date) {
                        return true;
                    }
                    else {
                        i = i + iDays;
                    }
                }
                // Also returned at once when iTotalNotice is zero or less, since the loop then
                // never runs.
                return false;

            }
            catch (Exception e) {
                Program.WriteToFile(string.Format("db.isFrequencyDay \r\n Error = {0}", e.ToString()));
                return false;
            }
        }
    }
}
