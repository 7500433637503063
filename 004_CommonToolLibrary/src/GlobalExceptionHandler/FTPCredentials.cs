/*
 * Carries the FTP user name, password, server address and base upload directory, and uploads error
 * report attachments through SimpleFTP when Execute is called through ICredentials. The upload
 * target is FTPBaseDirectory with SystemIdentifier appended by Append. The CommonErrorCodes result
 * of SimpleFTP.Upload is returned unchanged.
 */
using System;
using System.Linq;
using CommonToolLibrary.NetworkFileCommunication;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    public sealed class FTPCredentials : ICredentials
    {
        /// <summary>
        /// These fields have no initializers, so each stays null until the constructor or a setter
        /// assigns it.
        /// </summary>
        private string m_password;
        private string m_userName;
        private Uri m_destination;
        private Uri m_ftpBaseDirectory;

        public FTPCredentials(string userName, string password, Uri ftpBaseDirectory, Uri destination, string systemIdentifier, string customerContact) :base( systemIdentifier, customerContact)
        {
            m_userName = userName;
            m_password = password;
            m_ftpBaseDirectory = ftpBaseDirectory;
            m_destination = destination;
        }

        public string UserName
        {
            get
            {
                return m_userName;
            }
            set
            {
                m_userName = value;
            }
        }

        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                m_password = value;
            }
        }

        public Uri Destination
        {
            get
            {
                return m_destination;
            }
            set
            {
                m_destination = value;
            }
        }

        public Uri FTPBaseDirectory
        {
            get
            {
                return m_ftpBaseDirectory;
            }
            set
            {
                m_ftpBaseDirectory = value;
            }
        }

        internal override CommonErrorCodes Execute(string[] attachements)
        {
            // A new SimpleFTP is built on every Execute from the current Destination, UserName and
            // Password, so setter changes take effect on the next upload.
            SimpleFTP ftp = new SimpleFTP( m_destination, m_userName, m_password, false );
            return ftp.Upload( m_ftpBaseDirectory.Append( SystemIdentifier ), attachements );
        }
    }
}
