/*
 * Abstract base for report senders. It keeps the system identifier and customer contact given at
 * construction, and each derived class implements the internal Execute to send attachment strings
 * and return a CommonErrorCodes value.
 */
namespace CommonToolLibrary.GlobalExceptionHandler
{
    /// <summary>
    /// Credentials used to establish sends to a destination
    /// </summary>
    public abstract class ICredentials
    {
        internal abstract CommonErrorCodes Execute( string[] attachements );

        protected ICredentials( string systemIdentifier, string customerContact )
        {
            m_systemIdentifier = systemIdentifier;
            m_customerContact = customerContact;
        }

        private string m_systemIdentifier = string.Empty;
        private string m_customerContact = string.Empty;

        public string CustomerContact
        {
            get { return m_customerContact; }
            // The setters are protected, so only derived classes can change these after
            // construction.
            protected set { m_customerContact = value; }
        }

        public string SystemIdentifier
        {
            get { return m_systemIdentifier; }
            protected set { m_systemIdentifier = value; }
        }
    }
}
