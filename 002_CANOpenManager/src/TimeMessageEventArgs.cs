using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data for a time message; TimeOfDay is the decoded time and Timestamp is the local time
    /// it was received.
    /// </summary>
    public class TimeMessageEventArgs : EventArgs
    {
        private DateTime m_timeOfDay;
        private ulong m_timestamp;

        /// <summary>
        /// Timestamp is local milliseconds and is unrelated to the time of day carried in the
        /// message.
        /// </summary>
        internal TimeMessageEventArgs(DateTime timeOfDay, ulong timestamp)
        {
            m_timeOfDay = timeOfDay;
            m_timestamp = timestamp;
        }

        /// <summary>
        /// The time of day retrieved from the message
        /// </summary>
        public DateTime TimeOfDay
        {
            get { return m_timeOfDay; }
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
