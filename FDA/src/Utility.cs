using System.Net.Mail;

namespace FDA
{
    /// <summary>
    /// Helpers shared by the card classes.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Sends one plain-text mail through the server, port and sender named in
        /// system.net/mailSettings/smtp of the program's configuration. Returns false when the
        /// mail could not be sent, so that a server that cannot be reached does not end the
        /// card run.
        /// </summary>
        public static bool SendEmail(string subject, string body, string to)
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    message.To.Add(to);
                    message.Subject = subject;
                    message.Body = body;
                    client.Send(message);
                }
                return true;
            }
            catch (SmtpException)
            {
                return false;
            }
        }
    }
}
