/*
 * Sends a notification message over SMTP, but only when the shared app mode is Live, so Testing
 * and Debug runs send nothing. Any failure, including a null recipients list, is logged rather
 * than thrown to the caller.
 */
using Common.Shared;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using static Common.Shared.SharedEnums;

namespace Common.Helpers
{
    public static class EmailHelpers
    {
        public static void SendEmail(string subject, string body, List<string> recipients, List<Attachment> attachments = null)
        {
            if (SharedObjects.AppMode != AppMode.Live) return;

            try
            {
                var client = new SmtpClient("smtp.gmail.com");
                using (MailMessage message = new MailMessage())
                {
                    message.From = new MailAddress("notifications@mailer.example", "Pelvania Admin");
                    // An empty list adds no addresses; Send then fails for lack of a recipient and
                    // the error is only logged.
                    if (recipients.Count > 0)
                    {
                        foreach (var recipient in recipients)
                        {
                            message.To.Add(recipient);
                        }
                    }
                    message.Subject = subject;
                    message.Body = body;
                    // Disposing the message at the end of the using block also disposes the
                    // attachments added here, so callers must not reuse them afterwards.
                    if (attachments != null)
                    {
                        foreach (var attachment in attachments)
                        {
                            message.Attachments.Add(attachment);
                        }
                    }


                    client.Port = 587;
                    client.Credentials = new NetworkCredential("notifications@mailer.example", "<SMTP_PASSWORD>");
                    client.EnableSsl = true;

                    client.Send(message);
                }
            }
            catch (System.Exception ex)
            {
                Log.All(ex.Message, ex);
            }

        }
    }
}
