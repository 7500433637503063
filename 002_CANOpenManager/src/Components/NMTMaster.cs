/*
 * Acts as the network management master: it sends NMT commands, records the last reported state of
 * each node from error control frames, and supervises chosen nodes by heartbeat timeout or node
 * guarding. m_nodeList holds one entry per node ID, and m_watchedNodeList points to the same
 * entries for the supervised nodes. Updates made by CanFrameConsumer are therefore seen by the
 * background status thread, and the other way round. The status thread polls about once per
 * millisecond, sends guard requests and raises Timeout events; the other StateReceived events come
 * from CanFrameConsumer. Supervision must be started after CanHardwareConnect, because connecting
 * clears it.
 */
namespace CANOpenManager.Components {
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public sealed class NMTMaster: CANConnection {
        /// <summary>
        /// Runs CheckNodeStatus from construction until Dispose, even while disconnected.
        /// </summary>
        private Thread m_statusThread;
        /// <summary>
        /// Set by Dispose to end the status loop.
        /// </summary>
        private ManualResetEvent m_exitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Paces the status loop; Dispose sets it so that a sleeping loop wakes at once.
        /// </summary>
        private ManualResetEvent m_waitHandle = new ManualResetEvent(false);
        /// <summary>
        /// Holds 128 entries indexed by node ID. Incoming IDs are masked to 7 bits, so any frame
        /// maps into range, and entry 0 is never supervised because the public methods reject node
        /// 0.
        /// </summary>
        private volatile NMTNetworkNodeData[] m_nodeList = new NMTNetworkNodeData[128];
        /// <summary>
        /// Holds only the entries the status thread scans; a node stays here while heartbeat
        /// monitoring or guarding is on for it.
        /// </summary>
        private ConcurrentDictionary<byte, NMTNetworkNodeData> m_watchedNodeList = new ConcurrentDictionary<byte, NMTNetworkNodeData>();
        /// <summary>
        /// NMT command frame buffer: byte 0 is the command, byte 1 the target node, or 0 for all
        /// nodes.
        /// </summary>
        private Byte[] m_data = new Byte[8];
        // The guard request has its own buffer: it is sent from the status thread while
        // SetNodeState may be filling m_data on the caller's thread.
        private readonly Byte[] m_guardRequest = new Byte[8];

        public event System.EventHandler<NMTOperationStateChangedMessageEventArgs> StateReceived;

        /// <summary>
        /// Every entry is created up front so the lookups below never meet null. The status thread
        /// starts right away but has nothing to scan until a supervision method adds a node.
        /// </summary>
        public NMTMaster() {
            for(Int32 I = 0; I < this.m_nodeList.Length; I++) {
                this.m_nodeList[I] = new NMTNetworkNodeData();
            }

            this.m_statusThread = new Thread(CheckNodeStatus);
            this.m_statusThread.Name = "CAN NMT Master Thread";
            this.m_statusThread.Priority = ThreadPriority.Normal;
            this.m_statusThread.IsBackground = true;
            this.m_statusThread.Start();
        }

        /// <summary>
        /// Setting both events makes the loop exit on its next check, and Join waits for it to
        /// finish before the events it uses are disposed.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            // A second Dispose finds the thread already ended and the events closed.
            if(this.m_statusThread != null) {
                this.m_exitEvent.Set();
                this.m_waitHandle.Set();

                this.m_statusThread.Join();

                this.m_statusThread = null;
                this.m_waitHandle.Dispose();
                this.m_exitEvent.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.NMT_Service; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            // Connecting discards all recorded states and supervision settings, so guarding and
            // heartbeat monitoring must be started again afterwards.
            for(Int32 I = 0; I < this.m_nodeList.Length; I++) {
                this.m_nodeList[I].Reset();
            }

            this.m_watchedNodeList.Clear();

            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            // Marks this master's own NMT state as unknown while it is off the bus.
            this.InternalNodeState = NMTNodeState.Undefined;
            return base.CanHardwareDisconnect();
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            // Takes non-remote frames with COB-IDs 0x700 to 0x7FF, i.e. heartbeats and guard
            // replies; remote frames on these IDs are guard requests, not answers.
            if(((id & 0x700) == 0x700) && ((flags & CANMessageType.RTR) != CANMessageType.RTR)) {
                // E.g. COB-ID 0x705 gives node 5.
                Byte nodeId = (Byte)(id & 0x7F);
                // Masking drops bit 7, the guarding toggle bit, so a guard reply of 0x85 is read
                // as state 0x05.
                Byte nodeState = (Byte)(data[0] & 0x7F);

                switch((NMTNodeState)nodeState) {
                case NMTNodeState.BootUp:
                case NMTNodeState.Stopped:
                case NMTNodeState.Operational:
                case NMTNodeState.PreOperational:
                    // A known state refreshes the heartbeat time stamp and clears the missed guard
                    // count. A guard reply thus also satisfies heartbeat monitoring, and a
                    // heartbeat also satisfies guarding.
                    this.m_nodeList[nodeId].NodeState = (NMTNodeState)nodeState;
                    this.m_nodeList[nodeId].HeartbeatTimeStamp = SerializationHelper.GetTimestamp();
                    this.m_nodeList[nodeId].NodeGuardMissedMessage = 0;
                    break;

                default:
                    // An unknown state leaves the time stamp alone, so the heartbeat timeout keeps
                    // running.
                    this.m_nodeList[nodeId].NodeState = NMTNodeState.Undefined;
                    break;
                }

                // The state events below are raised only for heartbeat-monitored nodes; nodes that
                // are only guarded just get their entry updated here.
                if(this.m_nodeList[nodeId].HeartbeatMonitor == true) {
                    if((NMTNodeState)nodeState == NMTNodeState.BootUp) {
                        // A boot-up message starts the node anew, so its next heartbeat reports
                        // its initialization state.
                        this.m_nodeList[nodeId].Initialized = false;
                    } else if(this.m_nodeList[nodeId].Initialized == false) { // Initialize
                        this.m_nodeList[nodeId].Initialized = true;
                        // A timeout seen before this first heartbeat is answered by this report,
                        // not by a later TimeoutRecovery.
                        this.m_nodeList[nodeId].HeartbeatAwaitingRecovery = false;

                        CANStateRelay.Instance.AddMessage(this, String.Format("Node {0:X2} sent initialization state of ({1}).", nodeId, this.m_nodeList[nodeId].NodeState));

                        // Reports the first non-boot-up state seen while Initialized is false,
                        // e.g. after a boot-up, without comparing it with ExpectedState.
                        StateReceived?.Invoke(this, new NMTOperationStateChangedMessageEventArgs(nodeId, this.m_nodeList[nodeId].NodeState, this.m_nodeList[nodeId].ExpectedState, NMTNodeStateChangeReason.Initialization, timestamp));
                    } else if(this.m_nodeList[nodeId].HeartbeatAwaitingRecovery) {
                        this.m_nodeList[nodeId].HeartbeatAwaitingRecovery = false;

                        CANStateRelay.Instance.AddMessage(this, String.Format("Node {0:X2} has recovered from timeout state with new state of ({1}).", nodeId, this.m_nodeList[nodeId].NodeState));

                        // Reports the first heartbeat after the status thread has flagged a
                        // timeout.
                        StateReceived?.Invoke(this, new NMTOperationStateChangedMessageEventArgs(nodeId, this.m_nodeList[nodeId].NodeState, this.m_nodeList[nodeId].ExpectedState, NMTNodeStateChangeReason.TimeoutRecovery, timestamp));
                    } else {
                        // Check expected state
                        if(this.m_nodeList[nodeId].ExpectedState != this.m_nodeList[nodeId].NodeState) {
                            // Fires on every heartbeat while the states differ, not just on the
                            // first mismatch. For example, a node left in Stopped after
                            // Operational was commanded raises this at each heartbeat.
                            CANStateRelay.Instance.AddMessage(this, String.Format("Node {0:X2} current state ({1}), expected ({2}).", nodeId, this.m_nodeList[nodeId].NodeState, this.m_nodeList[nodeId].ExpectedState));

                            StateReceived?.Invoke(this, new NMTOperationStateChangedMessageEventArgs(nodeId, this.m_nodeList[nodeId].NodeState, this.m_nodeList[nodeId].ExpectedState, NMTNodeStateChangeReason.StateChange, timestamp));
                        }
                    }
                }

                // Every error control answer is consumed here, whether or not the node is
                // supervised.
                return CANOpenStatus.CANOPEN_OK;
            } else {
                return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
            }
        }

        /// <summary>
        /// Broadcasts a command to all nodes and sets every entry's ExpectedState, and this
        /// master's own state, to the state the command should lead to. The pre-operational command
        /// and both reset commands all expect PreOperational.
        /// </summary>
        public CANOpenStatus SetNodeState(NMTCommandedState commandedState) {
            // A command outside the cases below leaves ExpectedState as Undefined for all nodes
            // and the master's own state unchanged, but the command is still sent.
            NMTNodeState expectedState = NMTNodeState.Undefined;

            switch(commandedState) {
            case NMTCommandedState.Stopped:
                expectedState = NMTNodeState.Stopped;
                this.InternalNodeState = NMTNodeState.Stopped;
                break;

            case NMTCommandedState.Operational:
                expectedState = NMTNodeState.Operational;
                this.InternalNodeState = NMTNodeState.Operational;
                break;

            case NMTCommandedState.PreOperational:
            case NMTCommandedState.ResetCommunication:
            case NMTCommandedState.Reset:
                expectedState = NMTNodeState.PreOperational;
                this.InternalNodeState = NMTNodeState.PreOperational;
                break;
            }

            for(Int32 I = 0; I < m_nodeList.Length; I++) {
                m_nodeList[I].ExpectedState = expectedState;
            }

            // COB-ID 0 with 2 bytes: the command, then node 0, which addresses all nodes.
            m_data[0] = (Byte)commandedState;
            m_data[1] = 0;
            return this.Write(0, m_data, 0x2, CANMessageType.Standard);
        }

        /// <summary>
        /// Node 0 is routed to the broadcast overload. For a single node only that entry's
        /// ExpectedState changes, and the master's own state is left as is.
        /// </summary>
        public CANOpenStatus SetNodeState(NMTCommandedState commandedState, Byte remoteNodeID) {
            if(remoteNodeID == 0) {
                return SetNodeState(commandedState);
            } else if(remoteNodeID > 0x7F) {
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            // An unlisted command leaves the node's ExpectedState unchanged.
            switch(commandedState) {
            case NMTCommandedState.Stopped:
                m_nodeList[remoteNodeID].ExpectedState = NMTNodeState.Stopped;
                break;

            case NMTCommandedState.Operational:
                m_nodeList[remoteNodeID].ExpectedState = NMTNodeState.Operational;
                break;

            case NMTCommandedState.PreOperational:
            case NMTCommandedState.ResetCommunication:
            case NMTCommandedState.Reset:
                m_nodeList[remoteNodeID].ExpectedState = NMTNodeState.PreOperational;
                break;
            }

            m_data[0] = (Byte)commandedState;
            m_data[1] = remoteNodeID;
            return this.Write(0, m_data, 0x2, CANMessageType.Standard);
        }

        /// <summary>
        /// Returns the state cached from the last error control frame or timeout; no frame is sent.
        /// </summary>
        public CANOpenStatus ReadNodeOperationalState(Byte nodeID, out NMTNodeState state) {
            if(nodeID == 0 || nodeID > 0x7F) {
                state = NMTNodeState.Undefined;
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            state = this.m_nodeList[nodeID].NodeState;
            return CANOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// A time stamp of 0 makes the first cycle count as expired, so the status thread sends the
        /// first guard request on its next pass. The cycle time is in GetTimestamp units, and the
        /// lifetime is a count of missed cycles.
        /// </summary>
        public CANOpenStatus NodeGuardingStart(Byte nodeID, UInt32 guardCycleTime, UInt32 nodeGuardLifetime) {
            if(nodeID == 0 || nodeID > 0x7F) {
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            m_nodeList[nodeID].NodeGuarded = true;
            m_nodeList[nodeID].NodeGuardCycleTime = guardCycleTime;
            m_nodeList[nodeID].NodeGuardLifeTime = nodeGuardLifetime;
            m_nodeList[nodeID].NodeGuardTimeStamp = 0;

            // Either branch stores the node's own entry, the same object that m_nodeList holds.
            this.m_watchedNodeList.AddOrUpdate(nodeID, this.m_nodeList[nodeID], (key, oldValue) => this.m_nodeList[nodeID]);
            return CANOpenStatus.CANOPEN_OK;
        }

        public CANOpenStatus NodeGuardingStop(Byte nodeID) {
            if(nodeID == 0 || nodeID > 0x7F) {
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            m_nodeList[nodeID].NodeGuarded = false;

            this.m_watchedNodeList.AddOrUpdate(nodeID, this.m_nodeList[nodeID], (key, oldValue) => this.m_nodeList[nodeID]);

            // The node leaves the scan only when heartbeat monitoring is also off.
            if(m_nodeList[nodeID].HeartbeatMonitor == false) {
                NMTNetworkNodeData value;
                this.m_watchedNodeList.TryRemove(nodeID, out value);
            }

            return CANOpenStatus.CANOPEN_OK;
        }

        public CANOpenStatus HeartbeatMonitorStart(Byte nodeID, UInt32 heartbeatTimeout) {
            if(nodeID == 0 || nodeID > 0x7F) {
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            m_nodeList[nodeID].HeartbeatMonitor = true;
            m_nodeList[nodeID].HeartbeatTimeout = heartbeatTimeout;
            // The timeout is counted from now, not from the node's last heartbeat.
            m_nodeList[nodeID].HeartbeatTimeStamp = SerializationHelper.GetTimestamp();

            this.m_watchedNodeList.AddOrUpdate(nodeID, this.m_nodeList[nodeID], (key, oldValue) => this.m_nodeList[nodeID]);
            return CANOpenStatus.CANOPEN_OK;
        }

        public CANOpenStatus HeartbeatMonitorStop(Byte nodeID) {
            if(nodeID == 0 || nodeID > 0x7F) {
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            m_nodeList[nodeID].HeartbeatMonitor = false;

            this.m_watchedNodeList.AddOrUpdate(nodeID, this.m_nodeList[nodeID], (key, oldValue) => this.m_nodeList[nodeID]);

            // The node stays in the scan while guarding is still on.
            if(m_nodeList[nodeID].NodeGuarded == false) {
                NMTNetworkNodeData value;
                this.m_watchedNodeList.TryRemove(nodeID, out value);
            }

            return CANOpenStatus.CANOPEN_OK;
        }

        private void CheckNodeStatus() {
            // Polls the exit event without blocking, once per pass.
            while(!m_exitEvent.WaitOne(0, true)) {
                UInt64 timestamp = SerializationHelper.GetTimestamp();

                foreach(var pair in m_watchedNodeList) {
                    // Heartbeat timeout: with a last time stamp of 1000 and a timeout of 500, the
                    // Timeout event fires on the first pass after 1500.
                    if(pair.Value.HeartbeatMonitor && (timestamp > (pair.Value.HeartbeatTimeStamp + pair.Value.HeartbeatTimeout))) {
                        // Restarting the time stamp repeats the Timeout event once per timeout
                        // period while the node stays silent, instead of on every pass.
                        pair.Value.HeartbeatTimeStamp = SerializationHelper.GetTimestamp();
                        pair.Value.NodeState = NMTNodeState.Undefined;
                        // Makes the node's next heartbeat report TimeoutRecovery in
                        // CanFrameConsumer.
                        pair.Value.HeartbeatAwaitingRecovery = true;

                        StateReceived?.Invoke(this, new NMTOperationStateChangedMessageEventArgs(pair.Key, pair.Value.NodeState, pair.Value.ExpectedState, NMTNodeStateChangeReason.Timeout, timestamp));

                        // Re-reads the clock because the event handler may have taken time.
                        timestamp = SerializationHelper.GetTimestamp();
                    }

                    // Guarding: each expired cycle sends a request and counts a miss, and any
                    // known state received clears the count. With a lifetime of 3 and no replies,
                    // the count goes 1, 2, 3, and the fourth expired cycle raises Timeout and
                    // restarts the count at 0. A lifetime of 0 raises Timeout on every expired
                    // cycle.
                    if(pair.Value.NodeGuarded && (timestamp > (pair.Value.NodeGuardTimeStamp + pair.Value.NodeGuardCycleTime))) {
                        if(pair.Value.NodeGuardMissedMessage < pair.Value.NodeGuardLifeTime) {
                            pair.Value.NodeGuardMissedMessage++;
                            pair.Value.NodeGuardTimeStamp = SerializationHelper.GetTimestamp();
                        } else {
                            pair.Value.NodeGuardMissedMessage = 0;
                            pair.Value.NodeState = NMTNodeState.Undefined;
                            pair.Value.NodeGuardTimeStamp = SerializationHelper.GetTimestamp();

                            StateReceived?.Invoke(this, new NMTOperationStateChangedMessageEventArgs(pair.Key, pair.Value.NodeState, pair.Value.ExpectedState, NMTNodeStateChangeReason.Timeout, timestamp));

                            timestamp = SerializationHelper.GetTimestamp();
                        }

                        // Request the node's state: a remote frame on its error control COB-ID
                        // 0x700 + node (CiA 301), with the length of the one-byte answer.
                        this.Write(0x700 + pair.Key, m_guardRequest, 0x1, CANMessageType.RTR);
                    }
                }
                
                // Sleeps about 1 ms, or less if Dispose sets the handle, before the next pass.
                m_waitHandle.Reset();
                m_waitHandle.WaitOne(1, true);
            }
        }
    }
}
