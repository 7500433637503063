using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data for an emergency message received from a node. All values are fixed when the
    /// event is raised.
    /// </summary>
    public class EmcyMessageEventArgs : EventArgs
    {
        private byte m_nodeID;
        private EMCYErrorCodes m_errorCode;
        private EMCYErrorRegistry m_errorRegister;
        /// <summary>
        /// Held as the array passed in, not a copy, so a handler that changes it changes what other
        /// handlers see.
        /// </summary>
        private byte[] m_manufacturerSpecificErrorField;
        private ulong m_timestamp;

        /// <summary>
        /// The timestamp is taken as given, with no check that it is greater than zero.
        /// </summary>
        internal EmcyMessageEventArgs(byte nodeID, EMCYErrorCodes emcyErrorCode, EMCYErrorRegistry errorRegister, byte[] manufacturerSpecificErrorField, ulong timestamp)
        {
            m_nodeID = nodeID;
            m_errorCode = emcyErrorCode;
            m_errorRegister = errorRegister;
            m_manufacturerSpecificErrorField = manufacturerSpecificErrorField;
            m_timestamp = timestamp;
        }

        /// <summary>
        /// Unique ID of node that originated the message
        /// </summary>
        public byte NodeID
        {
            get { return m_nodeID; }
        }

        /// <summary>
        /// Specific error code being reported
        /// </summary>
        public EMCYErrorCodes ErrorCode
        {
            get { return m_errorCode; }
        }

        /// <summary>
        /// Error registry bit field indicating sticky errors
        /// </summary>
        public EMCYErrorRegistry ErrorRegister
        {
            get { return m_errorRegister; }
        }

        /// <summary>
        /// Manufacturer specific error data
        /// </summary>
        public byte[] ManufacturerSpecificErrorField
        {
            get { return m_manufacturerSpecificErrorField; }
        }

        /// <summary>
        /// Timestamp in milliseconds when the event occured. Valid timestamps are always greater than zero
        /// </summary>
        public ulong Timestamp
        {
            get { return m_timestamp; }
        }
    }
}
