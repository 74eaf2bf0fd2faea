using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;


using NLog;

namespace Velrofen.Emailer.Emailer
{
    public class EmailControllerBase
    {
        #region Fields

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Methods

        /// <summary>
        /// Returns false for a null message; an exception during send reaches the caller, which logs
        /// it and may retry.
        /// </summary>
        protected async Task<bool> SendEmail(MailMessage mailMessage)
        {
            if (mailMessage == null)
            {
                return false;
            }

            try
            {
                // A new client is built on every call, with fixed credentials over TLS; host and port
                // come from SMTP_HOST and SMTP_PORT, else smtp.sendgrid.net and 587.
                using var client = new SmtpClient(Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.sendgrid.net", Convert.ToInt32(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587"))
                {
                    Credentials = new NetworkCredential("SMTP_USERNAME", "SMTP_PASSWORD"),
                    EnableSsl = true
                };

                
                Logger.Trace($"Sending email '{mailMessage.Subject}'");
                await client.SendMailAsync(mailMessage);

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
