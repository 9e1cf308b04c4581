using System.Text.RegularExpressions;

namespace Melmeza.MiracleService.Database
{
    /// <summary>
    /// Checks the addresses the e-mails are sent to.
    /// </summary>
    public static class RegexUtilities
    {
        /// <summary>
        /// True for one plain address (local part, @, dotted domain); false for empty text or
        /// anything else.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email,
                @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?$");
        }
    }

    public enum EmailApplication
    {
        GmailSMTP_SSL = 3
    }

    public enum EmailTemplateTypes
    {
        MeterDueNotification = 2,
        MeterMinMaxNotification = 3
    }

    public enum InternalSendingOption
    {
        Internal_Custom_CC = 1,
        Cc_Logged_User = 2
    }
}
