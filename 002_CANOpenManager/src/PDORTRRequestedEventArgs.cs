using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data raised when a node sends a remote transmission request for a PDO.
    /// </summary>
    public class PDORTRRequestedEventArgs : EventArgs
    {
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private uint m_requestedLength;
        private ulong m_timeStamp;

        /// <summary>
        /// The requested length is in bytes and is stored without any check.
        /// </summary>
        internal PDORTRRequestedEventArgs(byte nodeID, FunctionCode code, uint requestedLength, ulong timeStamp)
        {
            m_nodeID = nodeID;
            m_functionCode = code;
            m_requestedLength = requestedLength;
            m_timeStamp = timeStamp;
        }

        public byte NodeID
        {
            get { return m_nodeID; }
        }

        public FunctionCode FunctionCode
        {
            get { return m_functionCode; }
        }

        /// <summary>
        /// Length of data, in bytes that was requested
        /// </summary>
        public uint RequestedLength
        {
            get { return m_requestedLength; }
        }

        /// <summary>
        /// Timestamp in milliseconds when the event occured. Valid timestamps are always greater than zero
        /// </summary>
        public ulong TimeStamp
        {
            get { return m_timeStamp; }
        }
    }
}
