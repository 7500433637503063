using System;

namespace CANOpenManager
{
    /// <summary>
    /// Event data for a node whose NMT state changed, holding both the state it reached and the
    /// state that was expected.
    /// </summary>
    public class NMTOperationStateChangedMessageEventArgs : EventArgs
    {
        private byte m_nodeID;
        private NMTNodeState m_currentNodeState;
        private NMTNodeState m_expectedState;
        private NMTNodeStateChangeReason m_changeReason;
        private ulong m_timestamp;

        /// <summary>
        /// The current and expected states are stored separately, so a handler can compare them to
        /// spot a change it did not ask for.
        /// </summary>
        internal NMTOperationStateChangedMessageEventArgs(byte nodeID, NMTNodeState nodeCurrentState, NMTNodeState expectedState,
            NMTNodeStateChangeReason reason, ulong timestamp)
        {
            m_nodeID = nodeID;
            m_currentNodeState = nodeCurrentState;
            m_expectedState = expectedState;
            m_changeReason = reason;
            m_timestamp = timestamp;
        }

        /// <summary>
        /// NMT
        /// </summary>
        public byte NodeID
        {
            get { return m_nodeID; }
        }

        /// <summary>
        /// The node's current NMT state
        /// </summary>
        public NMTNodeState CurrentState
        {
            get { return m_currentNodeState; }
        }

        /// <summary>
        /// The operation state that was expected to occur
        /// </summary>
        public NMTNodeState ExpectedState
        {
            get { return m_expectedState; }
        }

        /// <summary>
        /// The reason this state change happened
        /// </summary>
        public NMTNodeStateChangeReason ChangeReason
        {
            get { return m_changeReason; }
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
