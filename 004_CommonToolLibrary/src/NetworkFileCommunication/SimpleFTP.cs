/*
 * Wraps FtpWebRequest so that downloading, uploading, deleting, renaming, making a directory,
 * reading a timestamp or size, and listing a directory each take one call that returns a
 * CommonErrorCodes value instead of throwing. The constructor stores a host Uri, credentials and
 * an SSL flag, which CreateConnection reads to build a new request for each operation, so no
 * connection or request is shared between calls. Each operation sends one FTP method, checks the
 * reply status, maps exceptions to error codes in a fixed catch order, and logs entry, exit and
 * failures through EventLogger. The string-array Upload overload calls the single-file Upload once
 * per file and stops at the first file that fails.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;

using CommonToolLibrary.Loggers;

namespace CommonToolLibrary.NetworkFileCommunication
{
    /// <summary>
    /// Class to facilitate FTP commands in a human readable, easy to use fashion
    /// </summary>
    public sealed class SimpleFTP
    {
        /// <summary>
        /// Base Uri that CreateConnection resolves every path argument against; it is set only in
        /// the constructor.
        /// </summary>
        private Uri m_host = null;
        /// <summary>
        /// The user name and the password below are turned into a new NetworkCredential for each
        /// request in CreateConnection.
        /// </summary>
        private String m_user = null;
        private String m_pass = null;
        /// <summary>
        /// Copied onto each request's EnableSsl, so one instance uses either plain or SSL transport
        /// for all of its operations.
        /// </summary>
        private Boolean m_enabledSSL = false;

        /// <summary>
        /// Class to manage simple FTP commands
        /// </summary>
        /// <param name="hostAddress">Uri object that represents site to be connected to</param>
        /// <param name="userName">Username to authenticate the connection</param>
        /// <param name="password">Password to authenticate the connection</param>
        /// <param name="enableSSL">True to use SSL during transport</param>
        public SimpleFTP(Uri hostAddress, String userName, String password, Boolean enableSSL = false)
        {
            this.m_host = hostAddress;
            this.m_user = userName;
            this.m_pass = password;
            this.m_enabledSSL = enableSSL;
        }

        #region Public Functions

        #region Attributes
        #endregion
        #region Methods

        /// <summary>
        /// Fetches remoteFile, resolved against the host, and writes its bytes to localFile,
        /// creating or overwriting that file. A failed copy returns FileCorrupt, and a missing
        /// local directory returns PathNotFound. Security and web exceptions and any other
        /// exception map to Comm_PortUnauthorizedAccess, Comm_HostUnreachable and InternalError.
        /// </summary>
        public CommonErrorCodes Download(Uri remoteFile, String localFile)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);

            try
            {
                // GetResponse sends the request and waits for the server's reply. FtpWebRequest
                // raises WebException for an error reply (for example a missing remote file), so
                // such failures usually reach the WebException catch below rather than the status
                // check.
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(remoteFile, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                {
                    // Preliminary (1xx) and completion (2xx) replies count as success. Any other
                    // status the library returns without throwing is reported as
                    // Comm_CommandNotRecognized.
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }

                    using (Stream stream = response.GetResponseStream())
                    {
                        // FileMode.Create truncates an existing local file, so an earlier copy at
                        // localFile is replaced even if this transfer later fails.
                        using (FileStream writer = new FileStream(localFile, FileMode.Create))
                        {
                            // This inner try separates a failure during the byte copy from a
                            // failure to connect, so a break mid-transfer reports FileCorrupt
                            // rather than a connection code.
                            try
                            {
                                stream.CopyTo(writer);
                            } // try
                            catch (Exception copyException)
                            {
                                EventLogger.Add(String.Format("Exception caught while attempting to download file via FTP: {0}", copyException.Message), MsgType.Error);
                                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                                // The writer is still disposed on this return, so the local file
                                // keeps whatever bytes arrived before the failure.
                                return CommonErrorCodes.FileCorrupt;
                            } // catch
                        } // writer
                    } // stream
                } // response

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (DirectoryNotFoundException dnfException)
            {
                EventLogger.Add(String.Format("Unable to find directory to place downloaded file: {0}", dnfException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                return CommonErrorCodes.PathNotFound;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to download file via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Download({0}, {1})", remoteFile, localFile), MsgType.Trace);
                return CommonErrorCodes.InternalError;
            } // catch
        } // Download (Uri, string)

        /// <summary>
        /// Uploads each local file into remoteFolder under its own file name, in array order. An
        /// empty array makes no request and returns Success. On the first result other than Success
        /// the loop stops and returns that code, and files already sent stay on the server.
        /// </summary>
        public CommonErrorCodes Upload(Uri remoteFolder, String[] localFiles)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:Upload({0}, {1})", remoteFolder, String.Join(",", localFiles)), MsgType.Trace);
            CommonErrorCodes retValue = CommonErrorCodes.Success;

            foreach (String localFile in localFiles)
            {
                // Path.GetFileName drops the local directory, for example a local path ending in
                // "\logs\a.txt" gives "a.txt". That name is passed to Append on the folder Uri to
                // form the remote target that the single-file overload receives.
                retValue = Upload(remoteFolder.Append(Path.GetFileName(localFile)), localFile);
                if (retValue != CommonErrorCodes.Success)
                    break;
            } // foreach (String localFile in localFiles)

            EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, String.Join(",", localFiles)), MsgType.Trace);
            return retValue;
        } // Upload (Uri, string[])

        /// <summary>
        /// Sends one local file to the server. Despite the parameter name, remoteFolder is used as
        /// the full remote target path of the upload request, which is why the array overload
        /// passes a folder with the file name attached.
        /// </summary>
        public CommonErrorCodes Upload(Uri remoteFolder, String localFile)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);

            // Checking the local file before connecting returns FileNotFound without any network
            // traffic.
            if (!File.Exists(localFile))
            {
                EventLogger.Add(String.Format("Requested file not found at '{0}'. Upload aborted.", localFile), MsgType.Warning);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                return CommonErrorCodes.FileNotFound;
            }

            try
            {
                // Unlike the other operations, Upload keeps the request object, because the data
                // must be written to its request stream before the reply is read.
                FtpWebRequest request = CreateConnection(remoteFolder, WebRequestMethods.Ftp.UploadFile);

                // The request stream is closed before the response is read, because the server
                // reports the outcome only after the data has ended.
                using (Stream requestStream = request.GetRequestStream())
                {
                    // The file is opened read-only, so another process may still hold it open for
                    // reading.
                    using (FileStream readStream = new FileStream(localFile, FileMode.Open, FileAccess.Read))
                    {
                        readStream.CopyTo(requestStream);
                    } // readStream
                } // requestStream

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    // The same status rule as Download applies here: codes of 300 or above return
                    // Comm_CommandNotRecognized.
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }
                } // response

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to upload file via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Upload({0}, {1})", remoteFolder, localFile), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // Upload (Uri, string)

        /// <summary>
        /// Removes one remote file, resolved against the host. Success needs one of exactly two
        /// replies, unlike the 300 threshold used by the transfer methods.
        /// </summary>
        public CommonErrorCodes Delete(Uri deleteFile)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(deleteFile, WebRequestMethods.Ftp.DeleteFile).GetResponse())
                {
                    // Only CommandOK (200) and FileActionOK (250) count as success. Any other
                    // status the response carries, including a 1xx, returns
                    // Comm_CommandNotRecognized.
                    if (response.StatusCode != FtpStatusCode.CommandOK && response.StatusCode != FtpStatusCode.FileActionOK)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }
                }

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to delete file via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Delete({0})", deleteFile), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // Delete (Uri)

        /// <summary>
        /// Renames a remote file. The current name is resolved against the host through
        /// CreateConnection, but newFileName is sent as given, so it should be in the form the
        /// server expects for the rename target.
        /// </summary>
        public CommonErrorCodes Rename(Uri currentFileNameAndPath, Uri newFileName)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);

            try
            {
                FtpWebRequest request = CreateConnection(currentFileNameAndPath, WebRequestMethods.Ftp.Rename);
                // RenameTo takes a string, so the Uri is converted with ToString and is not
                // combined with m_host.
                request.RenameTo = newFileName.ToString();
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    // The same two-code rule as Delete: only 200 or 250 means the rename was
                    // accepted.
                    if (response.StatusCode != FtpStatusCode.CommandOK && response.StatusCode != FtpStatusCode.FileActionOK)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }
                }

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to rename file via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:Rename({0}, {1})", currentFileNameAndPath, newFileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // Rename (Uri, Uri)

        /// <summary>
        /// Asks the server to create the directory named by newDirectory, resolved against the
        /// host. A status of 300 or above, or an exception, leaves nothing created as far as this
        /// method reports.
        /// </summary>
        public CommonErrorCodes CreateDirectory(Uri newDirectory)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(newDirectory, WebRequestMethods.Ftp.MakeDirectory).GetResponse())
                {
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }
                }

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try

            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to rename file via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:CreateDirectory({0})", newDirectory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // CreateDirectory (Uri)

        /// <summary>
        /// Reads the server's timestamp for a file and returns it as text in creationDate. The
        /// value is the response's LastModified, turned into text by DateTime.ToString, so its
        /// format follows the current culture.
        /// </summary>
        public CommonErrorCodes GetFileCreatedDateTime(Uri fileName, out String creationDate)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
            // An out parameter must be assigned on every path, so it starts empty. Every failure
            // return therefore hands back an empty string.
            creationDate = String.Empty;

            try
            {
                 using (FtpWebResponse response = (FtpWebResponse)CreateConnection(fileName, WebRequestMethods.Ftp.GetDateTimestamp).GetResponse())
                 {
                     if ((int)response.StatusCode >= 300)
                     {
                         EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                         EventLogger.Add(() => String.Format("Exiting SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
                         return CommonErrorCodes.Comm_CommandNotRecognized;
                     }
                     
                     // The time comes in the reply, not in a body; it is returned as text.
                     creationDate = response.LastModified.ToString();
                 }

                 EventLogger.Add(() => String.Format("Exiting SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
                 return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch

            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to get file creation info via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:GetFileCreatedDateTime({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // GetFileCreatedDateTime (Uri, out string)

        /// <summary>
        /// As with the timestamp, the size is returned as text, not as a number.
        /// It is empty on any failure.
        /// </summary>
        public CommonErrorCodes GetFileSize(Uri fileName, out String fileSize)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
            fileSize = String.Empty;

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(fileName, WebRequestMethods.Ftp.GetFileSize).GetResponse())
                {
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("exiting SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
                        return CommonErrorCodes.Comm_CommandNotRecognized;
                    }

                    // For the size command FtpWebResponse reports the remote file's size through
                    // ContentLength, which is turned into decimal text here.
                    fileSize = response.ContentLength.ToString();
                }

                EventLogger.Add(() => String.Format("exiting SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("exiting SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("exiting SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to get file size info via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("exiting SimpleFTP:GetFileSize({0})", fileName), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // GetFileSize (Uri, out string)

        /// <summary>
        /// Gets a name-only listing of a remote directory, one entry per line of the reply. A
        /// failing reply status returns Process_ArgumentInvalid, not Comm_CommandNotRecognized as
        /// the other operations do.
        /// </summary>
        public CommonErrorCodes DirectoryListSimple(Uri directory, out List<String> directoryListing)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
            // The list is created before any request, so callers always get a list, never null. It
            // is empty on early failure and may hold lines already read if reading fails partway
            // through.
            directoryListing = new List<string>();

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(directory, WebRequestMethods.Ftp.ListDirectory).GetResponse())
                {
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
                        return CommonErrorCodes.Process_ArgumentInvalid;
                    }

                    // The reply body is read as text line by line, and each line is stored
                    // unparsed, so the entries are whatever the server sends.
                    StreamReader reader = new StreamReader(response.GetResponseStream());

                    // Checking EndOfStream before each read stops the loop at the end of the body,
                    // so no trailing null is added. An empty directory yields an empty list with
                    // Success.
                    while (!reader.EndOfStream)
                        directoryListing.Add(reader.ReadLine());
                }

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to get directory info via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListSimple({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // DirectoryListSimple (Uri, out List<string>)

        /// <summary>
        /// Same flow as DirectoryListSimple, but it sends the detailed-list command, so each stored
        /// line is the server's own formatted entry (such as permissions, size and date). No
        /// parsing of that format is done here.
        /// </summary>
        public CommonErrorCodes DirectoryListDetailed(Uri directory, out List<String> directoryListing)
        {
            EventLogger.Add(() => String.Format("Entering SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
            directoryListing = new List<string>();

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)CreateConnection(directory, WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse())
                {
                    if ((int)response.StatusCode >= 300)
                    {
                        EventLogger.Add(String.Format("FTP command not executed with status of '{0}'", response.StatusDescription), MsgType.Warning);
                        EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
                        return CommonErrorCodes.Process_ArgumentInvalid;
                    }

                    StreamReader reader = new StreamReader(response.GetResponseStream());

                    while (!reader.EndOfStream)
                        directoryListing.Add(reader.ReadLine());
                }

                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Success;
            } // try
            catch (SecurityException securityException)
            {
                EventLogger.Add(String.Format("Elevated permissions required to access FTP server: {0}", securityException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_PortUnauthorizedAccess;
            } // catch
            catch (WebException webException)
            {
                EventLogger.Add(String.Format("Unable to connect to FTP server: {0}", webException.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
            catch (Exception exception)
            {
                EventLogger.Add(String.Format("Exception caught while attempting to get directory info via FTP: {0}", exception.Message), MsgType.Error);
                EventLogger.Add(() => String.Format("Exiting SimpleFTP:DirectoryListDetailed({0})", directory), MsgType.Trace);
                return CommonErrorCodes.Comm_HostUnreachable;
            } // catch
        } // DirectoryListDetailed (Uri, out List<string>)

        #endregion
        #endregion

        #region Private Functions

        #region Methods

        /// <summary>
        /// Builds the request every public operation uses; each call gets a new request object, so
        /// settings cannot leak between operations.
        /// </summary>
        private FtpWebRequest CreateConnection(Uri path, String command)
        {
            // The Uri(Uri, Uri) constructor resolves a relative path against m_host. A host ending
            // in "/base/" plus "dir/a.txt" gives ".../base/dir/a.txt", but a host ending in
            // "/base" with no slash gives ".../dir/a.txt". An absolute path replaces the host
            // entirely.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(m_host, path));
            request.Credentials = new NetworkCredential(m_user, m_pass);
            // Binary mode transfers bytes unchanged, with no line-ending conversion, so downloaded
            // and uploaded files match the source byte for byte.
            request.UseBinary = true;
            // Passive mode has the client open the data connection to the server, rather than the
            // server connecting back to the client.
            request.UsePassive = true;
            // With KeepAlive off, the control connection closes after each request, so every
            // operation logs in again with the stored credentials.
            request.KeepAlive = false;
            // The command is one of the WebRequestMethods.Ftp constants passed by the caller, and
            // it decides which FTP verb the request sends.
            request.Method = command;
            request.EnableSsl = m_enabledSSL;
            return request;
        } // CreateConnection (Uri, string)

        #endregion

        #endregion
    } // class SimpleFTP
} // namespace CommonToolLibrary.NetworkFileCommunication
