/*
 * Hands a received PDO's node ID, function code, payload and timestamp to event handlers as
 * read-only properties fixed by the internal constructor, so only code in this assembly can create
 * one.
 */
using System;

namespace CANOpenManager
{
    public class PDOMessageEventArgs : EventArgs
    {
        private byte m_nodeID;
        private FunctionCode m_functionCode;
        private byte[] m_data;
        private ulong m_timestamp;

        internal PDOMessageEventArgs(byte nodeID, FunctionCode functionCode, byte[] data, ulong timestamp)
        {
            m_nodeID = nodeID;
            m_functionCode = functionCode;
            // The array reference is stored as given, so a handler that changes Data also changes
            // the caller's buffer.
            m_data = data;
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
        /// Timestamp in milliseconds when the event occured. Valid timestamps are always greater than zero
        /// </summary>
        public ulong Timestamp
        {
            get { return m_timestamp; }
        }
    }
}
