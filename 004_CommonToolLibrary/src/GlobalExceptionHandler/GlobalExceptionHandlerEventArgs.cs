using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace CommonToolLibrary.GlobalExceptionHandler
{
    /// <summary>
    /// Given to exception handlers so they can add text and log entries to the report before it is
    /// sent.
    /// </summary>
    public sealed class GlobalExceptionHandlerEventArgs : EventArgs
    {
        Exception       m_originalException;
        string          m_additionalInformation = string.Empty;
        Collection<string>
                        m_additionalLogs = new Collection<string>();
        
        internal GlobalExceptionHandlerEventArgs( Exception original )
        {
            m_originalException = original;
        }

        /// <summary>
        /// <para>Returns the original exception that was thrown from the system</para>
        /// </summary>
        public Exception Exception
        {
            get
            {
                return m_originalException;
            }
        }

        /// <summary>
        /// <para>General debug information about the exception.</para>
        /// <para>Setting this property will overwrite any text information contained therein</para>
        /// </summary>
        public string AdditionalInfomation
        {
            get
            {
                return m_additionalInformation;
            }
            set
            {
                m_additionalInformation = value;
            }
        }

        /// <summary>
        /// Additional logs that can be saved with the exception, or appended to the final report
        /// </summary>
        public Collection<string> AdditionalLogs
        {
            get { return m_additionalLogs; }
            // The setter swaps the whole collection; a null assigned here replaces the empty
            // default.
            set { m_additionalLogs = value; }
        }
    }
}
