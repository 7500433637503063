using System.Linq;
using System.Net;
using System.Net.Mail;

namespace CommonToolLibrary.NetworkFileCommunication
{
    /// <summary>
    /// Compendium of functions to simplify email communications.
    /// </summary>
    public static class SimpleMail
    {
        /// <summary>
        /// Simple way to add email messages to SMTP server.
        /// </summary>
        /// <param name="ip">ip address of the smtp server.</param>
        /// <param name="port">port for the smtp server to use.</param>
        /// <param name="sendTo">person receiving the message.</param>
        /// <param name="sentFrom">return address for the email list.</param>
        /// <param name="subject">subject on the email.</param>
        /// <param name="message">message to include in the body.</param>
        /// <returns>Common Error code.</returns>
        public static CommonErrorCodes SendMessage(string ip, int port, SimpleMailAddress sendTo, SimpleMailAddress sentFrom, string subject, string message)
        {
            // Wraps the single recipient in a one-element array so all overloads share the
            // array-based implementation.
            return SendMessage(ip, port, new[] { sendTo }, sentFrom, subject, message, new SimpleMailOptions());
        }

        /// <summary>
        /// Simple way to add email messages to SMTP server.
        /// </summary>
        /// <param name="ip">ip address of the smtp server.</param>
        /// <param name="port">port for the smtp server to use.</param>
        /// <param name="sendTo">person receiving the message.</param>
        /// <param name="sentFrom">return address for the email list.</param>
        /// <param name="subject">subject on the email.</param>
        /// <param name="message">message to include in the body.</param>
        /// <returns>Common Error code.</returns>
        public static CommonErrorCodes SendMessage(string ip, int port, SimpleMailAddress[] sendTo, SimpleMailAddress sentFrom, string subject, string message)
        {
            // Passes a fresh default options object so the full overload never receives null
            // options.
            return SendMessage(ip, port, sendTo, sentFrom, subject, message, new SimpleMailOptions());
        }

        /// <summary>
        /// Simple way to add email messages to SMTP server.
        /// </summary>
        /// <param name="ip">ip address of the smtp server.</param>
        /// <param name="port">port for the smtp server to use.</param>
        /// <param name="sendTo">person receiving the message.</param>
        /// <param name="sentFrom">return address for the email list.</param>
        /// <param name="subject">subject on the email.</param>
        /// <param name="message">message to include in the body.</param>
        /// <param name="options">additional options for the message.</param>
        /// <returns>Common Error code.</returns>
        public static CommonErrorCodes SendMessage(string ip, int port, SimpleMailAddress sendTo, SimpleMailAddress sentFrom, string subject, string message, SimpleMailOptions options)
        {
            // Wraps the single recipient so the options overload reaches the same validation and
            // send path.
            return SendMessage(ip, port, new[] { sendTo }, sentFrom, subject, message, options);
        }

        /// <summary>
        /// Simple way to add email messages to SMTP server.
        /// </summary>
        /// <param name="ip">ip address of the smtp server.</param>
        /// <param name="port">port for the smtp server to use.</param>
        /// <param name="sendTo">person receiving the message.</param>
        /// <param name="sentFrom">return address for the email list.</param>
        /// <param name="subject">subject on the email.</param>
        /// <param name="message">message to include in the body.</param>
        /// <param name="options">additional options for the message.</param>
        /// <returns>Common Error code.</returns>
        public static CommonErrorCodes SendMessage(string ip, int port, SimpleMailAddress[] sendTo, SimpleMailAddress sentFrom, string subject, string message, SimpleMailOptions options)
        {
            // The lambda form defers string formatting until the logger decides to use the
            // message.
            Loggers.EventLogger.Add(() => string.Format("Entering SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, sendTo, sentFrom, subject));

            // Only a null array is rejected here; an empty array passes this check and reaches the
            // send with no recipients.
            if (sendTo == null) // don't allow no recipient
            {
                Loggers.EventLogger.Add("'Recipient' address cannot be null, empty, or whitespace when sending", Loggers.MsgType.Warning);
                // The exit trace logs the array itself rather than joining addresses, because
                // sendTo is null on this path.
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, sendTo, sentFrom, subject));
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            // The sender must carry a non-blank address, since MailAddress is built from it below.
            if (sentFrom == null || string.IsNullOrWhiteSpace(sentFrom.Address)) // don't allow no sender
            {
                Loggers.EventLogger.Add("'From' address cannot be null, empty, or whitespace when sending", Loggers.MsgType.Warning);
                // From here on sendTo is known to be non-null, so the exit trace can join the
                // recipient addresses.
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }
            // Subject and body are both required; blank or whitespace-only values return the same
            // missing-argument code as absent addresses.
            if (string.IsNullOrWhiteSpace(subject)) // don't allow empty subjects on emails
            {
                Loggers.EventLogger.Add("'Subject' cannot be null, empty, or whitespace when sending", Loggers.MsgType.Warning);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }
            if (string.IsNullOrWhiteSpace(message)) // don't allow an empty email
            {
                Loggers.EventLogger.Add("'Body' cannot be null, empty, or whitespace when sending", Loggers.MsgType.Warning);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            try
            {
                // Disposing the message also releases the attachment file handles opened below.
                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(sentFrom.Address, sentFrom.FriendlyName); // add sender and friendly name
                    mail.Subject = subject; // add subject
                    mail.Body = message; // add body

                    // add desired recipients
                    foreach (SimpleMailAddress recipient in sendTo)
                    {
                        // Each recipient is routed to To, CC or Bcc by its type; a value outside
                        // these three cases is skipped.
                        switch (recipient.MessageType)
                        {
                            case RecipientType.Main:
                                {
                                    mail.To.Add(new MailAddress(recipient.Address, recipient.FriendlyName));
                                }
                                break;

                            case RecipientType.CC:
                                {
                                    mail.CC.Add(new MailAddress(recipient.Address, recipient.FriendlyName));
                                }
                                break;

                            case RecipientType.BCC:
                                {
                                    mail.Bcc.Add(new MailAddress(recipient.Address, recipient.FriendlyName));
                                }
                                break;
                        }
                    }

                    // Attachments are optional, so a null list simply means none are sent.
                    if (options.Attachments != null) // don't allow null to be passed in
                    {
                        foreach (string attachment in options.Attachments)
                        {
                            // Paths that do not exist are skipped without logging, so the mail
                            // still goes out with only the attachments that were found.
                            if (System.IO.File.Exists(attachment))
                            {
                                mail.Attachments.Add(new Attachment(attachment));
                            }
                        }
                    }

                    using (SmtpClient smtp = new SmtpClient(ip, port))
                    {
                        // The SmtpClient timeout is in milliseconds, so 30000 allows 30 seconds
                        // per send.
                        smtp.Timeout = 30000; // latency should be within 30 seconds.
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        // Default credentials are turned off so that only the credentials in
                        // options are offered to the server.
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = options.Credentials;        // credentials to attempt to authenticate mail message.

                        smtp.EnableSsl = options.EnableSSL;

                        smtp.Send(mail); // send mail
                    }
                }
            }
            catch (SmtpFailedRecipientsException sme)
            {
                // The plural recipients exception derives from the singular one, so it must be
                // caught first to get its own log message.
                Loggers.EventLogger.Add(string.Format("Multiple recipients rejected messages: {0}", sme.ToString()), Loggers.MsgType.Error);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Comm_ConnectionAttemptFailed;
            }
            catch (SmtpFailedRecipientException smre)
            {
                Loggers.EventLogger.Add(string.Format("Recipient mailbox full or unreachable through server: {0}", smre.ToString()), Loggers.MsgType.Error);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Comm_ConnectionAttemptFailed;
            }
            catch (SmtpException se)
            {
                // Any remaining SMTP failure is reported as a connection failure, the same code
                // used for rejected recipients.
                Loggers.EventLogger.Add(string.Format("Unable to connect to SMTP server: {0}", se.ToString()), Loggers.MsgType.Error);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.Comm_ConnectionAttemptFailed;
            }
            catch (System.Exception ex)
            {
                // Anything not raised by SMTP, such as an invalid address format or an unreadable
                // attachment, returns InternalError instead.
                Loggers.EventLogger.Add(string.Format("Error occurred while attempting to send mail: {0}", ex.ToString()), Loggers.MsgType.Error);
                Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));
                return CommonErrorCodes.InternalError;
            }

            Loggers.EventLogger.Add(() => string.Format("Exiting SimpleMail:SendMessage({0},{1},{2},{3},{4})", ip, port, string.Join(",", sendTo.Select(x => x.Address)), sentFrom, subject));

            return CommonErrorCodes.Success;
        }
    }
}
