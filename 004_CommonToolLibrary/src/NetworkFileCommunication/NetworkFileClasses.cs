namespace CommonToolLibrary.NetworkFileCommunication
{
    public sealed class SimpleMailAddress
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SimpleMailAddress class
        /// </summary>
        public SimpleMailAddress() 
        {          
        }

        /// <summary>
        /// Omitted parts default to an empty friendly name and RecipientType.Main.
        /// </summary>
        public SimpleMailAddress(string address) : this(address, string.Empty, RecipientType.Main)
        { }

        public SimpleMailAddress(string address, string friendlyName) : this(address, friendlyName, RecipientType.Main)
        { }

        /// <summary>
        /// Initializes a new instance of the SimpleMailAddress class using the
        ///     specified address, friendly name, and messaging type
        /// </summary>
        public SimpleMailAddress(string address, string friendlyName, RecipientType type)
        {
            m_address = address;
            m_friendlyName = friendlyName;
            m_messageType = type;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the email address specified when this instance was created.
        /// </summary>
        public string Address { get { return m_address; } set { m_address = value; } }

        /// <summary>
        /// Gets the friendly name specified when this instance was created.
        /// </summary>
        public string FriendlyName { get { return m_friendlyName; } set { m_friendlyName = value; } }

        /// <summary>
        /// Especifies the type of recipient for this message.
        /// </summary>
        public RecipientType MessageType { get { return m_messageType; } set { m_messageType = value; } }
        #endregion

        #region Private
        private RecipientType m_messageType;
        /// <summary>
        /// Address and name start empty, not null, for the parameterless constructor. MessageType
        /// then takes the enum's default value.
        /// </summary>
        private string m_address = string.Empty;
        private string m_friendlyName = string.Empty;
        #endregion
    }

    public sealed class SimpleMailOptions
    {
        #region Contructors
        /// <summary>
        /// The defaults are the current user's network credentials, no SSL and null attachments,
        /// not an empty array.
        /// </summary>
        public SimpleMailOptions() : this(System.Net.CredentialCache.DefaultNetworkCredentials, false, null)
        { }

        public SimpleMailOptions(System.Net.NetworkCredential credentials) : this(credentials, false, null)
        { }

        public SimpleMailOptions(System.Net.NetworkCredential credentials, bool enableSSL) : this(credentials, enableSSL, null)
        { }

        /// <param name="credentials">Credentials the client uses to authenticate its sender identity when using the SmtpClient(String, Int32) constructor or when transactions are passed to the PickupDirectoryFromIis method.</param>
        public SimpleMailOptions(System.Net.NetworkCredential credentials, bool enableSSL, string[] attachements)
        {
            // The attachment array is stored as given, so later changes by the caller show up
            // here.
            m_credentials = credentials;
            m_enableSSL = enableSSL;
            m_attachements = attachements;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Credentials the client uses to authenticate its sender identity when using the SmtpClient(String, Int32) constructor or when transactions are 
        /// passed to the PickupDirectoryFromIis method. When using DefaultNetworkCredentials on a desktop application, this corresponds to the current 
        /// user's credentials; otherwise, it corresponds to the credentials of the account the application is running under.
        /// </summary>
        public System.Net.NetworkCredential Credentials { get { return m_credentials; } set { m_credentials = value; } }

        /// <summary>
        /// True to use Secure Socket Layers/Transport Layers (SSL/TLS) to encrypt the connection; otherwise, false. The default is false.
        /// </summary>
        public bool EnableSSL { get { return m_enableSSL; } set {  m_enableSSL = value; } }

        /// <summary>
        /// Specifies files that will be attached to the e-mail message sent from the provided machine.
        /// </summary>
        public string[] Attachments { get { return m_attachements; } set { m_attachements = value; } }
        #endregion

        #region Private
        private System.Net.NetworkCredential m_credentials;
        private bool m_enableSSL;
        private string[] m_attachements;
        #endregion
    }

    /// <summary>
    /// This class is specifically used for communicating with the Emailer Server. The class will serialize correctly to the format the
    /// server expects.
    /// </summary>
    public class SimpleJSONEmail
    {
        #region Constructors
        public SimpleJSONEmail() { }

        /// <summary>
        /// The lists are stored as given rather than copied. AttachmentName and AttachmentLength
        /// are separate lists, and nothing here keeps their counts equal.
        /// </summary>
        public SimpleJSONEmail(string ip, int port,
                               System.Collections.Generic.List<string> sendTo, string sentFrom,
                               string subject, string message,
                               System.Collections.Generic.List<string> attachmentName, System.Collections.Generic.List<int> attachmentLength)
        {
            m_ip = ip;
            m_port = port;

            m_toAddress = sendTo;
            m_fromAddress = sentFrom;
            
            m_subject = subject;
            m_body = message;

            m_attachmentName = attachmentName;
            m_attachmentLength = attachmentLength;
        }
        #endregion

        #region Public Properties
        public string Ip { get { return m_ip; } set { m_ip = value; } }
        public int Port { get { return m_port; } set { m_port = value; } }

        public string Subject { get { return m_subject; } set { m_subject = value; } }
        public string Body { get { return m_body; } set { m_body = value; } }

        public System.Collections.Generic.List<string> ToAddress { get { return m_toAddress; } set { m_toAddress = value; } }
        public string FromAddress { get { return m_fromAddress; } set { m_fromAddress = value; } }

        public System.Collections.Generic.List<string> AttachmentName { get { return m_attachmentName; } set { m_attachmentName = value; } }
        public System.Collections.Generic.List<int> AttachmentLength { get { return m_attachmentLength; } set { m_attachmentLength = value; } }
        #endregion

        #region Private

        private string m_ip;
        private int m_port;
        private string m_subject;
        private string m_body;

        private string m_fromAddress;
        /// <summary>
        /// Lists start empty, so a parameterless instance serializes empty arrays instead of nulls,
        /// unless a setter or the constructor assigns null.
        /// </summary>
        private System.Collections.Generic.List<string> m_toAddress = new System.Collections.Generic.List<string>();

        private System.Collections.Generic.List<string> m_attachmentName = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.List<int> m_attachmentLength = new System.Collections.Generic.List<int>();
        #endregion
    }
}
