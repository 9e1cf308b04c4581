/*
 * Runs each job end to end against the seeded test database and checks the messages that land in
 * the Maildir. The jobs are the built program under mono up to its licence check, an index-file
 * run, an automated SMTP run, both HTML templates and the relay path. Each test changes the seed
 * only where its job needs it. It then checks the mails, the contract's e-mail status stamp, the
 * log and the Program counters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BrireVia.Tests
{
    /// <summary>One test for each job of the program.</summary>
    public class JobTests : RunTestBase
    {
        // The built program stops at the licence check: no Customer Portal bit in the database.
        [Fact]
        public void Start_WithoutCustomerPortal_LogsRefusalAndExitsZero()
        {
            // The program is started from the test's build folder, so its connection files are
            // written there, with the test password encrypted in the form Decrypt reads.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            WriteConnectionFiles(bin, Encrypt(Password));
            ProcessStartInfo start = new ProcessStartInfo("mono", "MSMeterDue.exe")
            {
                WorkingDirectory = bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Closing standard input means any console read in the program gets end of input
                // instead of waiting.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // Bounds the wait to 60 seconds; ExitCode is only read after the process has
                // ended.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Meter Due Notifications ::", output);
            }
            // Single also asserts that the run wrote exactly one matching log file into the test
            // folder.
            string log = File.ReadAllText(Directory.GetFiles(Folder, "MSMeterDue_*.txt").Single());
            Assert.Contains("without Customer Portal enabled.", log);
            Assert.Empty(Mails());
        }

        // An index run takes its contracts from MeterDueEmail.index and skips the auto-email check.
        [Fact]
        public void IndexRun_LoadsIndexFile_AndSendsWithoutAutoEmailCheck()
        {
            DataSetFilter index = new DataSetFilter();
            DataSetFilter.ContractsRow row = index.Contracts.NewContractsRow();
            // The values follow the Contracts column order. EmailAuto is false, so a mail going
            // out shows that the index run skipped the auto-email check.
            row.ItemArray = new object[] { 1, "C100", Today.AddDays(365), Today.AddDays(2), false, false, "jdoe" };
            index.Contracts.AddContractsRow(row);
            // WriteXml serialises the whole data set, so the index file holds just this one
            // contract.
            index.WriteXml(Path.Combine(Folder, "MeterDueEmail.index"));
            Program.iEmailingType = 1;

            // The loader is non-public and static, hence the reflection call with a null target
            // and no arguments.
            typeof(Program).GetMethod("BuildSECList_FromIndex", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            MeterDueDatabase.ProcessContracts();

            string mail = Mails().Single();
            Assert.Contains("Contract ID: 1", mail);
            Assert.DoesNotContain("This is an automated message.", mail);
            Assert.Contains("Current User: jdoe", Log());
            Assert.Equal("Emailed on " + Today.ToShortDateString(), EmailStatus(1));
        }

        // Selection, preferences, processing, the plain-text e-mail over SMTP and the summary counts.
        [Fact]
        public void AutomatedRun_OverSmtp_SendsPlainTextAndStampsContract()
        {
            RunAutomated();

            string mail = Mails().Single();
            Assert.Contains("To: meters@acme.example", mail);
            // The trailing \n pins the end of the Subject line, so nothing may be appended to the
            // subject.
            Assert.Contains("Subject: Meter readings due\n", mail);
            Assert.Contains("Content-Type: text/plain", mail);
            Assert.Contains("Please send your meter readings.\nContract ID: 1\n", mail);
            Assert.Contains("Meter Reading Due Date: " + Today.AddDays(2).ToShortDateString(), mail);
            Assert.Contains("Equipment ID: 10\nSerial Number: SN-10\nUnit ID: U-10\nLocation: Main office\nDescription: Lobby copier", mail);
            Assert.Contains("Meter Name: Black\tMeter Location: Panel \t Last Billed Meter Reading: 500 on " + Today.AddDays(-365).ToShortDateString(), mail);
            Assert.Contains("Serial Number: SN-10\tMeter Name: Black\tNew Reading: <Enter New Reading Here>", mail);
            Assert.Contains("Thank you.\n\nThis is an automated message.", mail);
            Assert.Equal("Emailed on " + Today.ToShortDateString(), EmailStatus(1));
            Assert.DoesNotContain("Error", Log());
            // The order is entries, e-mails sent, reading good, expired, not auto, frequency and
            // out of call buffer. Only the one entry and its one mail are counted.
            Assert.Equal(new[] { 1, 1, 0, 0, 0, 0, 0 }, new[] { Program.lTotalEntries, Program.iTotalEmailsSent, Program.iTotalSECReadingGood,
                Program.iTotalSECExpired, Program.iTotalSECNotAuto, Program.iTotalSECFrequency, Program.iTotalMeterOutCallBufer });
        }

        // The HTML templates: customer ID (template 2) or company name (others) in the first cell.
        [Theory]
        [InlineData(2, "C100")]
        [InlineData(3, "Acme Printing")]
        public void HtmlTemplates_SendTableRows(int template, string firstCell)
        {
            // Template 2 puts the customer ID in the first cell, and template 3 puts the company
            // name there, as the InlineData pairs show.
            Exec("UPDATE tblPreferencesEmail SET lngEmailTemplateID = @p0", template);

            RunAutomated();

            string mail = Mails().Single();
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Contains("Please send your meter readings.<table border='1'><tr><td>Location of Machine</td>", mail);
            Assert.Contains("<tr><td>" + firstCell + "</td><td>U-10</td><td>SN-10</td><td>Copier X200</td><td>Main office</td><td>printer.local</td><td>Black</td><td>0</td><td></td><td>Panel</td></tr></table>Thank you.", mail);
            Assert.Equal("Emailed on " + Today.ToShortDateString(), EmailStatus(1));
        }

        // Any e-mail application other than 3 posts the JSON to the relay.
        [Fact]
        public void RelayRun_DeliversThroughRelay()
        {
            // Any value other than 3 selects the relay instead of SMTP.
            Exec("UPDATE tblPreferencesEmail SET lngEmailApp = 1");

            RunAutomated();

            string mail = Mails().Single();
            // The From header is built from the sender name and address seeded in
            // tblPreferencesPaging.
            Assert.Contains("From: Service Desk <meters@service.example>", mail);
            Assert.Contains("To: meters@acme.example", mail);
            Assert.Contains("Subject: Meter readings due\n", mail);
            Assert.Contains("Contract ID: 1", mail);
            Assert.Contains("Serial Number: SN-10\tMeter Name: Black\tNew Reading: <Enter New Reading Here>", mail);
            Assert.Equal(1, Program.iTotalEmailsSent);
            Assert.Equal("Emailed on " + Today.ToShortDateString(), EmailStatus(1));
        }
    }
}
