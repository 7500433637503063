#region Import declarations
using System;
#endregion

namespace CANOpenManager.Components
{
    /// <summary>
    /// Component for monitoring simple CAN Frame information being relayed from CAN Hardware.
    /// </summary>
    public sealed class CANMonitor : CANConnection
    {
        #region Events
        /// <summary>
        /// Function for handling CAN frame messages passed by CAN Hardware
        /// </summary>
        public event EventHandler<RawCanMessageEventArgs> CANMessageReceived;

        /// <summary>
        /// Function for handling an internal CANOpen message.  Typically this is related to an internal error reported
        /// by CANOpen API or CAN Layer.
        /// </summary>
        public event EventHandler<MonitorMessageEventArgs> InfoMessageReceived;
        #endregion

        #region Properties
        /// <summary>
        /// Determines at which point in the method invocation list should be called
        /// </summary>
        protected override CANComponentPriority Priority { get { return CANComponentPriority.Logging; } }
        #endregion

        /// <summary>
        /// Instantiates monitor to receive all CAN Frame information and CAN Events from CAN Hardware
        /// </summary>
        public CANMonitor()
        {
            // This subscribes to the process-wide relay. It must be undone in Dispose, or the
            // singleton keeps this monitor alive.
            CANStateRelay.Instance.MessageReceived += Redirector_MessageReceived;
        }

        /// <summary>
        /// <see cref="CANConnection.Dispose(bool)"/>
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribing first means the monitor does not receive its own disconnect messages.
            // When not connected, CanHardwareDisconnect posts an error and returns
            // CANOPEN_ERROR_HW_NOT_CONNECTED, and base.Dispose then skips the disconnect.
            CANStateRelay.Instance.MessageReceived -= Redirector_MessageReceived;
            this.CanHardwareDisconnect();
            base.Dispose(disposing);
        }

        private void Redirector_MessageReceived(object sender, MonitorMessageEventArgs e)
        {
            InfoMessageReceived?.Invoke(sender, e);    
        }

        #region CAN Hardware Connection
        /// <summary>
        /// Monitor inherited function <see cref="CANConnection.CanHardwareConnect(ConnectionOptions)"/>
        /// </summary>
        /// <param name="options"><see cref="ConnectionOptions"/></param>
        /// <returns><see cref="CANOpenStatus"/></returns>
        public override CANOpenStatus CanHardwareConnect(ConnectionOptions options)
        {
            return base.CanHardwareConnect(options);
        }

        /// <summary>
        /// Monitor inherited function <see cref="CANConnection.CanHardwareDisconnect"/>.
        /// </summary>
        /// <returns><see cref="CANOpenStatus"/></returns>
        public override CANOpenStatus CanHardwareDisconnect()
        {
            return base.CanHardwareDisconnect();
        }
        #endregion

        /// <summary>
        /// Inherited message process function for handling CAN Frame messages.  This function is called and the provided
        /// data is pre-sorted into Node ID based on convention presented behind pre-defined events.  Messages are not guaranteed
        /// to be ordered sequentially when processed.
        /// </summary>
        protected override CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp)
        {
            // With no subscribers, the frame is skipped and nothing is copied.
            if (CANMessageReceived != null)
            {
                // For an 11-bit identifier, the low 7 bits are the node and bits 7 to 10 are the
                // function code. Example: 0x18A gives node 0x0A and code 0x180.
                byte nodeID = (byte)(id & 0x7F);
                FunctionCode funcCode = (FunctionCode)(id & 0x780);

                // The copy keeps subscribers away from the array shared with other handlers. dlc
                // must not exceed data.Length, or ConstrainedCopy throws.
                byte[] copyArray = new byte[dlc];
                Array.ConstrainedCopy(data, 0, copyArray, 0, (int)dlc);

                CANMessageReceived(this, new RawCanMessageEventArgs(nodeID, funcCode, copyArray, flags, timestamp));
            }

            // This always reports not processed. The dispatcher ignores handler return values.
            return CANOpenStatus.CANOPEN_MSG_NOT_PROCESSED;
        }

        #region IO

        /// <summary>
        /// CANMonitor base inherited wrapper for <see cref="CANConnection.Write(int, byte[], uint, CANMessageType)"/><br />
        /// If data length exceeds allowed CAN Frame DLC of 8, <see cref="CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE"/>
        /// is returned.
        /// </summary>
        /// <param name="id">CAN Frame ID</param>
        /// <param name="data">CAN Frame Data</param>
        /// <param name="flags"><see cref="CANMessageType"/></param>
        /// <returns><see cref="CANOpenStatus"/> representing status of call.</returns>
        public CANOpenStatus CanWrite(int id, byte[] data, CANMessageType flags)
        {
            // data must not be null. The DLC is taken from the length, so 0 to 8 bytes are
            // accepted.
            if(data.Length > 8)
            {
                return CANOpenStatus.CANOPEN_APP_BUF_OUT_OF_RANGE;
            }

            return Write(id, data, (uint)data.Length, flags);
        }
        #endregion
    }
}
