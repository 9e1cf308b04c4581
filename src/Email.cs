/*
 * Sends one notification message by one of several routes. sendMail chooses between an SMTP sender
 * and a relay sender that posts JSON, and sendMailSendGrid builds the same message for the
 * SendGrid client library. Every sender reads its subject, sender, body parts, CC rule and
 * reply-to from Program.FilterDataSet.Preferences[0], so that dataset must hold at least one
 * preference row before any call. Each sender splits the recipient string, keeps the addresses
 * RegexUtilities accepts, then adds CCs according to the internal sending option, skipping any
 * address already in To. For the two meter templates the caller's sBody is wrapped as table rows
 * between the preference Body and BodyEnd; any other template sends it as plain text. A successful
 * send increments Program.iTotalEmailsSent, and failures are written to the log through
 * Program.WriteToFile.
 */
using Melmeza.MiracleService.Database;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrireVia
{
    /// <summary>
    /// Holds only static methods, with no instance state; all settings come from Program's static
    /// fields.
    /// </summary>
    class Email
    {
        /// <summary>
        /// Returns true only after SmtpClient.Send completes and the configured delay has elapsed.
        /// Any exception along the way, such as a missing preference row, a malformed sender
        /// address or an unreachable host, is logged and turned into false rather than thrown to
        /// the caller.
        /// </summary>
        public static bool sendMailSMTP(string sBody, string recipientEmail, string sCurrentUser, int SECID)
        {
            try
            {
                string subject = Program.FilterDataSet.Preferences[0].Subject;

                // Reads a single field from tblMillennium. Only when it equals the value checked
                // below does the subject gain the contract ID: for example, subject "Meters due"
                // with SECID 42 becomes "Meters due Contract ID: 42".
                string sIdentifier = MeterDueDatabase.getDataField2("SELECT lngIdentifier FROM tblMillennium");
                if(sIdentifier.Equals("3807"))
                    subject = subject + string.Format(" Contract ID: {0}", SECID);

                // The client and the message are both disposed at the end of this block, after the
                // post-send delay.
                using (SmtpClient SmtpServer = new SmtpClient())
                {
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // With default credentials turned off, the client authenticates only with the
                    // user name and password set from the preferences below.
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Host = Program.FilterDataSet.Preferences[0].Host;
                    SmtpServer.Port = Program.FilterDataSet.Preferences[0].Port;
                    SmtpServer.Credentials = new NetworkCredential(Program.FilterDataSet.Preferences[0].UserName, Program.FilterDataSet.Preferences[0].Password);
                    SmtpServer.EnableSsl = Program.FilterDataSet.Preferences[0].SSL;
                    using MailMessage mail = new MailMessage();
                    // Surrounding spaces are trimmed from the stored sender address and name.
                    // MailAddress throws on a malformed address, which the outer catch reports as
                    // a failed send.
                    MailAddress from = new MailAddress(Program.FilterDataSet.Preferences[0].SenderAddress.Trim(), Program.FilterDataSet.Preferences[0].SenderName.Trim());
                    mail.Subject = subject;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;
                    mail.From = from;
                    string[] recipientEmails = recipientEmail.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (string recipient in recipientEmails)
                    {
                        if (RegexUtilities.IsValidEmail(recipient.Trim()))
                        {
                            mail.To.Add(recipient.Trim());
                        }
                    }
                    // Check Internal Sending Option
                    if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Internal_Custom_CC)
                    {
                        string internalEmail = Program.FilterDataSet.Preferences[0].sInternalEmail.Replace(" ", "");
                        internalEmail = internalEmail.Replace(",", ";");
                        if (!string.IsNullOrEmpty(internalEmail))
                        {
                            string[] ccEmails = internalEmail.Split(';');
                            foreach (string cc in ccEmails)
                            {
                                if (RegexUtilities.IsValidEmail(cc.Trim()))
                                {
                                    // cc2 only carries the trimmed address for the comparison and
                                    // the log line; the MailMessage receives the string itself.
                                    EmailAddress cc2 = new EmailAddress(cc.Trim(), null);
                                    // Compares against the To list by exact string equality, so an
                                    // address already receiving the message is not copied again.
                                    // An address that differs only in letter case counts as a
                                    // different one and is still added.
                                    if (!mail.To.Any(t => t.Address == cc2.Email))
                                    {
                                        mail.CC.Add(cc.Trim());
                                        Program.WriteToFile(string.Format("Email cc to {0}", cc2.Email));
                                    }
                                }
                            }
                        }
                    }
                    else if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Cc_Logged_User)
                    {
                        if (!string.IsNullOrEmpty(sCurrentUser))
                        {
                            // Looks up the stored email of the user passed in. Doubling each
                            // apostrophe keeps a name that contains one inside the single quoted
                            // SQL literal.
                            string sCurrentUserEmail = MeterDueDatabase.getDataField2(string.Format("SELECT sUserEmail FROM tblSecurityUserSettings WHERE sUserName='{0}'", sCurrentUser.Replace("'", "''")));
                            if (!string.IsNullOrEmpty(sCurrentUserEmail))
                            {
                                sCurrentUserEmail = sCurrentUserEmail.Replace(" ", "");
                                sCurrentUserEmail = sCurrentUserEmail.Replace(",", ";");
                                // Each address of the stored value is a CC of its own, unless it
                                // is already a To address.
                                foreach (string userEmail in sCurrentUserEmail.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    // Each stored address becomes its own CC, unless the To list
                                    // already holds exactly the same text.
                                    if (!mail.To.Any(t => t.Address == userEmail))
                                    {
                                        // These stored addresses skip IsValidEmail.
                                        // MailAddressCollection.Add throws FormatException on a
                                        // malformed one, and the outer catch then ends the send
                                        // with false.
                                        mail.CC.Add(userEmail);
                                    }
                                }
                            }
                        }
                    }
                    //check if has replyto address
                    string sReplyTo = Program.FilterDataSet.Preferences[0].ReplyAddress;
                    if (!string.IsNullOrEmpty(sReplyTo))
                    {
                        string replyAddress = sReplyTo.Replace(" ", "");
                        // A setting made only of spaces becomes empty here and is skipped.
                        // Otherwise the original setting, spaces included, is what gets added.
                        if (!string.IsNullOrEmpty(replyAddress))
                        {                            
                            mail.ReplyToList.Add(Program.FilterDataSet.Preferences[0].ReplyAddress);
                        }
                    }

                    //check if meterdue email
                    string mailBody = "";
                    // Both meter templates render the caller's sBody as rows of a fixed ten-column
                    // HTML table, so sBody must already be <tr> markup.
                    if (Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterDueNotification ||
                            Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterMinMaxNotification)
                    {
                        string sHeadings = "<table border='1'><tr><td>Location of Machine</td><td>Unit ID</td><td>Serial Number</td><td>Model Number</td><td>Location</td><td>IP Address</td><td>Meter Name</td><td>Last Meter Reading</td><td>Last Meter Reading Date</td><td>Report Needed</td></tr>";
                        // With Body "Dear customer,", sBody "<tr>…</tr>" and BodyEnd "Regards",
                        // the result is "Dear customer,<table
                        // border='1'><tr>headings</tr><tr>…</tr></table>Regards".
                        mailBody = string.Format("{0}{1}{2}</table>{3}", Program.FilterDataSet.Preferences[0].Body.ToString(), sHeadings, sBody,
                            Program.FilterDataSet.Preferences[0].BodyEnd.ToString());
                        // The body is attached as an alternate view with an explicit text/html
                        // type rather than through mail.Body.
                        AlternateView htmlView = AlternateView.CreateAlternateViewFromString(mailBody, null, "text/html");
                        mail.AlternateViews.Add(htmlView);

                    }
                    else
                    {
                        // Every other template sends sBody unchanged as text/plain.
                        AlternateView plainView = AlternateView.CreateAlternateViewFromString(sBody, null, "text/plain");
                        mail.AlternateViews.Add(plainView);
                    }
                    // This process-wide setting is assigned immediately before every SMTP send, so
                    // a narrower value left by GetClientResponse does not carry into this
                    // connection.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    SmtpServer.Send(mail);

                    //wait for the configured delay
                    int iTime = Program.FilterDataSet.Preferences[0].SMTPDelay;
                    // SMTPDelay is in milliseconds. The pause blocks the calling thread after each
                    // message, which spaces out consecutive sends made by the caller.
                    Thread.Sleep(iTime);
                }
                // Reached only when Send did not throw, so the counter counts messages that the
                // server accepted.
                Program.iTotalEmailsSent += 1;
                return true;
            }
            catch (Exception e)
            {
                // Logs the name of the method where the exception was raised, together with its
                // message.
                string sResponse = string.Format( "{0} Message:{1}", e.TargetSite.Name, e.Message);

                Program.WriteToFile(sResponse);
                return false;
            }
        }

        /// <summary>
        /// Builds the message as a SendGridMessage and sends it with the SendGrid client, returning
        /// true only for a success status. Failures of the send itself are logged and yield false,
        /// while failures while building the message are logged and rethrown.
        /// </summary>
        public static async Task<bool> sendMailSendGrid(string sBody, string recipientEmail, string sCurrentUser)
        {
            string apiKey = "YOUR_SENDGRID_API_KEY";
            
            bool bReturn = false;
            try {
                SendGridClient client = new SendGridClient(apiKey);
                // Spaces are removed from the sender address and commas turned into semicolons;
                // the sender name is used as stored.
                string senderEmail = Program.FilterDataSet.Preferences[0].SenderAddress.Replace(" ", "");

                senderEmail = senderEmail.Replace(",", ";");
                // Unlike sendMailSMTP, the subject never gains a contract ID, because this method
                // receives no SECID.
                SendGridMessage msg = new SendGridMessage()
                {
                    From = new EmailAddress(senderEmail, Program.FilterDataSet.Preferences[0].SenderName),
                    Subject = Program.FilterDataSet.Preferences[0].Subject
                };

                string msgBody = "";
                //meterdue email
                if (Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterDueNotification ||
                        Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterMinMaxNotification)
                {
                    string sHeadings = "<table border='1'><tr><td>Location of Machine</td><td>Unit ID</td><td>Serial Number</td><td>Model Number</td><td>Location</td><td>IP Address</td><td>Meter Name</td><td>Last Meter Reading</td><td>Last Meter Reading Date</td><td>Report Needed</td></tr>";
                    msgBody = string.Format("{0}{1}{2}</table>{3}", Program.FilterDataSet.Preferences[0].Body.ToString(), sHeadings, sBody,
                        Program.FilterDataSet.Preferences[0].BodyEnd.ToString());
                    msg.HtmlContent = msgBody;
                }
                else
                {
                    msg.PlainTextContent = sBody;
                }
                // To prevent BadRequest 400: The "to_emails" field does not contain a valid email address
                recipientEmail = recipientEmail.Replace(",", ";");

                List<EmailAddress> tos = new List<EmailAddress>();
                // This split keeps empty entries, such as the one after a trailing semicolon. They
                // go through IsValidEmail with the rest and are added only if it accepts them.
                string[] splitRecipient = recipientEmail.Split(';');
                foreach(string recipient in splitRecipient)
                {
                    if (RegexUtilities.IsValidEmail(recipient.Trim()))
                    {
                        EmailAddress to = new EmailAddress(recipient.Trim(), null);
                        tos.Add(to);
                    }
                }
                // tos stays in use after being attached, for the duplicate checks against the CC
                // addresses below.
                msg.AddTos(tos);

                //Check Internal Sending Option
                if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Internal_Custom_CC)
                {
                    string internalEmail = Program.FilterDataSet.Preferences[0].sInternalEmail.Replace(" ", "");
                    internalEmail = internalEmail.Replace(",", ";");

                    List<EmailAddress> ccs = new List<EmailAddress> { };
                    if (!string.IsNullOrEmpty(internalEmail))
                    {
                        string[] splitCC = internalEmail.Split(';');
                        foreach (string cc in splitCC)
                        {
                            if (RegexUtilities.IsValidEmail(cc.Trim()))
                            {
                                EmailAddress cc2 = new EmailAddress(cc.Trim(), null);
                                // Skips any internal address whose text exactly matches a To
                                // address.
                                if (!tos.Any(t => t.Email == cc2.Email))
                                {                                    
                                    ccs.Add(cc2);
                                    Program.WriteToFile(string.Format("Email cc to {0}", cc2.Email));
                                }
                            }
                        }
                        // Runs whenever the normalized internal list is non-empty, even if no
                        // entry passed validation and ccs is empty.
                        msg.AddCcs(ccs);
                    }

                }else if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Cc_Logged_User)
                {
                    if (!string.IsNullOrEmpty(sCurrentUser))
                    {
                        string sCurrentUserEmail = MeterDueDatabase.getDataField2(string.Format("SELECT sUserEmail FROM tblSecurityUserSettings WHERE sUserName='{0}'", sCurrentUser.Replace("'", "''")));
                        if (!string.IsNullOrEmpty(sCurrentUserEmail))
                        {
                            sCurrentUserEmail = sCurrentUserEmail.Replace(" ", "");
                            sCurrentUserEmail = sCurrentUserEmail.Replace(",", ";");

                            if (!tos.Any(t => t.Email == sCurrentUserEmail))
                            {
                                msg.AddCc(new EmailAddress(sCurrentUserEmail, null));
                            }
                        }
                    }
                }

                // The reply-to address is applied only when Program.hasMeterCenter is set, whereas
                // sendMailSMTP applies it whenever the setting is present.
                if (Program.hasMeterCenter)
                {
                    //check if has replyto address
                    string sReplyTo = Program.FilterDataSet.Preferences[0].ReplyAddress;
                    if (!string.IsNullOrEmpty(sReplyTo))
                    {
                        string replyAddress = sReplyTo.Replace(" ", "");
                        replyAddress = replyAddress.Replace(",", ";");

                        // A setting of only spaces is skipped; otherwise the original setting
                        // becomes the reply-to.
                        if (!string.IsNullOrEmpty(replyAddress))
                        {
                            msg.ReplyTo = new EmailAddress(Program.FilterDataSet.Preferences[0].ReplyAddress, null);
                        }
                    }
                }
                try {
                    Program.WriteToFile("Sending email...");
                    // ConfigureAwait(false) lets the rest of the method resume on a thread-pool
                    // thread, so a caller blocking on the task does not need its own context to be
                    // free for this method to finish.
                    var response = await client.SendEmailAsync(msg).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        bReturn = true;
                        Program.iTotalEmailsSent += 1;
                    }
                    else
                    {
                        bReturn = false;
                        // A non-success response logs only its status code, for example
                        // "BadRequest Message:Could not send".
                        Program.WriteToFile(string.Format("{0} Message:{1}", response.StatusCode, "Could not send"));
                        
                    }
                }
                catch(Exception e)
                {
                    bReturn = false;
                    string sResponse = string.Format("{0} Message:{1}", e.Message, "Could not send");
                    Program.WriteToFile(sResponse);                    
                }
            }
            catch(Exception e){
                string sResponse = string.Format("{0} Message:{1}", e.Message, "Could not send");
                Program.WriteToFile(sResponse);
                // throw; rethrows with the original stack trace, so setup errors such as a missing
                // preference row reach the caller after being logged.
                throw;
            }            
            return bReturn;
        }

        //this is test
        public static async void test()
        {
            // Sends one fixed plain-text message between fixed addresses with the SendGrid client.
            // Because the method is async void, callers cannot await it or learn the outcome.
            try
            {
                var from = new EmailAddress("notifications@sender.example", "notifications@sender.example");
                var apiKey = "YOUR_SENDGRID_API_KEY";
                var subject = "just test send";
                var to = new EmailAddress("recipient@recipient.example", "recipient@recipient.example");
                List<EmailAddress> tos = new List<EmailAddress>();
                tos.Add(to);
                
                var plainTextContent = "a and this is a url link  http://localhost/hello/there";
                var htmlContent = "aaa";
                var client = new SendGridClient(apiKey);
                var msg = new SendGridMessage()
                {
                    From = from,
                    Subject = subject,
                    PlainTextContent = plainTextContent
                };
                if (tos.Count > 0)
                {
                    msg.AddTos(tos);
                }
                try
                {
                    // The response is discarded; any exception from the send is caught here and
                    // ignored.
                    var response = await client.SendEmailAsync(msg).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                throw;
            }            
        }

        /// <summary>
        /// Returns whether the chosen sender reported success, and never throws.
        /// </summary>
        public static bool sendMail(string sBody, string recipientEmail, string sCurrentUser, int lEmailApp, int SECID)
        {
            try
            {
                bool bReturn = false;
                // GmailSMTP_SSL uses sendMailSMTP, which also receives the contract ID; any other
                // value posts through the relay with sendMailSendGridNew, blocking on its Result.
                if (lEmailApp == (int)EmailApplication.GmailSMTP_SSL)
                {
                    //Use SMTP method
                    if (sendMailSMTP(sBody, recipientEmail, sCurrentUser, SECID))
                        bReturn = true;
                }
                else
                {
                    // Use Rest API
                    if (sendMailSendGridNew(sBody, recipientEmail, sCurrentUser).Result)
                        bReturn = true;
                }
                
                return bReturn;
            }
            catch(Exception ex)
            {
                // On the relay path, an exception rethrown by sendMailSendGridNew arrives wrapped
                // in an AggregateException by .Result, so the logged text is the wrapper's message
                // rather than the inner one.
                string sResponse = string.Format("{0} Message:{1}", ex.Message, "Could not send");
                Program.WriteToFile(sResponse);
                return false;
            }
        }

        /// <summary>
        /// Posts the JSON to the relay. A bad URL returns null; a failed post throws to the caller,
        /// which logs its cause.
        /// </summary>
        private static async Task<HttpResponseMessage> GetClientResponse(string data = "")
        {
            try
            {
                // RelayUrl comes from the application's appSettings. A missing key yields null,
                // which TryCreate rejects, so the method returns null.
                string url = System.Configuration.ConfigurationManager.AppSettings["RelayUrl"];
                if(!Uri.TryCreate(url, UriKind.Absolute, out Uri domain))
                {
                    return null;
                }

                // A new HttpClient is created and disposed for each post; the returned response
                // outlives both using blocks and is left for the caller to read.
                using (var client = new HttpClient())
                {
                    using(var request = new HttpRequestMessage(HttpMethod.Post, domain))
                    {
                        // An empty payload sends the POST with no body; otherwise the JSON goes as
                        // UTF-8 application/json.
                        if (!string.IsNullOrEmpty(data))
                        {
                            request.Content = new StringContent(data, Encoding.UTF8, "application/json");
                        }
                        // Sets the process-wide protocol to TLS 1.2 only, replacing the wider set
                        // that sendMailSMTP assigns before each SMTP send.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        var response = await client.SendAsync(request);
                        return response;
                    }                    
                }
            }catch(Exception)
            {
                // throw; keeps the original stack trace for sendMailSendGridNew's inner catch.
                throw;
            }                       
        }

        /// <summary>
        /// Builds a SendGridEmail, serializes it with Newtonsoft.Json and posts it to the relay
        /// through GetClientResponse. It returns true only for a success status and logs the status
        /// code otherwise. Failures while posting give false, and failures while building the
        /// message are logged and rethrown.
        /// </summary>
        public static async Task<bool> sendMailSendGridNew(string sBody, string recipientEmail, string sCurrentUser)
        {
            bool bReturn = false;
            try
            {
                SendGridEmail email = new SendGridEmail();
                email.EnableEmailTracking = false;
                email.Subject = Program.FilterDataSet.Preferences[0].Subject;
                string senderEmail = Program.FilterDataSet.Preferences[0].SenderAddress.Replace(" ", "");

                senderEmail = senderEmail.Replace(",", ";");
                // Only From carries a Name; every address added below leaves Name null.
                EmailAddress2 from = new EmailAddress2()
                {
                    Email = senderEmail,
                    Name = Program.FilterDataSet.Preferences[0].SenderName
                };
                email.From = from;

                string msgBody = "";
                //meterdue email
                if (Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterDueNotification ||
                        Program.FilterDataSet.Preferences[0].EmailTemplateID == (long)EmailTemplateTypes.MeterMinMaxNotification)
                {
                    string sHeadings = "<table border='1'><tr><td>Location of Machine</td><td>Unit ID</td><td>Serial Number</td><td>Model Number</td><td>Location</td><td>IP Address</td><td>Meter Name</td><td>Last Meter Reading</td><td>Last Meter Reading Date</td><td>Report Needed</td></tr>";
                    msgBody = string.Format("{0}{1}{2}</table>{3}", Program.FilterDataSet.Preferences[0].Body.ToString(), sHeadings, sBody,
                        Program.FilterDataSet.Preferences[0].BodyEnd.ToString());
                    // Exactly one of HtmlBodyContent and PlainTextBodyContent is set, so the other
                    // stays null in the JSON.
                    email.HtmlBodyContent = msgBody;
                }
                else
                {
                    email.PlainTextBodyContent = sBody;
                }
                // To prevent BadRequest 400: The "to_emails" field does not contain a valid email address
                recipientEmail = recipientEmail.Replace(",", ";");

                List<EmailAddress2> tos = new List<EmailAddress2>();
                string[] splitRecipient = recipientEmail.Split(';');
                // Recipients are split, trimmed and validated the same way as in sendMailSendGrid.
                foreach (string recipient in splitRecipient)
                {
                    if (RegexUtilities.IsValidEmail(recipient.Trim()))
                    {
                        EmailAddress2 to = new EmailAddress2()
                        {
                            Email = recipient.Trim()
                        };
                        tos.Add(to);
                    }
                }
                // Tos is assigned even when empty, so the relay receives an empty array rather
                // than null.
                email.Tos = tos;

                //Check Internal Sending Option
                if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Internal_Custom_CC)
                {
                    string internalEmail = Program.FilterDataSet.Preferences[0].sInternalEmail.Replace(" ", "");
                    internalEmail = internalEmail.Replace(",", ";");

                    List<EmailAddress2> ccs = new List<EmailAddress2> { };
                    if (!string.IsNullOrEmpty(internalEmail))
                    {
                        string[] splitCC = internalEmail.Split(';');
                        foreach (string cc in splitCC)
                        {
                            if (RegexUtilities.IsValidEmail(cc.Trim()))
                            {
                                EmailAddress2 cc2 = new EmailAddress2()
                                {
                                    Email = cc.Trim()
                                };
                                // Skips any internal address whose text exactly matches a To
                                // address.
                                if (!tos.Any(t => t.Email == cc2.Email))
                                {
                                    ccs.Add(cc2);
                                    Program.WriteToFile(string.Format("Email cc to {0}", cc2.Email));
                                }
                            }
                        }
                        // CCs is set only when the normalized internal list is non-empty;
                        // otherwise it stays null.
                        email.CCs = ccs;
                    }

                }
                else if (Program.FilterDataSet.Preferences[0].intInternalSendingType == (int)InternalSendingOption.Cc_Logged_User)
                {
                    if (!string.IsNullOrEmpty(sCurrentUser))
                    {
                        string sCurrentUserEmail = MeterDueDatabase.getDataField2(string.Format("SELECT sUserEmail FROM tblSecurityUserSettings WHERE sUserName='{0}'", sCurrentUser.Replace("'", "''")));
                        if (!string.IsNullOrEmpty(sCurrentUserEmail))
                        {
                            sCurrentUserEmail = sCurrentUserEmail.Replace(" ", "");
                            sCurrentUserEmail = sCurrentUserEmail.Replace(",", ";");

                            // These stored addresses are split but not validated. CCs is created
                            // on first use because this branch is the only one that fills it for
                            // this option.
                            foreach (string userEmail in sCurrentUserEmail.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (!tos.Any(t => t.Email == userEmail))
                                {
                                    EmailAddress2 cc = new EmailAddress2()
                                    {
                                        Email = userEmail
                                    };
                                    if (email.CCs == null)
                                        email.CCs = new List<EmailAddress2>();
                                    email.CCs.Add(cc);
                                }
                            }
                        }
                    }
                }

                // As in sendMailSendGrid, the reply-to address is set only when
                // Program.hasMeterCenter is true.
                if (Program.hasMeterCenter)
                {
                    //check if has replyto address
                    string sReplyTo = Program.FilterDataSet.Preferences[0].ReplyAddress;
                    if (!string.IsNullOrEmpty(sReplyTo))
                    {
                        string replyAddress = sReplyTo.Replace(" ", "");
                        replyAddress = replyAddress.Replace(",", ";");

                        if (!string.IsNullOrEmpty(replyAddress))
                        {
                            EmailAddress2 replyTo = new EmailAddress2()
                            {
                                Email = Program.FilterDataSet.Preferences[0].ReplyAddress,
                            };
                            email.ReplyTo = replyTo;
                        }
                    }
                }
                try
                {
                    Program.WriteToFile("Sending email...");
                    // By default Newtonsoft uses the C# property names as JSON keys, so the relay
                    // receives From, Tos, CCs, HtmlBodyContent and the rest exactly as declared in
                    // SendGridEmail.
                    var response = await GetClientResponse(Newtonsoft.Json.JsonConvert.SerializeObject(email));
                    // A null response (bad URL) from GetClientResponse throws here. The catch below
                    // logs it as a failed send.
                    if (response.IsSuccessStatusCode)
                    {
                        bReturn = true;
                        Program.iTotalEmailsSent += 1;
                    }
                    else
                    {
                        bReturn = false;
                        Program.WriteToFile(string.Format("{0} Message:{1}", response.StatusCode, "Could not send"));

                    }
                }
                catch (Exception e)
                {
                    bReturn = false;
                    string sResponse = string.Format("{0} Message:{1}", e.Message, "Could not send");
                    Program.WriteToFile(sResponse);
                }
            }
            catch (Exception e)
            {
                string sResponse = string.Format("{0} Message:{1}", e.Message, "Could not send");
                Program.WriteToFile(sResponse);
                // Rethrows after logging; sendMail receives the exception through .Result.
                throw;
            }
            return bReturn;
        }
    }
}
