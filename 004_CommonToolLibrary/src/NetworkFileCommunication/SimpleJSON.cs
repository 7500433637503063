/*
 * Validates an email request, reads any attachment files into memory, serializes the message with
 * SimpleJSONEmail and sends it over TCP to a service whose host and port come from the app
 * settings. Every public overload ends in the full list-plus-options overload, which checks its
 * arguments, has FilesToAttachment fill three parallel lists of bytes, names and lengths, builds
 * the JSON through emailDataToJSON and passes it to the private SendJSON. On the wire the JSON
 * goes first, then one reply is read; unless that reply contains "Error", the raw attachment bytes
 * follow and a second reply decides the result. Failures come back as CommonErrorCodes and are
 * logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommonToolLibrary.Loggers;
using System.Text.RegularExpressions;

namespace CommonToolLibrary.NetworkFileCommunication
{
    /// Encode email data as JSON and send it, with any attachments, to the emailing service
    public static class SimpleJSON
    {
        /// <summary>
        /// Convert file path to attachment with corresponding name and length
        /// </summary>
        static CommonErrorCodes FilesToAttachment(string[] path, List<byte[]> attachment, List<string> attachmentName, List<int> attachmentLength)
        {
            EventLogger.Add(() => String.Format("Entering SimpleJSON:FilesToAttachment({0}, {1}, {2}, {3}", path, attachment, attachmentName, attachmentLength), MsgType.Debug);
            // Stops at the first bad path, so files handled before it stay in the caller's lists;
            // an empty path array returns Success with nothing added.
            foreach (string filepath in path)
            {
                // Existence is checked before opening, so a missing file returns FileNotFound
                // rather than an exception from FileStream.
                if (File.Exists(filepath))
                {
                    // Create array of bytes to store attachment
                    FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                    // The limit is a strict upper bound read from SimpleJSONMaxAttachmentSize on
                    // each file; with a limit of 1000, a 999-byte file is accepted and a 1000-byte
                    // file returns FileInvalidFormat.
                    if (fileStream.Length < Int32.Parse(ConfigurationManager.AppSettings.Get("SimpleJSONMaxAttachmentSize")))
                    {
                        byte[] b = new byte[fileStream.Length];
                        // The whole file is read into a buffer sized to the stream length, and the
                        // stream is disposed as soon as the read is done.
                        fileStream.Read(b, 0, Convert.ToInt32(fileStream.Length));
                        fileStream.Dispose();
                        // Keeps only the text after the last backslash, so "C:\data\report.pdf" is
                        // stored as the name "report.pdf".
                        attachmentName.Add(Regex.Match(filepath, @"[^\\]*$(.*$)").ToString());
                        // Names, lengths and bytes are appended together, so index i in all three
                        // lists always refers to the same file.
                        attachmentLength.Add(b.Length);
                        attachment.Add(b);
                    }
                    else
                    {
                        fileStream.Dispose();
                        // Reports the path and the configured limit, parsed again from the app
                        // settings.
                        EventLogger.Add(String.Format("'Attachemt {0}' cannot be over {1} bytes when sending", filepath, Int32.Parse(ConfigurationManager.AppSettings.Get("SimpleJSONMaxAttachmentSize"))), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleJSON:FilesToAttachment({0}, {1}, {2}, {3})", path, attachment, attachmentName, attachmentLength), MsgType.Debug);
                        return CommonErrorCodes.FileInvalidFormat;
                    }

                }
                else
                {
                    EventLogger.Add(String.Format("'Attchment Path {0}' must point to a valid file when sending", filepath), MsgType.Warning);
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:FilesToAttachment({0}, {1}, {2}, {3})", path, attachment, attachmentName, attachmentLength), MsgType.Debug);
                    return CommonErrorCodes.FileNotFound;
                }
            }
            return CommonErrorCodes.Success;
        }

        /// <summary>
        /// Take email data and encode it to JSON format
        /// </summary>
        static string emailDataToJSON(string ip, int port, List<string> sendTo, string sentFrom, string subject, string message, List<string> attachmentName, List<int> attachmentLength)
        {
            // The ip and port arguments travel only inside the JSON payload; the socket connection
            // itself uses the configured server address.
            return new SimpleJSONEmail(ip, port, sendTo, sentFrom, subject,
                                                                   message, attachmentName, attachmentLength).SerializeJSON();
        }

        /// <summary>
        /// Encode JSON and send to email service server
        /// </summary>
        static CommonErrorCodes SendJSON(string jsonString, List<byte[]> attachment)
        {
            EventLogger.Add(() => String.Format("Entering SimpleJSON:SendJSON({0},{1}", jsonString, attachment), MsgType.Debug);
            int intBytesReceived; // track bytes recevied from server
            byte[] bytesReceived = new byte[1024]; // store received bytes

            // Get an AddressList and figure out which IP address to actually connect to
            IPAddress remoteAddress = Dns.GetHostEntry(ConfigurationManager.AppSettings.Get("SimpleJSONServerIP")).AddressList[0];

            // Create an AF_INET stream socket to communicate with emailing service
            Socket s = new Socket(remoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Connect to the remote server
            try
            {
                // The port is parsed from SimpleJSONServerPort in the app settings.
                s.Connect(new IPEndPoint(remoteAddress, Int32.Parse(ConfigurationManager.AppSettings.Get("SimpleJSONServerPort"))));

                // Send regular JSON to the emailing service
                s.Send(Encoding.UTF8.GetBytes(jsonString));

                // Wait for JSON recevied message
                bytesReceived = new byte[1024];
                // One Receive of at most 1024 bytes is taken as the server's whole acknowledgement
                // of the JSON.
                intBytesReceived = s.Receive(bytesReceived); // bytes recevied back
                string checkServerResponse = Encoding.UTF8.GetString(bytesReceived, 0, intBytesReceived); // message
                Console.WriteLine(checkServerResponse);
                // If recevied success, send attachment
                if (!checkServerResponse.Contains("Error"))
                {
                    // With no attachments, control goes straight to waiting for the email status.
                    if (attachment.Count > 0)
                    {
                        for (int i = 0; i < attachment.Count; i++)
                        {
                            // Attachments go out back to back with no separator, in the same order
                            // as the names and lengths already sent in the JSON.
                            s.Send(attachment[i]);
                        }
                    }

                    // Wait for email status
                }
                else // return failure
                {
                    EventLogger.Add(String.Format("Server returned \"{0}\"", checkServerResponse), MsgType.Warning);
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1})", jsonString, attachment), MsgType.Debug);
                    return CommonErrorCodes.OperationFailed;
                }

                // The second reply is the email status, read from the same connection after the
                // attachments.
                bytesReceived = new byte[1024];
                intBytesReceived = s.Receive(bytesReceived);
                string checkEmailResponse = Encoding.UTF8.GetString(bytesReceived, 0, intBytesReceived);
                // If the service reported success return success
                if (intBytesReceived > 0 && !checkEmailResponse.Contains("Error"))
                {
                    Console.WriteLine(checkEmailResponse);

                    return CommonErrorCodes.Success;
                }
                else // return failure
                {
                    EventLogger.Add(String.Format("Server returned \"{0}\"", checkEmailResponse), MsgType.Warning);
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1})", jsonString, attachment), MsgType.Debug);
                    return CommonErrorCodes.OperationFailed;
                }
            }
            catch (Exception e)
            {
                // Exceptions from connect, send or receive are printed to the console and not
                // rethrown; execution then runs the finally block and falls through to the generic
                // failure below.
                Console.WriteLine(e);
            }
            finally
            {
                // The finally block also runs after the returns inside the try, so the socket is
                // shut down (when still connected) and disposed on every path once the try is
                // entered.
                if (s.Connected)
                {
                    s.Shutdown(SocketShutdown.Both);
                }
                s.Dispose();
            }
            // Reached only after an exception was caught, because every path through the try
            // returns.
            EventLogger.Add("SendJSON failed for unknown reason", MsgType.Warning);
            EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1})", jsonString, attachment), MsgType.Debug);
            return CommonErrorCodes.OperationFailed;
        }

        #region Send options
        /// <summary>
        /// Send Email
        /// </summary>
        public static CommonErrorCodes SendJSON(string ip, int port, SimpleMailAddress sendTo, SimpleMailAddress sentFrom,
                                                       string subject, string message)
        {
            // Wraps the single recipient in a list and supplies default options with no
            // attachments.
            return SendJSON(ip, port, new List<SimpleMailAddress> { sendTo }, sentFrom, subject, message,
                                                       new SimpleMailOptions());
        }

        /// <summary>
        /// Send Email
        /// </summary>
        public static CommonErrorCodes SendJSON(string ip, int port, List<SimpleMailAddress> sendTo, SimpleMailAddress sentFrom,
                                                       string subject, string message)
        {
            // Supplies default options so the list form sends without attachments.
            return SendJSON(ip, port, sendTo, sentFrom, subject, message,
                                                       new SimpleMailOptions());
        }

        /// <summary>
        /// Send Email with options
        /// </summary>
        public static CommonErrorCodes SendJSON(string ip, int port, SimpleMailAddress sendTo, SimpleMailAddress sentFrom,
                                                       string subject, string message, SimpleMailOptions options)
        {
            // Wraps the single recipient in a list and passes the given options through.
            return SendJSON(ip, port, new List<SimpleMailAddress> { sendTo }, sentFrom, subject, message, options);
        }

        /// <summary>
        /// Send JSON
        /// </summary>
        public static CommonErrorCodes SendJSON(string ip, int port, List<SimpleMailAddress> sendTo, SimpleMailAddress sentFrom,
                                                string subject, string message, SimpleMailOptions options)
        {
            // Checks run in a fixed order (recipient list, each recipient, sender, subject, body),
            // and the first failure returns without touching the network.
            EventLogger.Add(() => String.Format("Entering SimpleJSON:SendJSON({0},{1},{2},{3},{4}", sendTo, sentFrom, subject, message, options), MsgType.Debug);

            // Perform sanity check on parameter values
            #region Sanity check
            if (sendTo == null)
            {
                EventLogger.Add("'Recipient' address cannot be null when sending", MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            // An empty list is rejected with the same code as a null list.
            if (sendTo.Count < 1)
            {
                EventLogger.Add("'Recipient' address list cannot be empty when sending", MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            // Since the sendTo portion of the email is an array, need to make sure all the addresses are good
            List<string> sendToStringList = new List<string>();
            foreach (SimpleMailAddress sendToAddress in sendTo)
            {
                if (string.IsNullOrWhiteSpace(sendToAddress.Address))
                {
                    EventLogger.Add("'Recipient' address cannot be null, empty, or whitespace when sending", MsgType.Warning);
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                    return CommonErrorCodes.Process_ArgumentNullOrMissing;
                }

                if (!Regex.IsMatch(sendToAddress.Address, @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$", RegexOptions.CultureInvariant | RegexOptions.Singleline))
                {
                    EventLogger.Add("'Recipient' address must be a valid email address format when sending", MsgType.Warning);
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                    return CommonErrorCodes.Process_ArgumentFormatInvalid;
                }

                // Only the address strings are kept for the JSON, in the caller's order, including
                // any duplicates.
                sendToStringList.Add(sendToAddress.Address);
            }

            // The sender must exist and have a non-blank address before its format is checked.
            if (sentFrom == null || string.IsNullOrWhiteSpace(sentFrom.Address))
            {
                EventLogger.Add("'From' address cannot be null, empty, or whitespace when sending", MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            // The sender is held to the same pattern as each recipient.
            if (!Regex.IsMatch(sentFrom.Address, @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$", RegexOptions.CultureInvariant | RegexOptions.Singleline))
            {
                EventLogger.Add("'From' address must be a valid email address format when sending", MsgType.Warning); 
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentFormatInvalid;
            }

            // A blank subject is rejected; the body gets the same check next.
            if (string.IsNullOrWhiteSpace(subject))
            {
                EventLogger.Add("'Subject' cannot be null, empty, or whitespace when sending", MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                EventLogger.Add("'Body' cannot be null, empty, or whitespace when sending", MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                return CommonErrorCodes.Process_ArgumentNullOrMissing;
            } 
            #endregion

            // Setup attachment lists if any
            List<string> attachmentName = new List<string>();
            // These lists stay empty when there are no attachments, which makes the socket step
            // skip straight to waiting for the email status.
            List<byte[]> attachment = new List<byte[]>();
            List<int> attachmentLength = new List<int>();

            // If there are attachments, convert the attachment file path to the list 
            if (options.Attachments != null && options.Attachments.Length > 0)
            {
                CommonErrorCodes FilesToAttachmentResult = FilesToAttachment(options.Attachments, attachment, attachmentName, attachmentLength);

                // On failure the partly filled lists are dropped and FilesToAttachment's code is
                // returned unchanged.
                if (FilesToAttachmentResult != CommonErrorCodes.Success)
                {
                    EventLogger.Add(() => String.Format("Exiting SimpleJSON:SendJSON({0},{1},{2},{3},{4})", sendTo, sentFrom, subject, message, options), MsgType.Debug);
                    return FilesToAttachmentResult;
                }
            }

            // This clears Attachments on the caller's own options object, so an options instance
            // used again for a later send carries no attachments.
            options.Attachments = null;

            // Encode data to JSON and send it to the emailing service
            return SendJSON(emailDataToJSON(ip, port, sendToStringList, sentFrom.Address, subject, message, attachmentName, attachmentLength), attachment);
        }
        #endregion
    }
}
