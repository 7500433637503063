#region Import declarations
using System;
#endregion

namespace CANOpenManager.Components
{
    /// <summary>
    /// Base for components that share one CANInterface per channel. Each connected instance counts
    /// as one port user on its channel and has its CanFrameConsumer called for every received
    /// frame, in order of its Priority.
    /// </summary>
    public abstract class CANConnection : IDisposable
    {
        #region Privates
        private CANInterface                m_canInterface              = null;
        /// <summary>
        /// These placeholder options stay in place until a connect fully succeeds. They are
        /// replaced only after the port is open and on the bus, so a later disconnect always
        /// targets the channel actually joined.
        /// </summary>
        private ConnectionOptions           m_connectionOptions         = new ConnectionOptions(0, BitRate.Rate_125KB, 0, 0, 0, CANAdapter.DEFAULT, null);
        private bool                        m_canHardwareInitiated      = false;
        private bool                        m_disposedValue             = false;
        #endregion

        protected CANConnection()
        { }

        #region IDisposable Support
        /// <summary>
        /// Extended function for handling the disposal of the Connection's resoures.
        /// </summary>
        /// <param name="disposing">Is implicitly called to dispose of unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // After the first call, any further Dispose calls do nothing.
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    // Only disconnect when a connect succeeded. Otherwise CanHardwareDisconnect
                    // would post an error and return CANOPEN_ERROR_HW_NOT_CONNECTED.
                    if (m_canHardwareInitiated)
                    {
                        CanHardwareDisconnect();
                    }
                }
                m_disposedValue = true;
            }
        }

        /// <summary>
        /// Explicitly called to free component's resources.
        /// Overrides and inherits from the base object <see cref="IDisposable.Dispose"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Represents the <see cref="ConnectionOptions"/> used to establish connection with hardware imparted by <see cref="CANConnection.CanHardwareConnect(ConnectionOptions)"/>
        /// </summary>
        public ConnectionOptions ConnectionOptions { get { return m_connectionOptions; } }

        /// <summary>
        /// Gets and set node state.
        /// </summary>
        protected NMTNodeState InternalNodeState
        {
            get
            {
                // The state is stored on the shared CANInterface, so every connection on the same
                // channel sees the same value. Before a connect this returns Undefined instead of
                // throwing.
                if (m_canInterface == null) { return NMTNodeState.Undefined; }
                return this.m_canInterface.InternalNodeState;
            }
            set
            {
                // A value set before a connect is dropped.
                if(m_canInterface != null)
                {
                    m_canInterface.InternalNodeState = value;
                }
            }
        }
        #endregion

        #region Hardware Connection
        /// <summary>
        /// Initiates connection with CAN Hardware based on provided <see cref="ConnectionOptions"/>.
        /// </summary>
        /// <param name="options">Options for CAN Hardware Connection</param>
        /// <returns>CANOpen Status</returns>
        public virtual CANOpenStatus CanHardwareConnect(ConnectionOptions options)
        {
            CANOpenStatus functionResult = CANOpenStatus.CANOPEN_ERROR;

            // A second connect on the same instance is refused, so the channel's user count is
            // never raised twice for one connection.
            if (m_canHardwareInitiated)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("Error connecting {0} to CAN hardware! Hardware already connected.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_HW_CONNECTED;
            }

            // On success this raises the interface's user count. Every failure path below must
            // call RemoveCANInterface to undo it.
            m_canInterface = CANInterface.GetCANInterface(options, out string report);
            if (m_canInterface == null)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("Error connecting {0} to CAN hardware! Please check provided channel or architecture type of component.", this.GetType().Name), MonitorMessageLevel.Error);
                CANStateRelay.Instance.AddMessage(this, report, MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }

            // If another connection already opened the port, this returns OK without reconfiguring
            // it. CanGoBusOn behaves the same way.
            functionResult = m_canInterface.CanOpenPort(options);
            if (functionResult != CANOpenStatus.CANOPEN_OK)
            {
                CANInterface.RemoveCANInterface(options);
                CANStateRelay.Instance.AddMessage(this, string.Format("Error connecting {0} to CAN hardware! Unable to establish viable port. Error issued: {1}", this.GetType().Name, functionResult.ToString()), MonitorMessageLevel.Error);
                return functionResult;
            }

            functionResult = m_canInterface.CanGoBusOn();
            if (functionResult != CANOpenStatus.CANOPEN_OK)
            {
                CANInterface.RemoveCANInterface(options);
                CANStateRelay.Instance.AddMessage(this, string.Format("Error connecting {0} to CAN hardware! Unable to connect to CAN bus. Error issued: {1}", this.GetType().Name, functionResult.ToString()), MonitorMessageLevel.Error);
                return functionResult;
            }

            // The options are stored only after success. This keeps RemoveCANInterface in
            // CanHardwareDisconnect on the same channel that was counted.
            this.m_connectionOptions = options;

            m_canHardwareInitiated = true;
            // Frames can reach CanFrameConsumer on the reader thread as soon as this returns.
            m_canInterface.AddHandler(this.Priority, this.CanFrameConsumer);
            CANStateRelay.Instance.AddMessage(this, string.Format("Successfully connected {0} to CAN hardware!", this.GetType().Name));
            return CANOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Disconnects from CAN Hardware.  Prior to disconnect, <see cref="CANInterface.ClearAllHandlers"/> is implicitly called.
        /// When last CANConnection disconnects, CAN Hardware Plugins are freed from <see cref="CANInterface.MaxInterfaces"/>
        /// allocated and <see cref="CANInterface.CanClosePort"/> is called to free hardware resources.
        /// </summary>
        /// <returns></returns>
        public virtual CANOpenStatus CanHardwareDisconnect()
        {
            CANOpenStatus functionResult = CANOpenStatus.CANOPEN_ERROR;

            if (!m_canHardwareInitiated)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("Error disconnecting {0} from CAN hardware! Connected hardware not found.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
            }

            if (m_canInterface == null)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("Error disconnecting {0} from CAN hardware! Already disconnected.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }

            //Removing global event binding.
            m_canInterface.RemoveHandler(this.Priority, this.CanFrameConsumer);
            m_canHardwareInitiated = false;

            // Returns CANOPEN_ERR_DEFINED_BY_APPL while other users remain and the port stays
            // open. Returns CANOPEN_OK when this was the last user and the port was closed.
            functionResult = CANInterface.RemoveCANInterface(m_connectionOptions);

            // Other connections still use the channel. The shared interface stays alive and
            // m_canInterface keeps its reference.
            if (functionResult == CANOpenStatus.CANOPEN_ERR_DEFINED_BY_APPL)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("Successfully disconnected {0} from CAN hardware!", this.GetType().Name));
                return CANOpenStatus.CANOPEN_OK;
            }
            if (functionResult == CANOpenStatus.CANOPEN_OK)
            {
                // Only the last user drops its reference, because only then was the channel slot
                // cleared.
                m_canInterface = null;
                CANStateRelay.Instance.AddMessage(this, string.Format("Successfully disconnected {0} from CAN hardware!", this.GetType().Name));
                CANStateRelay.Instance.AddMessage(null, "All attached components have been disconnected from device interface. Releasing device.");
                return CANOpenStatus.CANOPEN_OK;
            }

            CANStateRelay.Instance.AddMessage(this, string.Format("Error disconnecting {0} from CAN hardware! Error issued: {1}", this.GetType().Name, functionResult.ToString()), MonitorMessageLevel.Error);
            return functionResult;
        }
        #endregion

        #region IO
        /// <summary>
        /// Wraps calling <see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/>
        /// </summary>
        /// <param name="id"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="msg"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="dlc"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="flags"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <returns><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></returns>
        protected CANOpenStatus Read(out int id, out byte[] msg, out uint dlc, out uint flags)
        {
            // Out parameters must be assigned on every path. Zero values and a null msg mean no
            // frame was read.
            if(m_canInterface == null)
            {
                id      = 0;
                msg     = null;
                dlc     = 0;
                flags   = 0;
                CANStateRelay.Instance.AddMessage(this, string.Format("{0}'s read failed due to not being connected to interface.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            if (!m_canHardwareInitiated)
            {
                id      = 0;
                msg     = null;
                dlc     = 0;
                flags   = 0;
                CANStateRelay.Instance.AddMessage(this, string.Format("{0}'s write failed due to hardware not being initialized.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
            }
            return this.m_canInterface.CanRead(out id, out msg, out dlc, out flags);
        }

        /// <summary>
        /// Requires a prior successful connect, because m_canInterface is dereferenced without a
        /// null check.
        /// </summary>
        protected CANOpenStatus CanSetReadEventHandle(System.Threading.WaitHandle waitHandle)
        {
            return this.m_canInterface.CanSetReadEventHandle(waitHandle);
        }

        /// <summary>
        /// Wraps calling <see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/>
        /// </summary>
        /// <param name="id"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="msg"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="dlc"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="flags"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <returns><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></returns>
        protected CANOpenStatus Write(int id, byte[] msg, uint dlc, CANMessageType flags)
        {
            if (m_canInterface == null)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("{0}'s write failed due to not being connected to interface.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            if (!m_canHardwareInitiated)
            {
                CANStateRelay.Instance.AddMessage(this, string.Format("{0}'s write failed due to hardware not being initialized.", this.GetType().Name), MonitorMessageLevel.Error);
                return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
            }
            // The enum is passed to the plugin as its raw uint value.
            return m_canInterface.CanWrite(id, msg, dlc, (uint)flags);
        }
        #endregion

        #region Abstract Member Declarations
        /// <summary>
        /// Property is auto-implemented.
        /// Determines where in the order should messages be called by Device Interface when a message is received.
        /// Typically this is not an issue and should be implemented as required to ensure messages are handled
        /// in the order required.  Examples could include Logging should have lower priority than data processing,
        /// but a monitoring information application might have a higher priority than data processing. etc.
        /// <seealso cref="CANComponentPriority"/>
        /// </summary>
        protected abstract CANComponentPriority Priority { get; }

        /// <summary>
        /// Implement function is given to Device Interface to be executed upon receipt of CAN frame being provided by
        /// underlying CAN hardware
        /// </summary>
        /// <param name="id">CAN Frame ID</param>
        /// <param name="data">CAN Frame Data</param>
        /// <param name="dlc">CAN Frame DLC</param>
        /// <param name="flags">CAN Frame Flags</param>
        /// <param name="timestamp">Time frame was received at by Device Interface</param>
        /// <returns>Report</returns>
        protected abstract CANOpenStatus CanFrameConsumer(int id, byte[] data, uint dlc, CANMessageType flags, ulong timestamp);
        #endregion
    }
}
