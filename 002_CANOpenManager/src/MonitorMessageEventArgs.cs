/*
 * Carries one monitor message and its level to event handlers; the one-argument constructor chains
 * to the two-argument one with level Info, so both paths set the timestamp the same way.
 */
using System;

namespace CANOpenManager
{
    public class MonitorMessageEventArgs : EventArgs
    {
        private string m_monitorMessage;
        private MonitorMessageLevel m_level;
        private ulong m_timestamp;

        internal MonitorMessageEventArgs(string message) : this(message, MonitorMessageLevel.Info) { }
        internal MonitorMessageEventArgs(string message, MonitorMessageLevel level)
        {
            m_monitorMessage = message;
            m_level = level;
            // Stamped here at construction rather than passed in, unlike the timestamps of the
            // other event argument types.
            m_timestamp = SerializationHelper.GetTimestamp();
        }

        /// <summary>
        /// The monitor message
        /// </summary>
        public string Message
        {
            get { return m_monitorMessage; }
        }

        public MonitorMessageLevel Level
        {
            get { return m_level; }
        }

        public ulong Timestamp
        {
            get { return m_timestamp; }
        }
    }
}
