/*
 * Data holders that sendMailSendGridNew fills and serializes with Newtonsoft.Json for the relay.
 * Property names become the JSON keys, and members left unset serialize as null.
 */
using SendGrid.Helpers.Mail;
using System.Collections.Generic;

namespace BrireVia
{
    class SendGridEmail
    {
        public EmailAddress2 From { get; set; }
        public List<EmailAddress2> Tos { get; set; }
        public List<EmailAddress2> CCs { get; set; }
        public List<EmailAddress2> BCCs { get; set; }
        public EmailAddress2 ReplyTo { get; set; }

        public string Subject { get; set; }
        public string PlainTextBodyContent { get; set; }
        public string HtmlBodyContent { get; set; }
        public List<Content> Contents { get; set; }
        public bool EnableEmailTracking { get; set; } = false;
    }

    /// <summary>
    /// Name is set only for the sender; recipients leave it null.
    /// </summary>
    public class EmailAddress2
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class Content
    {
        public string MimeType { get; set; }
        public string Value { get; set; }
    }
}
