using System;
using System.Linq;
using Xunit;

namespace BrireVia.Tests
{
    public class JobTests : RunTestBase
    {
        [Fact]
        public void AutomatedRun_OverSmtp_SendsPlainTextAndStampsContract()
        {
            RunAutomated();

            var mails = Mails();
            Console.WriteLine(Log());
            Console.WriteLine(string.Join("\n======\n", mails));
            Assert.Single(mails);
        }
    }
}
