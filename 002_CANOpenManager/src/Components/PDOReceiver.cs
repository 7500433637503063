/*
 * Watches incoming CAN frames for PDOs addressed to the configured PDO node and turns them into
 * events, optionally guarding each PDO with a timeout. CanFrameConsumer filters frames by COB-ID,
 * raises MessageReceived or RTRReceived, passes dynamic mappings to the object dictionary and
 * restarts the guard timer for that COB-ID. AddGuarding starts a System.Threading.Timer per
 * COB-ID. If no frame resets it within its period, CheckHeartbeatEvent marks the entry inactive,
 * stops the timer and reports a timeout. The next frame reports recovery and restarts the timer.
 * The receive path and the timer threads share the guards through a concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace CANOpenManager.Components
{
    public sealed class PDOReceiver : CANConnection
    {
        #region Events

        public event EventHandler<PDOMessageEventArgs> MessageReceived;
        public event EventHandler<PDOGuardingStateChangedEventArgs> MonitoredPDOStateChanged;
        public event EventHandler<PDORTRRequestedEventArgs> RTRReceived;

        #endregion

        #region Fields

        /// <summary>
        /// Guard entries are keyed by COB-ID, that is PdoID plus function code. For PdoID 5 and
        /// code 0x180 the key is 0x185.
        /// </summary>
        private ConcurrentDictionary<int, PDOTimeoutNodeData> m_pdoTimeoutGuarding = new ConcurrentDictionary<int, PDOTimeoutNodeData>();

        /// <summary>
        /// Set only while CheckHeartbeatEvent raises its event on the timer thread. A
        /// RemoveGuarding call made from that handler therefore does not wait for the callback it
        /// is running inside, which could never finish first.
        /// </summary>
        [ThreadStatic]
        private static bool t_inTimerCallback;

        #endregion

        #region Constructors

        public PDOReceiver()
        {
            // nothing
        }

        #endregion

        #region Overrides

        protected override void Dispose(bool disposing)
        {
            // Stops and removes the guard timers before the base tears down the connection.
            this.CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        protected override CANComponentPriority Priority
        {
            get
            {
                return CANComponentPriority.PDO;
            }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options)
        {
            return base.CanHardwareConnect(options);
        }
        
        public override CANOpenStatus CanHardwareDisconnect()
        {
            // Remove all guarded messages
            foreach(int key in m_pdoTimeoutGuarding.Keys)
            {
                // Masking the key with 0x780 recovers the function code, e.g. 0x185 & 0x780 =
                // 0x180, and RemoveGuarding rebuilds the key from PdoID. Removing entries inside
                // the loop works because ConcurrentDictionary.Keys returns a snapshot.
                this.RemoveGuarding((FunctionCode)(key & 0x780));
            }

            return base.CanHardwareDisconnect();
        }

        #endregion

        #region Helpers

        public bool AddGuarding(FunctionCode functionCode, uint timeoutLength /* in milliseconds */)
        {
            // Only function codes from PDO1_Tx up to, but not including, SDO_Tx are accepted;
            // RemoveGuarding applies the same range.
            if (functionCode < FunctionCode.PDO1_Tx || functionCode >= FunctionCode.SDO_Tx)
            {
                return false;
            }

            // Sanity check
            if (timeoutLength <= 0)
            {
                // timeoutLength is unsigned, so only zero is rejected.
                return false;
            }

            // Send periodic heartbeat as long as not complete
            Timer timerObject = new Timer(this.CheckHeartbeatEvent, this.ConnectionOptions.PdoID + (int)functionCode, timeoutLength, timeoutLength);
            // The timer above first fires after one full period and then every period, with the
            // COB-ID key as its state. The entry keeps the timer so frames can reset it and
            // RemoveGuarding can dispose it.
            PDOTimeoutNodeData guardData = new PDOTimeoutNodeData(this.ConnectionOptions.PdoID, functionCode, timeoutLength, timerObject);

            // Store event for later dealloc
            return m_pdoTimeoutGuarding.TryAdd(this.ConnectionOptions.PdoID + (int)functionCode, guardData);
        }

        public bool RemoveGuarding(FunctionCode functionCode)
        {
            if (functionCode < FunctionCode.PDO1_Tx || functionCode >= FunctionCode.SDO_Tx)
            {
                return false;
            }

            // Grab PDO
            PDOTimeoutNodeData pdoData;
            // The entry is removed before disposal, so a timer callback that still runs finds no
            // entry and raises nothing.
            bool removed = m_pdoTimeoutGuarding.TryRemove(this.ConnectionOptions.PdoID + (int)functionCode, out pdoData);

            if (removed)
            {
                // Dealloc timer object
                WaitHandle handle = new ManualResetEvent(false);
                // Outside a timer callback, waits until any callback in progress has finished
                // before returning, so no timeout event fires afterwards.
                pdoData.TimerObject.Dispose(handle);
                if (!t_inTimerCallback)
                {
                    handle.WaitOne();
                }
            }

            return removed;
        }

        private void CheckHeartbeatEvent(object stateInfo)
        {
            // Grab the data associated with this timer event
            int key = (int)stateInfo;

            //// Reset the timer for each run
            PDOTimeoutNodeData pdoData;
            if (m_pdoTimeoutGuarding.TryGetValue(key, out pdoData))
            {
                // The entry ends with its timer stopped, since Active is cleared and the timer is
                // set to Infinite. The timeout is therefore reported once, until a received frame
                // restarts the timer.
                pdoData.TimerObject.Change(pdoData.CycleTime, pdoData.CycleTime);

                //// Timeout has occurred
                pdoData.Active = false;

                pdoData.TimerObject.Change(Timeout.Infinite, Timeout.Infinite);

                PDOGuardingStateChangedEventArgs evnt = new PDOGuardingStateChangedEventArgs(pdoData.NodeID, pdoData.FunctionCode, PDOGuardStateChangeReason.Timeout, SerializationHelper.GetTimestamp());
                t_inTimerCallback = true;
                try
                {
                    this.MonitoredPDOStateChanged?.Invoke(this, evnt);
                }
                finally
                {
                    t_inTimerCallback = false;
                }
            }
        }

        #endregion

        #region Base Class


        /// <summary>
        /// Only frames with IDs strictly above PDO1_Tx and below SDO_Tx whose low 7 bits equal
        /// PdoID are handled; for id 0x285 the node is 5 and the function code 0x280. Anything
        /// else, including flags other than Standard and RTR, returns CANOPEN_MSG_NOT_PROCESSED.
        /// </summary>
        protected override CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp)
        {
            // Sanity check
            if (id > (int)FunctionCode.PDO1_Tx && id < (int)FunctionCode.SDO_Tx)
            {
                byte nodeId = (byte)(id & 0x7F);

                if (nodeId == this.ConnectionOptions.PdoID)
                {
                    FunctionCode functionCode = (FunctionCode)(id & 0x780);

                    switch (flags)
                    {
                        case CANMessageType.Standard:
                        {
                            //// Service heartbeat
                            if (m_pdoTimeoutGuarding.Count > 0 && m_pdoTimeoutGuarding.ContainsKey(id))
                            {
                                // Service first receive stuff first
                                if (m_pdoTimeoutGuarding[id].FirstReceive)
                                {
                                    // FirstReceive is reported only for the first frame seen by a
                                    // guard entry. Recovered is reported for a frame that follows
                                    // a timeout.
                                    m_pdoTimeoutGuarding[id].FirstReceive = false;
                                    this.MonitoredPDOStateChanged?.Invoke(this, new PDOGuardingStateChangedEventArgs(nodeId, functionCode, PDOGuardStateChangeReason.FirstReceive, timestamp));
                                }
                                
                                // Check for recovery
                                if (!m_pdoTimeoutGuarding[id].Active)
                                {
                                    m_pdoTimeoutGuarding[id].Active = true;
                                    this.MonitoredPDOStateChanged?.Invoke(this, new PDOGuardingStateChangedEventArgs(nodeId, functionCode, PDOGuardStateChangeReason.Recovered, timestamp));
                                }

                                // Reset timer
                                PDOTimeoutNodeData node = m_pdoTimeoutGuarding[id];
                                // Restarting with a full period on every frame is what keeps the
                                // timeout from firing while frames keep arriving.
                                node.TimerObject.Change(node.CycleTime, node.CycleTime);
                            }

                            // Record values
                            if (this.ConnectionOptions.ObjectDictionary.PDOMappingMethod != PDOMappingMethod.Static)
                            {
                                // With a non-static mapping method, the raw payload goes to the
                                // object dictionary to update the mapped values.
                                this.ConnectionOptions.ObjectDictionary.UpdateMapping(functionCode, data);
                            }

                            // Notify of the receipt of a PDO
                            if (this.MessageReceived != null)
                            {
                                // Handlers get a fresh 8-byte array holding the first dlc bytes of
                                // data followed by zeros. A dlc above 8 or above data.Length makes
                                // ConstrainedCopy throw.
                                byte[] copiedArray = new byte[8];
                                Array.ConstrainedCopy(data, 0, copiedArray, 0, (int)dlc);

                                MessageReceived(this, new PDOMessageEventArgs(nodeId, functionCode, copiedArray, timestamp));
                            }

                            return CANOpenStatus.CANOPEN_OK;
                        }
                        case CANMessageType.RTR:
                        {
                            // Notify of the receipt of a PDO
                            RTRReceived?.Invoke(this, new PDORTRRequestedEventArgs(nodeId, functionCode, dlc, timestamp));

                            return CANOpenStatus.CANOPEN_OK;
                        }
                        default:
                            break;
                    }
                }
            }

            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }

        #endregion

        #region RTR Request

        // Send out RTR frame
        public CANOpenStatus RequestPDO(byte nodeID, FunctionCode code, uint dlc)
        {
            // The RTR frame carries no data, and dlc is passed as the requested length. For code
            // 0x180 and node 3 the COB-ID is 0x183.
            return this.Write((int)code + nodeID, new byte[0] {}, dlc, CANMessageType.RTR);
        }
        #endregion
    }
}
