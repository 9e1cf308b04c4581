/*
 * Each test checks one rule on top of the seed from RunTestBase. The rules cover expiry with the
 * buffer, the auto-email flag, the reading and call windows, the send frequency and grouping
 * meters by address. They also cover copies to internal and logged-in users, the address fallback
 * and check, contracts staying separate after a failed stamp, the subject for one identifier, the
 * reply-to choice and the credentials from a bad stored password. Most tests change one table with
 * Exec, run the automated pair of calls, then check mails, counters and the status stamp.
 */
using System;
using System.Linq;
using Xunit;

namespace BrireVia.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : RunTestBase
    {
        [Theory]
        [InlineData(-10, false)]
        [InlineData(-3, true)]
        public void ContractEnd_PlusBuffer_DecidesExpiry(int endDays, bool sent)
        {
            // If seed contract 1 ended 10 days ago, it is counted as expired and gets no mail. If
            // it ended 3 days ago, it still gets its mail, which the test name ties to the buffer.
            Exec("UPDATE tblServiceEquipmentContract SET dtmEndDate = @p0", Today.AddDays(endDays));

            RunAutomated();

            Assert.Equal(sent ? 1 : 0, Mails().Count);
            Assert.Equal(sent ? 0 : 1, Program.iTotalSECExpired);
        }

        [Fact]
        public void AutoEmailOff_SkipsContractInAutomatedRun()
        {
            Exec("UPDATE tblServiceEquipmentContract SET ysnEmailAuto = 0");

            RunAutomated();

            Assert.Empty(Mails());
            Assert.Equal(1, Program.iTotalSECNotAuto);
            Assert.Null(EmailStatus(1));
        }

        [Fact]
        public void CurrentReadingInsideCallWindow_SendsNothingAndIsCounted()
        {
            // Meter 100, equipment 10's meter, gets a reading dated yesterday. With that reading
            // the contract is counted as reading good and is not stamped.
            Exec("INSERT INTO tblServiceEquipmentMeterReading VALUES (100, @p0, 900)", Today.AddDays(-1));

            RunAutomated();

            Assert.Empty(Mails());
            Assert.Equal(1, Program.iTotalSECReadingGood);
            Assert.Null(EmailStatus(1));
        }

        [Fact]
        public void TodayOutsideCallWindow_SendsNothingAndIsCounted()
        {
            // Here there are 15 aging days, a bill date 10 days out and a last reading 60 days
            // back. The test expects today to fall outside the call window: the contract is
            // counted as an entry and as out of call buffer, and no mail goes.
            Exec("UPDATE tblOptions SET intSendAgingDays = 15");
            Exec("UPDATE tblServiceEquipmentContractMeterBilling SET dtmBillDate = @p0", Today.AddDays(10));
            Exec("INSERT INTO tblServiceEquipmentMeterReading VALUES (100, @p0, 900)", Today.AddDays(-60));

            RunAutomated();

            Assert.Empty(Mails());
            Assert.Equal(1, Program.lTotalEntries);
            Assert.Equal(1, Program.iTotalMeterOutCallBufer);
        }

        // The window opens 5 days (the buffer) before the bill date; windowStart is its offset from today.
        [Theory]
        [InlineData(2, 0, true)]   // first day of the window
        [InlineData(2, -2, true)]  // one step of two days in
        [InlineData(2, -1, false)] // between steps
        [InlineData(0, -2, false)] // frequency 0
        public void FrequencyDay_DecidesSendInsideWindow(int frequency, int windowStart, bool sent)
        {
            // Worked case: windowStart -2 sets the bill date to today + 3, so the window opened 2
            // days ago. With frequency 2 that is a send day, and -1 falls between steps. With
            // frequency 0, no tested day sends.
            Exec("UPDATE tblOptions SET intEmailFrequency = @p0", frequency);
            Exec("UPDATE tblServiceEquipmentContractMeterBilling SET dtmBillDate = @p0", Today.AddDays(windowStart + 5));
            Exec("INSERT INTO tblServiceEquipmentMeterReading VALUES (100, @p0, 900)", Today.AddDays(-60));

            RunAutomated();

            Assert.Equal(sent ? 1 : 0, Mails().Count);
            Assert.Equal(sent ? 0 : 1, Program.iTotalSECFrequency);
        }

        [Fact]
        public void TwoAddressesOnOneContract_GiveTwoEmails()
        {
            // Equipment 20 gets its own address and meter 200, and the next insert links that
            // meter to contract 1. One contract now has meters at two addresses.
            AddEquipment(20, "branch@acme.example");
            Exec("INSERT INTO tblServiceEquipmentContractMeter VALUES (1001, 1, 200, 100)");

            RunAutomated();

            var mails = Mails();
            // Mails are ordered by write time, so the first belongs to the original equipment and
            // must not list the second equipment's serial.
            Assert.Equal(2, mails.Count);
            Assert.Contains("To: meters@acme.example", mails[0]);
            Assert.Contains("Serial Number: SN-10", mails[0]);
            Assert.DoesNotContain("SN-20", mails[0]);
            Assert.Contains("To: branch@acme.example", mails[1]);
            Assert.Contains("Serial Number: SN-20", mails[1]);
            Assert.Equal(2, Program.iTotalEmailsSent);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(1)]
        public void InternalCustomCopies_SkipAddressAlreadyInTo(int emailApp)
        {
            // The internal list holds two copy addresses plus the To address. The expected
            // recipients keep the To address once and add the other two in list order, on both the
            // SMTP (3) and relay (1) paths.
            Exec("UPDATE tblPreferencesEmail SET lngEmailApp = @p0, intInternalSendingType = 1, sInternalEmail = 'desk@service.example, boss@service.example,meters@acme.example'", emailApp);

            RunAutomated();

            string mail = Mails().Single();
            Assert.Contains("X-RcptTo: meters@acme.example, desk@service.example, boss@service.example\n", mail);
            Assert.Contains("Email cc to desk@service.example", Log());
        }

        // The user's stored value may hold several addresses, separated by commas.
        [Theory]
        [InlineData(3)]
        [InlineData(1)]
        public void LoggedUserCopy_GoesToEachOfUsersAddresses(int emailApp)
        {
            Exec("UPDATE tblPreferencesEmail SET lngEmailApp = @p0, intInternalSendingType = 2", emailApp);
            Exec("INSERT INTO tblSecurityUserSettings VALUES ('jdoe', 'jdoe@service.example, lead@service.example')");
            // The list is built first, and then the current user is set on the loaded row, since
            // the seeded contract has none. Processing then copies each address in that user's
            // stored value.
            MeterDueDatabase.BuildSECList_FromQuery();
            Program.FilterDataSet.Contracts[0]["CurrentUser"] = "jdoe";

            MeterDueDatabase.ProcessContracts();

            Assert.Contains("X-RcptTo: meters@acme.example, jdoe@service.example, lead@service.example\n", Mails().Single());
        }

        [Fact]
        public void EmptyEquipmentEmail_FallsBackToCustomerAddress()
        {
            // With an empty equipment address, the mail goes to the customer's address instead,
            // and the contract is still stamped.
            Exec("UPDATE tblServiceEquipment SET strSEEmail = ''");

            RunAutomated();

            Assert.Contains("To: office@acme.example", Mails().Single());
            Assert.Equal("Emailed on " + Today.ToShortDateString(), EmailStatus(1));
        }

        // A contract whose stamp fails leaves none of its meters to the next contract.
        [Fact]
        public void FailedStamp_DoesNotCarryMetersToNextContract()
        {
            Exec("INSERT INTO tblServiceEquipmentContract VALUES (2, 'C100', @p0, @p1, 1, 0, 1, NULL)", Today.AddDays(-365), Today.AddDays(365));
            AddEquipment(20, "branch@acme.example");
            Exec("INSERT INTO tblServiceEquipmentContractMeter VALUES (1001, 2, 200, 100)");
            Exec("INSERT INTO tblServiceEquipmentContractMeterBilling VALUES (2, @p0, NULL)", Today.AddDays(2));
            // Narrowing strEmailStatus leaves no room for the "Emailed on" stamp, which is how
            // this test makes each contract's stamp fail. The second contract's mail must still
            // carry only its own meter.
            Exec("ALTER TABLE tblServiceEquipmentContract MODIFY strEmailStatus VARCHAR(5)");

            RunAutomated();

            var mails = Mails();
            Assert.Equal(2, mails.Count);
            Assert.Contains("To: branch@acme.example", mails[1]);
            Assert.DoesNotContain("SN-10", mails[1]);
        }

        [Fact]
        public void Identifier3807_PutsContractIdInSmtpSubject()
        {
            // With identifier 3807, the expected SMTP subject ends with the contract ID.
            Exec("UPDATE tblMillennium SET lngIdentifier = 3807");

            RunAutomated();

            Assert.Contains("Subject: Meter readings due Contract ID: 1\n", Mails().Single());
        }

        // SMTP always sets the reply-to address; the relay only with the Meter Center module.
        [Theory]
        [InlineData(3, false, true)]
        [InlineData(1, false, false)]
        [InlineData(1, true, true)]
        public void ReplyTo_FollowsEmailApplicationAndMeterCenter(int emailApp, bool meterCenter, bool replyTo)
        {
            Exec("UPDATE tblPreferencesEmail SET lngEmailApp = @p0, strReplyAddress = 'replies@service.example'", emailApp);
            // This is set after the constructor's reset, so it holds for this run only.
            Program.hasMeterCenter = meterCenter;

            RunAutomated();

            Assert.Equal(replyTo, Mails().Single().Contains("Reply-To: replies@service.example"));
        }

        [Theory]
        [InlineData(3)]
        [InlineData(1)]
        public void NoValidRecipient_SendsNothingAndLeavesNoStamp(int emailApp)
        {
            Exec("UPDATE tblPreferencesEmail SET lngEmailApp = @p0", emailApp);
            // An equipment address that fails the address check is expected to give no mail, no
            // count and no stamp on either sending path.
            Exec("UPDATE tblServiceEquipment SET strSEEmail = 'not-an-address'");

            RunAutomated();

            Assert.Empty(Mails());
            Assert.Equal(0, Program.iTotalEmailsSent);
            Assert.Null(EmailStatus(1));
        }

        [Theory]
        [InlineData("")]
        [InlineData("bm90IHRoZSBwYXNzd29yZA==")]
        public void WrongOrEmptyStoredPassword_GivesEmptyCredentials(string cipher)
        {
            // Writes ms.xml with either an empty cipher or a Base64 value that is not the
            // encrypted password. Both must yield an empty user and an empty password in the
            // credentials string.
            WriteConnectionFiles(Folder, cipher);

            Assert.Equal("UID=;PWD=", Program.getLoginCredentials(Folder + "/data/ms.xml"));
        }
    }
}
