/*
 * Plays the NMT slave side for this node: it answers node guarding requests, sends heartbeats once
 * or periodically from the shared high-resolution timer, and reports NMT commands addressed to it
 * or broadcast. Heartbeats and guard replies both carry NodeState, which callers set. Incoming
 * commands are only reported through MessageReceived and do not change NodeState, so a handler
 * must update it.
 */
namespace CANOpenManager.Components {
    using System;
    using CommonToolLibrary.HighResolutionTimer;

    public sealed class NMTSlave: CANConnection {
        /// <summary>
        /// Process-wide timer whose entries are keyed by m_uniqueTimerToken; the token carries a
        /// fresh GUID, so instances never share an entry.
        /// </summary>
        private HighResolutionTimer m_timer = HighResolutionTimer.Instance;
        private String m_uniqueTimerToken = String.Format("NMTSlave-{0}", Guid.NewGuid());
        /// <summary>
        /// Tracks whether this instance has a timer entry, so that one is never added twice.
        /// </summary>
        private Boolean m_periodicHeartbeatEnabled;
        /// <summary>
        /// Either 0 or 0x80, and OR-ed into bit 7 of each guard reply.
        /// </summary>
        private Byte m_toggle;

        public event EventHandler<NMTLocalStateChangeMessageEventArgs> MessageReceived;

        public NMTSlave() : base() {
        }

        protected override void Dispose(Boolean disposing) {
            // Stops the heartbeat timer before the base class is disposed.
            this.CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        protected override CANComponentPriority Priority {
            get { return CANComponentPriority.NMT_ErrorControl; }
        }

        public NMTNodeState NodeState {
            get { return this.InternalNodeState; }
            set { this.InternalNodeState = value; }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options) {
            return base.CanHardwareConnect(options);
        }

        public override CANOpenStatus CanHardwareDisconnect() {
            this.PeriodicHeartbeatMessages(false, 0);
            this.InternalNodeState = NMTNodeState.Undefined;
            return base.CanHardwareDisconnect();
        }

        public CANOpenStatus SendInstanceHeartbeatMessage() {
            // Sends one frame on COB-ID 0x700 plus NmtID, holding the state byte.
            return this.Write(0x700 + this.ConnectionOptions.NmtID, new Byte[] { (Byte)this.InternalNodeState }, 0x1, CANMessageType.Standard);
        }

        /// <summary>
        /// Enabling while already running returns CANOPEN_INTERNAL_STATE_ERROR and keeps the old
        /// interval, so changing the interval means disabling first. Disabling always calls Stop
        /// and ignores interval.
        /// </summary>
        public CANOpenStatus PeriodicHeartbeatMessages(Boolean enabled, UInt32 interval) {
            if(enabled == true) {
                if(m_periodicHeartbeatEnabled == false) {
                    m_timer.Add(m_uniqueTimerToken, interval, default(TimingPolicy), this, SendPeriodicHeartbeatMessage);
                    this.m_periodicHeartbeatEnabled = true;
                    return CANOpenStatus.CANOPEN_OK;
                } else {
                    return CANOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
                }
            } else {
                m_timer.Stop(m_uniqueTimerToken);
                this.m_periodicHeartbeatEnabled = false;
                return CANOpenStatus.CANOPEN_OK;
            }
        }

        /// <summary>
        /// Called from high-resolution timer thread, must be light weight
        /// </summary>
        /// <param name="sender">HighResolutionTimer</param>
        /// <param name="e">Event args</param>
        private void SendPeriodicHeartbeatMessage(Object sender, TickEventArgs e) {
            // Reads NodeState at each tick, so a change goes out at the next period.
            this.Write(0x700 + this.ConnectionOptions.NmtID, new Byte[] { unchecked((Byte)NodeState) }, 0x1, CANMessageType.Standard);
        }

        protected override CANOpenStatus CanFrameConsumer(Int32 id, Byte[] data, UInt32 dlc, CANMessageType flags, UInt64 timestamp) {
            // A remote frame on this node's own error control ID is a guard request.
            if(id == 0x700 + this.ConnectionOptions.NmtID && ((flags & CANMessageType.RTR) == CANMessageType.RTR)) {
                // Respond to NMT Node control message Node Guarding Packet
                Byte state = (Byte)(m_toggle | unchecked((Byte)NodeState));

                // Flips the bit for the next reply: with state byte s, the replies go s, s|0x80,
                // s, and so on.
                m_toggle ^= 0x80;

                return this.Write(0x700 + this.ConnectionOptions.NmtID, new Byte[] { state }, 0x1, CANMessageType.Standard);
            } else if(id == 0 && dlc == 0x2) {
                if(data[1] == this.ConnectionOptions.NmtID || data[1] == 0) {
                    // CiA 301: the guarding toggle bit starts again at 0 after a reset of the
                    // communication (which a node reset includes).
                    NMTCommandedState command = (NMTCommandedState)data[0];
                    if(command == NMTCommandedState.ResetCommunication || command == NMTCommandedState.Reset) {
                        m_toggle = 0;
                    }
                }

                // A command for this node is consumed after the event; commands for other nodes
                // fall through unconsumed.
                if(data[1] == this.ConnectionOptions.NmtID) {
                    this.MessageReceived?.Invoke(this, new NMTLocalStateChangeMessageEventArgs((NMTCommandedState)data[0], timestamp));
                    return CANOpenStatus.CANOPEN_OK;
                } else if(data[1] == 0) { // Broadcast Command, notify this component, but don't consume, as there may be other components that need to know about this message
                    this.MessageReceived?.Invoke(this, new NMTLocalStateChangeMessageEventArgs((NMTCommandedState)data[0], timestamp));
                    return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
                }
            }

            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }
    }
}
