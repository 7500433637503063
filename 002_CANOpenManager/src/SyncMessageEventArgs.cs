using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data for a SYNC message, holding its optional payload bytes and message type flags.
    /// </summary>
    public class SyncMessageEventArgs : EventArgs
    {
        private byte[] m_data;
        private CANMessageType m_flags;
        private ulong m_timestamp;

        /// <summary>
        /// Timestamp and data are stored as passed in, with no checks.
        /// </summary>
        internal SyncMessageEventArgs(byte[] data, CANMessageType flags, ulong timestamp)
        {
            m_data = data;
            m_flags = flags;
            m_timestamp = timestamp;
        }

        /// <summary>
        /// The sequencing command data
        /// </summary>
        public byte[] Data
        {
            get { return m_data; }
        }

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
