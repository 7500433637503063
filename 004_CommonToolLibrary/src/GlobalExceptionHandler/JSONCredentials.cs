/*
 * Holds the host, port, destination and an optional user name and password for sending error
 * reports through SimpleJSON. Execute builds SimpleMailOptions from the attachment strings and
 * adds a NetworkCredential only when both user name and password are non-blank. It wraps the
 * destination and CustomerContact in SimpleMailAddress objects and returns the CommonErrorCodes
 * value from SimpleJSON.SendJSON.
 */
using System.Net;

using CommonToolLibrary.NetworkFileCommunication;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    public sealed class JSONCredentials : ICredentials
    {
        private int m_port = 0;
        private string m_password = string.Empty;
        private string m_userName = string.Empty;
        private string m_destination = string.Empty;
        private string m_host = string.Empty;

        /// <summary>
        /// Constructor to set destination and server
        /// </summary>
        /// <param name="destination"></param>
        public JSONCredentials(string destination, string systemIdentifier, string customerContact, string host, int port) : base(systemIdentifier, customerContact)
        {
            // User name and password stay empty here, so Execute omits credentials unless the
            // UserName and Password setters fill both.
            m_destination = destination;
            m_host = host;
            m_port = port;
        }

        /// <summary>
        /// Constructor to set credentials and destination
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="destination"></param>
        public JSONCredentials(string userName, string password, string destination, string systemIdentifier, string customerContact, string host, int port) : base(systemIdentifier, customerContact)
        {
            // If either value is null, empty or whitespace, Execute sends neither.
            m_userName = userName;
            m_password = password;
            m_destination = destination;

            m_host = host;
            m_port = port;
        }

        /// <summary>
        /// Username
        /// </summary>
        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// Report destination 
        /// </summary>
        public string Destination
        {
            get { return m_destination; }
            set { m_destination = value; }
        }

        /// <summary>
        /// Host
        /// </summary>
        public string Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        /// <summary>
        /// Port
        /// </summary>
        public int Port
        {
            // The port reaches SendJSON without any range check here.
            get { return m_port; }
            set { m_port = value; }
        }

        internal override CommonErrorCodes Execute(string[] attachements)
        {
            SimpleMailOptions options = new SimpleMailOptions();
            options.Attachments = attachements;

            // Only a complete pair is attached; a user name alone leaves options.Credentials as
            // SimpleMailOptions created it.
            if (!string.IsNullOrWhiteSpace(m_userName) && !string.IsNullOrWhiteSpace(m_password))
            {
                options.Credentials = new NetworkCredential(m_userName, m_password);
            }

            // All fields are read at call time, so setter changes apply to the next Execute; with
            // SystemIdentifier "Line2" the text argument is "Issue reported by: Line2".
            return SimpleJSON.SendJSON( m_host, m_port, new SimpleMailAddress(m_destination), new SimpleMailAddress(CustomerContact), "Tech Support", "Issue reported by: " + SystemIdentifier, options);
        }
    }
}
