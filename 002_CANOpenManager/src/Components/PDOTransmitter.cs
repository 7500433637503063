/*
 * Sends PDOs for this connection, either once on request or periodically through the
 * HighResolutionTimer instance. Each periodic task is named after its COB-ID and carries the
 * COB-ID as its tick context. On each tick, SendPeriodicPDOMessage splits the COB-ID back into
 * node and function code and builds the payload: from the object dictionary when mapping is not
 * static, otherwise from the stored buffer. Every send goes through InternalTransmitPdo, which
 * writes only while the node state is Undefined or Operational. A periodic task that fails with
 * any other error disables itself, and the transmitter consumes no incoming frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CommonToolLibrary.HighResolutionTimer;

namespace CANOpenManager.Components
{
    public sealed class PDOTransmitter : CANConnection
    {
        #region Events

        public event EventHandler<PDOPeriodicSendEventArgs> PeriodicPDOGenerationExecuting;
        #endregion

        #region Fields

        /// <summary>
        /// Tasks on this timer are addressed by name. m_periodicPDONames records the names this
        /// instance adds so that disconnect can stop them.
        /// </summary>
        private HighResolutionTimer m_timer = HighResolutionTimer.Instance;
        private HashSet<string> m_periodicPDONames = new HashSet<string>();
        /// <summary>
        /// Payload per COB-ID, used for sends only when the mapping method is Static. An entry
        /// exists while a task is enabled or after SetPeriodicPDOMessages stores one.
        /// </summary>
        private ConcurrentDictionary<int, byte[]> m_periodicPDOMapping = new ConcurrentDictionary<int, byte[]>();

        #endregion

        #region Constructors

        public PDOTransmitter()
        {
            // nothing
        }

        #endregion

        #region Overrides

        protected override void Dispose(bool disposing)
        {
            // Stops the periodic tasks before the base tears down the connection.
            this.CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        protected override CANComponentPriority Priority
        {
            get
            {
                return CANComponentPriority.None;
            }
        }

        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options)
        {
            return base.CanHardwareConnect(options);
        }
        
        public override CANOpenStatus CanHardwareDisconnect()
        {
            // Remove all guarded messages
            foreach (string periodicTask in m_periodicPDONames)
            {
                // Stops each periodic task this instance enabled.
                m_timer.Stop(periodicTask);
            }
            m_periodicPDOMapping.Clear();

            return base.CanHardwareDisconnect();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Adjust a periodic PDO message to be send
        /// </summary>
        /// <param name="code">Function Code to be sent. See specification for valid range</param>
        /// <param name="interval">Timer duration desired in milliseconds</param>
        /// <param name="enable">Flag to enable or disable task</param>
        public bool ModifyPeriodicMessage(FunctionCode code, uint interval, bool enable)
        {
            return this.ModifyPeriodicMessage(this.ConnectionOptions.PdoID, code, interval, enable);
        }

        /// <summary>
        /// Adjust/Add a periodic PDO message to be send
        /// </summary>
        /// <param name="nodeID">Node ID to send periodic message to</param>
        /// <param name="code">Function Code to be sent. See specification for valid range</param>
        /// <param name="interval">Timer duration desired in milliseconds</param>
        /// <param name="enable">Flag to enable or disable task</param>
        public bool ModifyPeriodicMessage(byte nodeID, FunctionCode code, uint interval, bool enable)
        {
            // Sanity the input
            if (nodeID > 127)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO node ID ({0:X2}) falls outside of expected range.", nodeID), MonitorMessageLevel.Warning);
                return false;
            }
            // Rx and Tx PDOs are valid here
            if (code < FunctionCode.PDO1_Tx || code >= FunctionCode.SDO_Tx)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO function code ({0}) falls outside of expected range.", code), MonitorMessageLevel.Warning);
                return false;
            }

            byte[] pdoBuffer = new byte[8];

            // The COB-ID is the function code plus the node ID. Code 0x200 with node 0x10 gives
            // 0x210 and the task name PeriodicPDO-528, since the ID is formatted in decimal.
            int cobID = (short)code + nodeID;
            string periodicTaskName = string.Format("PeriodicPDO-{0}", cobID);

            if (enable)
            {
                m_periodicPDONames.Add(periodicTaskName);
                // Enabling keeps a payload set earlier through SetPeriodicPDOMessages; without
                // one, the periodic payload is 8 zero bytes.
                m_periodicPDOMapping.TryAdd(cobID, pdoBuffer);

                // cobID becomes the tick context that SendPeriodicPDOMessage decodes back into
                // node ID and function code.
                return m_timer.Add(periodicTaskName, interval, TimingPolicy.LossLess, cobID, (sender, e) =>
                {
                    this.SendPeriodicPDOMessage(sender, e);
                });
            }
            else
            {
                // Disabling drops both the name and the stored payload. A later enable starts from
                // eight zero bytes unless SetPeriodicPDOMessages is called again.
                m_periodicPDONames.Remove(periodicTaskName);
                m_periodicPDOMapping.TryRemove(cobID, out pdoBuffer);

                return m_timer.Stop(periodicTaskName);
            }
        }

        #endregion

        #region CANFrameConsumer

        /// <summary>
        /// Always declines incoming frames.
        /// </summary>
        protected override CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp)
        {
            // Nobody can talk to the PDO transmitter
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }

        #endregion

        #region Transmit PDO

        public CANOpenStatus TransmitPdo(FunctionCode code, byte[] data)
        {
            return this.TransmitPdo(this.ConnectionOptions.PdoID, code, data);
        }

        public CANOpenStatus TransmitPdo(byte nodeID, FunctionCode code, byte[] data)
        {
            // Sanity the input
            if (nodeID > 127)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO node ID ({0:X2}) falls outside of expected range.", nodeID), MonitorMessageLevel.Warning);
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            // Rx and Tx PDOs are valid here
            if (code < FunctionCode.PDO1_Tx || code >= FunctionCode.SDO_Tx)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO function code ({0}) falls outside of expected range.", code), MonitorMessageLevel.Warning);
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            // One to eight bytes are accepted; a null array throws on the Length check.
            if (data.Length > 8 || data.Length == 0)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO data length ({0}) falls outside of expected range.", data.Length), MonitorMessageLevel.Warning);
                return CANOpenStatus.CANOPEN_ARG_ERROR;
            }

            // A send blocked by node state comes back as CANOPEN_MSG_NOT_PROCESSED and is logged
            // here as a failure, unlike on the periodic path.
            CANOpenStatus status = this.InternalTransmitPdo((int)code + nodeID, data);
            if (status != CANOpenStatus.CANOPEN_OK)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Transmit PDO (Node:({0}), Code:({1})) failed to send due to error: ({2}).", nodeID, code, status), MonitorMessageLevel.Warning);
            }

            return status;
        }

        public bool SetPeriodicPDOMessages(FunctionCode code, byte[] data)
        {
            return this.SetPeriodicPDOMessages(this.ConnectionOptions.PdoID, code, data);
        }

        public bool SetPeriodicPDOMessages(byte nodeID, FunctionCode code, byte[] data)
        {
            // Sanity
            if (nodeID > 127)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO node ID ({0:X4}) falls outside of expected range.", nodeID), MonitorMessageLevel.Warning);
                return false;
            }

            // Function code cannot be outside the range of RxPDO and TxSDO
            // This allow user to use custom CAN-IDs inbetween if desired
            if (code < FunctionCode.PDO1_Tx || code >= FunctionCode.SDO_Tx)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO function code ({0:X4}) falls outside of expected range.", (uint)code), MonitorMessageLevel.Warning);
                return false;
            }

            // Unlike TransmitPdo, an empty array is accepted here; with static mapping it is then
            // sent with length zero.
            if(data == null)
            {
                CANStateRelay.Instance.AddMessage(this, "Provided PDO data must not be null.", MonitorMessageLevel.Warning);
                return false;
            }

            // Valid data
            if (data.Length > 8)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Provided PDO data length ({0}) falls outside of expected range.", data.Length), MonitorMessageLevel.Warning);
                return false;
            }
            // The caller's array is stored without copying, so later edits to it change what the
            // periodic task sends. It may be set before the task is enabled, and enabling keeps
            // it, because the key is the same COB-ID.
            m_periodicPDOMapping.AddOrUpdate((short)code + nodeID, data, (key, oldData) => { return data; });

            return true;
        }

        private void SendPeriodicPDOMessage(object sender, TickEventArgs e)
        {
            // The context is the COB-ID; for 0x210 the node ID is 0x10 and the function code
            // 0x200.
            int context = (int)e.Context;
            byte nodeID = (byte)(context & 0x7F);
            FunctionCode code = (FunctionCode)(context & 0x780);

            CANOpenStatus status = CANOpenStatus.CANOPEN_OK;
            byte[] payload;

            if (this.ConnectionOptions.ObjectDictionary.PDOMappingMethod != PDOMappingMethod.Static)
            {
                // The event is raised before GeneratePDO builds the payload from the object
                // dictionary.
                this.PeriodicPDOGenerationExecuting?.Invoke(this, new PDOPeriodicSendEventArgs(nodeID, code, e.Elapsed));

                this.ConnectionOptions.ObjectDictionary.GeneratePDO(code, out payload);
            }
            else
            {
                payload = m_periodicPDOMapping[context];
            }

            status = this.InternalTransmitPdo(context, payload);
            // CANOPEN_MSG_NOT_PROCESSED means the node state blocked the send, so the task keeps
            // running and tries again on the next tick. Any other error removes the task.
            if (status != CANOpenStatus.CANOPEN_OK && status != CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED)
            {
                CANStateRelay.Instance.AddMessage(this, String.Format("Periodic PDO (Node:({0}), Code:({1})) was removed from internal registry due to error: ({2}).", nodeID, code, status), MonitorMessageLevel.Warning);
                this.ModifyPeriodicMessage(nodeID, code, 0, false);
            }
        }

        private CANOpenStatus InternalTransmitPdo(int cobID, byte[] data)
        {
            // The frame length is taken from the array length.
            if (this.InternalNodeState == NMTNodeState.Undefined || this.InternalNodeState == NMTNodeState.Operational)
            {
                return this.Write(cobID, data, (uint)data.Length, CANMessageType.Standard);
            }
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }
        #endregion
    }
}
