/*
 * Holds the SMTP host, port, destination address and an optional user name and password, and sends
 * error report attachments by mail. Execute is reached through the ICredentials base. It puts the
 * attachment strings into SimpleMailOptions and adds a NetworkCredential only when both user name
 * and password are non-blank. It then passes everything, with the base class's SystemIdentifier
 * and CustomerContact, to SimpleMail.SendMessage and returns that call's CommonErrorCodes result.
 */
using System.Net;

using CommonToolLibrary.NetworkFileCommunication;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    public sealed class EmailCredentials : ICredentials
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
        public EmailCredentials(string destination, string systemIdentifier, string customerContact, string host, int port):base( systemIdentifier, customerContact )
        {
            // This constructor leaves m_userName and m_password empty, so Execute sends without
            // credentials unless UserName and Password are set later.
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
        public EmailCredentials(string userName, string password, string destination, string systemIdentifier, string customerContact, string host, int port) :base( systemIdentifier, customerContact )
        {
            // Both values must be non-blank for Execute to use them; if either is null, empty or
            // whitespace, neither is sent.
            m_userName = userName;
            m_password = password;
            m_destination = destination;

            m_host = host;
            m_port = port;
        }

        /// <summary>
        /// SMTP Username
        /// </summary>
        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        /// <summary>
        /// SMTP Password
        /// </summary>
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// Email destination 
        /// </summary>
        public string Destination
        {
            get { return m_destination; }
            set { m_destination = value; }
        }

        /// <summary>
        /// SMTP Host
        /// </summary>
        public string Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        /// <summary>
        /// SMTP Port
        /// </summary>
        public int Port
        {
            // The port is passed to SendMessage as it is, with no range check here.
            get { return m_port; }
            set { m_port = value; }
        }

        internal override CommonErrorCodes Execute(string[] attachements)
        {
            SimpleMailOptions options = new SimpleMailOptions();
            options.Attachments = attachements;

            // Credentials are added only as a pair, so a user name with a whitespace password
            // leaves options.Credentials as SimpleMailOptions created it.
            if (!string.IsNullOrWhiteSpace(m_userName) && !string.IsNullOrWhiteSpace(m_password))
            {
                options.Credentials = new NetworkCredential( m_userName, m_password );
            }

            // Host, port and addresses are read at call time, so setter changes apply to the next
            // Execute; with SystemIdentifier "Station7" the last text argument becomes "Issue
            // reported by: Station7".
            return SimpleMail.SendMessage( m_host, m_port, new SimpleMailAddress( m_destination ), new SimpleMailAddress( CustomerContact ), "Tech Support", "Issue reported by: " + SystemIdentifier, options );
        }
    }
}
