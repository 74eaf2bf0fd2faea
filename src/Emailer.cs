/*
 * Builds a mail message from the recipient, optional BCC, attachments and body, then hands it to
 * the inherited SendEmail. Every exception is logged here rather than thrown. A failure whose
 * message is "Failure sending mail." is retried once after a 60-second wait, and the result of
 * that retry is returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Velrofen.Emailer.Emailer
{
    public class Emailer : EmailControllerBase
    {
        private static bool retryingEmail;

        /// <summary>
        /// Forwards to CreateAndSendEmailAsync, which takes the BCC arguments before subject and
        /// body, so the two parameter orders differ.
        /// </summary>
        public async Task<bool> CreateAndSendEmail(string toAddress, string toName, string emailSubject,
                                                    string emailBody, string bccEmail = null, string bccName = null,
                                                    IEnumerable<string> attachments = null,
                                                    bool isHtml = false)
        {
            return await CreateAndSendEmailAsync(toAddress, toName, bccEmail, bccName, emailSubject, emailBody, attachments, isHtml);
        }

        public async Task<bool> CreateAndSendEmailAsync(string toAddress, string toName, string bccEmail,
                                                         string bccName, string emailSubject, string emailBody,
                                                         IEnumerable<string> attachments = null, bool isHtml = false)
        {
            try
            {
                if (toAddress == null)
                {
                    // A null recipient is replaced with a fixed fallback address instead of
                    // failing.
                    toAddress = "recipient@mail.example";
                }
                using MailMessage mailMessage = new MailMessage(new MailAddress("noreply@sender.example","Notifier-LC"), new MailAddress(toAddress, toName))
                {
                    Subject = emailSubject,
                    IsBodyHtml = isHtml,
                    Body = emailBody
                };

                // BCC is added only when both address and name are non-empty.
                if (!(string.IsNullOrEmpty(bccEmail) || string.IsNullOrEmpty(bccName)))
                {
                    mailMessage.Bcc.Add(new MailAddress(bccEmail, bccName));
                }

                if (attachments != null)
                {
                    foreach (var attachment in attachments)
                    {
                        // Each entry is read as a file path and attached with a generic binary
                        // media type.
                        mailMessage.Attachments.Add(new Attachment(attachment, "application/octet-stream"));
                    }
                }

                return await SendEmail(mailMessage);
            }
            catch (Exception exception)
            {
                Logger.Log(NLog.LogLevel.Error, exception);
                // The flag is static, so a retry in progress on any instance blocks retries for
                // all others.
                if (exception.Message == "Failure sending mail." && !retryingEmail)
                {
                    retryingEmail = true;
                    Logger.Error("Retrying email in 60 seconds.");
                    // Blocks the thread for the full minute rather than awaiting a delay.
                    Thread.Sleep(60000);
                    // The recursive call runs with the flag set, so a second failure logs and
                    // returns false instead of retrying again.
                    var successful = await CreateAndSendEmailAsync(toAddress, toName, bccEmail, bccName, emailSubject, emailBody, attachments, isHtml);
                    retryingEmail = false;
                    if (successful)
                    {
                        Logger.Error("Retry was successful.");
                        return true;
                    }
                    Logger.Error("Retry was unsuccessful.");
                }

                return false;
            }
        }
    }
}
