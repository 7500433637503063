using System;

namespace CANOpenManager
{
    /// <summary>
    /// Represents all arguments sent over the OnPDOGuardingStateChanged interface
    /// </summary>
    public class PDOGuardingStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// All fields are set only in the constructor, so handlers get a read-only snapshot.
        /// </summary>
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private PDOGuardStateChangeReason m_reason;
        private ulong m_timestamp;

        /// <summary>
        /// Constructs an instance of PDOGuardingStateChangedEventArgs
        /// </summary>
        /// <param name="nodeID">Unique identifier for the targeted node</param>
        /// <param name="code">PDO function code that originated from the node</param>
        /// <param name="reason">Reason the state changed</param>
        /// <param name="timestamp">Timestamp (in milliseconds) since the CANOpenManager was constructed (greater than 0 only)</param>
        internal PDOGuardingStateChangedEventArgs(byte nodeID, FunctionCode code, PDOGuardStateChangeReason reason, ulong timestamp)
        {
            m_nodeID = nodeID;
            m_functionCode = code;
            m_reason = reason;
            m_timestamp = timestamp;
        }
        
        /// <summary>
        /// Unique identifier for the node
        /// </summary>
        public byte NodeID
        {
            get { return m_nodeID; }
        }

        /// <summary>
        /// PDO function code that originated from the node
        /// </summary>
        public FunctionCode FunctionCode
        {
            get { return m_functionCode; }
        }

        /// <summary>
        /// Reason the state changed
        /// </summary>
        public PDOGuardStateChangeReason Reason
        {
            get { return m_reason; }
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
