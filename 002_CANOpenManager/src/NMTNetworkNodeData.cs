using CommonToolLibrary;

using CANOpenManager.Components;

namespace CANOpenManager
{
    /// <summary>
    /// Per-node monitoring state for heartbeat and node guarding; every field starts at Undefined,
    /// false or zero and Reset returns it to those values.
    /// </summary>
    internal class NMTNetworkNodeData
    {
        #region Private Fields
        /// <summary>
        /// The reported state and the expected state are kept apart so that a difference between
        /// them can be detected.
        /// </summary>
        NMTNodeState m_nodeState = NMTNodeState.Undefined;
        NMTNodeState m_expectedState = NMTNodeState.Undefined;
        bool m_heartbeatMonitor = false;
        /// <summary>
        /// A zero timeout together with a zero timestamp is the reset state, meaning no heartbeat
        /// has been configured or seen.
        /// </summary>
        uint m_heartbeatTimeout = 0;
        ulong m_heartbeatTimeStamp = 0;
        bool m_heartbeatAwaitingRecovery = false;
        bool m_nodeGuarded = false;
        ulong m_nodeGuardTimeStamp = 0;
        uint m_nodeGuardCycleTime = 0;
        uint m_nodeGuardLifeTime = 0;
        /// <summary>
        /// Count of missed node guard replies; Reset sets it back to zero.
        /// </summary>
        uint m_nodeGuardMissedMessage = 0;
        bool m_initialized = false;
        #endregion

        /// <summary>
        /// Default Constructor for the Network Node Data.
        /// </summary>
        public NMTNetworkNodeData() { }

        #region Public Properties
        /// <summary>
        /// The reported node state.
        /// </summary>
        public NMTNodeState NodeState
        {
            get { return m_nodeState; }
            set { m_nodeState = value; }
        }

        /// <summary>
        /// The expected node state_
        /// </summary>
        public NMTNodeState ExpectedState
        {
            get { return m_expectedState; }
            set { m_expectedState = value; }
        }

        /// <summary>
        /// Heartbeat monitoring is on.
        /// </summary>
        public bool HeartbeatMonitor
        {
            get { return m_heartbeatMonitor; }
            set { m_heartbeatMonitor = value; }
        }

        /// <summary>
        /// The "heartbeat" timeout value calculated from the producer/consumer heartbeat OD values.
        /// </summary>
        public uint HeartbeatTimeout
        {
            get { return m_heartbeatTimeout; }
            set { m_heartbeatTimeout = value; }
        }

        /// <summary>
        /// The last time that the node announced a heartbeat.
        /// </summary>
        public ulong HeartbeatTimeStamp
        {
            get { return m_heartbeatTimeStamp; }
            set { m_heartbeatTimeStamp = value; }
        }

        /// <summary>
        /// The node has dropped (or missed) a heartbeat message.
        /// </summary>
        public bool HeartbeatAwaitingRecovery
        {
            get { return m_heartbeatAwaitingRecovery; }
            set { m_heartbeatAwaitingRecovery = value; }
        }

        /// <summary>
        /// Node Guarding is on.
        /// </summary>
        public bool NodeGuarded
        {
            get { return m_nodeGuarded; }
            set { m_nodeGuarded = value; }
        }

        /// <summary>
        /// The last time that the node responded with a node guard message.
        /// </summary>
        public ulong NodeGuardTimeStamp
        {
            get { return m_nodeGuardTimeStamp; }
            set { m_nodeGuardTimeStamp = value; }
        }

        /// <summary>
        /// The node guard cycle time.
        /// </summary>
        public uint NodeGuardCycleTime
        {
            get { return m_nodeGuardCycleTime; }
            set { m_nodeGuardCycleTime = value; }
        }

        /// <summary>
        /// The node guard "life" time - how long the manager will wait for node response "after" a node guard.
        /// </summary>
        public uint NodeGuardLifeTime
        {
            get { return m_nodeGuardLifeTime; }
            set { m_nodeGuardLifeTime = value; }
        }

        /// <summary>
        /// The number of node guard messages missed by the node guarding.
        /// </summary>
        public uint NodeGuardMissedMessage
        {
            get { return m_nodeGuardMissedMessage; }
            set { m_nodeGuardMissedMessage = value; }
        }

        /// <summary>
        /// The node has been initialized and monitoring can be enabled.
        /// </summary>
        public bool Initialized
        {
            get { return m_initialized; }
            set { m_initialized = value; }
        }
        #endregion

        /// <summary>
        /// Reset the data for a fresh start.
        /// </summary>
        public void Reset()
        {
            // Every field is restored to its initializer value, so a reset node looks the same as
            // a newly built one; a field added later must also be reset here.
            m_nodeState = NMTNodeState.Undefined;
            m_expectedState = NMTNodeState.Undefined;
            m_heartbeatMonitor = false;
            m_heartbeatTimeout = 0;
            m_heartbeatTimeStamp = 0;
            m_heartbeatAwaitingRecovery = false;
            m_nodeGuarded = false;
            m_nodeGuardTimeStamp = 0;
            m_nodeGuardCycleTime = 0;
            m_nodeGuardLifeTime = 0;
            m_nodeGuardMissedMessage = 0;
            m_initialized = false;
        }
    }
}
