/*
 * Hands a raw CAN frame's node ID, function code, payload, message-type flags and timestamp to
 * event handlers; the internal constructor sets each value once, and the properties expose them
 * through getters only.
 */
using System;

namespace CANOpenManager
{
    public class RawCanMessageEventArgs : EventArgs
    {
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private byte[] m_data;
        private CANMessageType m_flags;
        private ulong m_timestamp;

        internal RawCanMessageEventArgs(byte nodeID, FunctionCode functionCode, byte[] data, CANMessageType flags, ulong timestamp)
        {
            m_nodeID = nodeID;
            m_functionCode = functionCode;
            // Keeps the caller's array reference itself, so later writes to that buffer show
            // through Data.
            m_data = data;
            m_flags = flags;
            m_timestamp = timestamp;
        }

        public byte NodeID
        {
            get { return m_nodeID; }
        }

        public FunctionCode FunctionCode
        {
            get { return m_functionCode; }
        }

        public byte[] Data
        {
            get { return m_data; }
        }

        /// <summary>
        /// Returns the CANMessageType value exactly as the constructor received it.
        /// </summary>
        public CANMessageType Flags
        {
            get { return m_flags; }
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
