using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data raised when the network master commands this node into a new state.
    /// </summary>
    public class NMTLocalStateChangeMessageEventArgs : EventArgs
    {
        private NMTCommandedState m_state;
        private ulong m_timestamp;

        /// <summary>
        /// The timestamp comes from the caller; this class does not create it.
        /// </summary>
        internal NMTLocalStateChangeMessageEventArgs(NMTCommandedState state, ulong timestamp)
        {
            m_state = state;
            m_timestamp = timestamp;
        }

        /// <summary>
        /// What state the NMT host commanded us to.
        /// </summary>
        public NMTCommandedState State
        {
            get { return m_state; }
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
