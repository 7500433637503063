using CANOpenManager.Components;
using CommonToolLibrary;
using System;

namespace CANOpenManager
{
    /// <summary>
    /// This class provides access for the users to interact with the CANOpen PDO, SDO
    /// NMT, EMCY, and SYNC services
    /// </summary>
    public sealed class CanOpenManager : IDisposable
    {
        #region Member Instances
        // Connection State
        private ConnectionState m_connectionState;
        /// <summary>
        /// Both the connection state and the options belong to this CanOpenManager instance;
        /// connecting or disconnecting one instance does not change what the others see.
        /// </summary>
        private ConnectionOptions m_connectionOptions;

        // CANOpen Services
        private CANMonitor m_canMonitor = new CANMonitor();

        private NMTMaster m_nmtMaster = new NMTMaster();
        private NMTSlave m_nmtSlave = new NMTSlave();

        private SDOClient m_sdoClient = new SDOClient();
        private SDOServer m_sdoServer = new SDOServer();

        private PDOReceiver m_pdoReceive = new PDOReceiver();
        private PDOTransmitter m_pdoTransmit = new PDOTransmitter();

        private SyncProducer m_syncProducer = new SyncProducer();
        private SyncReceiver m_syncReceiver = new SyncReceiver();

        private EmcyServer m_emcyServer = new EmcyServer();
        private EmcyClient m_emcyClient = new EmcyClient();

        private TimeProducer m_timeProducer = new TimeProducer();
        private TimeReceiver m_timeReceiver = new TimeReceiver();

        private ObjectDictionary m_objectDictionary = new ObjectDictionary();
        #endregion

        #region Constructor / Destructor
        /// <summary>
        /// Default CTOR
        /// </summary>
        public CanOpenManager()
        {
            // Each component event is forwarded through a private handler so that Dispose can
            // detach exactly the same delegates it attached here.
            m_canMonitor.CANMessageReceived     += canMonitor_MessageReceived;
            m_canMonitor.InfoMessageReceived    += canMonitor_InfoMessageReceived;
            m_nmtMaster.StateReceived           += nmtMaster_StateReceived;
            m_nmtSlave.MessageReceived          += nmtSlave_MessageReceived;
            m_pdoReceive.MessageReceived        += pdoReceive_MessageReceived;
            m_syncReceiver.MessageReceived      += syncReceiver_MessageReceived;
            m_emcyServer.MessageReceived        += emcyServer_MessageReceived;
            m_timeReceiver.MessageReceived      += timeReceiver_MessageReceived;
        }

        /// <summary>
        /// Cleanup the class
        /// </summary>
        public void Dispose()
        {
            // Handlers are removed before Disconnect so that no events reach subscribers of this
            // manager while its components shut down.
            m_canMonitor.CANMessageReceived     -= canMonitor_MessageReceived;
            m_canMonitor.InfoMessageReceived    -= canMonitor_InfoMessageReceived;
            m_nmtMaster.StateReceived           -= nmtMaster_StateReceived;
            m_nmtSlave.MessageReceived          -= nmtSlave_MessageReceived;
            m_pdoReceive.MessageReceived        -= pdoReceive_MessageReceived;
            m_syncReceiver.MessageReceived      -= syncReceiver_MessageReceived;
            m_emcyServer.MessageReceived        -= emcyServer_MessageReceived;
            m_timeReceiver.MessageReceived      -= timeReceiver_MessageReceived;

            // Disconnect runs before the components are disposed, so that each component can still
            // handle its own hardware disconnect.
            Disconnect();

            m_objectDictionary.Dispose();
            m_canMonitor.Dispose();
            m_emcyClient.Dispose();
            m_emcyServer.Dispose();
            m_nmtMaster.Dispose();
            m_nmtSlave.Dispose();
            m_pdoReceive.Dispose();  
            m_pdoTransmit.Dispose();
            m_sdoClient.Dispose();
            m_sdoServer.Dispose();
            m_syncProducer.Dispose();
            m_syncReceiver.Dispose();
            m_timeProducer.Dispose();
            m_timeReceiver.Dispose();
        }
        #endregion

        /// <summary>
        /// Return the Current Connection Options that were provided when connecting
        /// </summary>
        public ConnectionOptions ConnectionOptions => m_connectionOptions;

        #region Event Handlers
        public event EventHandler<MonitorMessageEventArgs>          InfoMessageReceived;
        public event EventHandler<RawCanMessageEventArgs>           RawCanMessageReceived;

        // NMT Events
        public event EventHandler<NMTOperationStateChangedMessageEventArgs> NMTSlaveStateChanged;
        public event EventHandler<NMTLocalStateChangeMessageEventArgs>      NMTMasterCommandedStateChange;

        // PDO Event
        public event EventHandler<PDOMessageEventArgs>              PDOMessageReceived;

        // Sync Event
        public event EventHandler<SyncMessageEventArgs>             SyncMessageReceived;

        // Emcy Event
        public event EventHandler<EmcyMessageEventArgs>             EmcyMessageReceived;

        // Time Events
        public event EventHandler<TimeMessageEventArgs>             TimeMessageReceived;

        private void canMonitor_MessageReceived(object sender, RawCanMessageEventArgs e) =>
            RawCanMessageReceived?.Invoke(sender, e);

        private void canMonitor_InfoMessageReceived(object sender, MonitorMessageEventArgs e) =>
            InfoMessageReceived?.Invoke(sender, e);

        private void nmtMaster_StateReceived(object sender, NMTOperationStateChangedMessageEventArgs e) => 
            NMTSlaveStateChanged?.Invoke(sender, e);

        private void nmtSlave_MessageReceived(object sender, NMTLocalStateChangeMessageEventArgs e) =>
            NMTMasterCommandedStateChange?.Invoke(sender, e);

        private void pdoReceive_MessageReceived(object sender, PDOMessageEventArgs e) =>
            PDOMessageReceived?.Invoke(sender, e);

        private void syncReceiver_MessageReceived(object sender, SyncMessageEventArgs e) =>
            SyncMessageReceived?.Invoke(sender, e);

        private void emcyServer_MessageReceived(object sender, EmcyMessageEventArgs e) =>
            EmcyMessageReceived?.Invoke(sender, e);

        private void timeReceiver_MessageReceived(object sender, TimeMessageEventArgs e) =>
            TimeMessageReceived?.Invoke(sender, e);

        #endregion

        /// <summary>
        /// Connect to the specified Components based on the given options
        /// </summary>
        /// <param name="components">Required components for the current application</param>
        /// <param name="options">Configuration options for the current configuration</param>
        /// <returns>True if successful, otherwise false</returns>
        public bool Connect(ConnectionState components, ConnectionOptions options)
        {
            // Store connection options
            m_connectionOptions = options;

            // Try to connect all the components that are input
            if (components.Has(ConnectionState.Monitor))
                m_connectionState |= m_canMonitor.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.Monitor : 0;

            // Each requested component that connects adds its own flag; one that fails leaves its
            // flag clear and Connect keeps trying the rest.
            if (components.Has(ConnectionState.NMTMaster))
                m_connectionState |= m_nmtMaster.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.NMTMaster : 0;

            if (components.Has(ConnectionState.NMTSlave))
                m_connectionState |= m_nmtSlave.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.NMTSlave : 0;

            if (components.Has(ConnectionState.SDOServer))
                m_connectionState |= m_sdoServer.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.SDOServer : 0;

            if (components.Has(ConnectionState.SDOClient))
                m_connectionState |= m_sdoClient.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.SDOClient : 0;

            if (components.Has(ConnectionState.PDOTransmitter))
                m_connectionState |= m_pdoTransmit.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.PDOTransmitter : 0;

            if (components.Has(ConnectionState.PDOReceiver))
                m_connectionState |= m_pdoReceive.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.PDOReceiver : 0;

            if (components.Has(ConnectionState.SyncProducer))
                m_connectionState |= m_syncProducer.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.SyncProducer : 0;

            if (components.Has(ConnectionState.SyncReceiver))
                m_connectionState |= m_syncReceiver.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.SyncReceiver : 0;

            if (components.Has(ConnectionState.EmcyClient))
                m_connectionState |= m_emcyClient.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.EmcyClient : 0;

            if (components.Has(ConnectionState.EmcyServer))
                m_connectionState |= m_emcyServer.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.EmcyServer : 0;

            if (components.Has(ConnectionState.TimeProducer))
                m_connectionState |= m_timeProducer.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.TimeProducer : 0;

            if (components.Has(ConnectionState.TimeReceiver))
                m_connectionState |= m_timeReceiver.CanHardwareConnect(m_connectionOptions) == CANOpenStatus.CANOPEN_OK ? ConnectionState.TimeReceiver : 0;

            // True only if the requested set equals the connected set. Flags left in this instance's
            // state by an earlier Connect also count, so connecting a smaller set afterwards
            // returns false.
            return m_connectionState == components;
        }

        /// <summary>
        /// Disconnect all the components
        /// </summary>
        public void Disconnect()
        {
            // A successful disconnect clears only this component's flag. A failed one ANDs with
            // zero and clears every flag, including those of components not yet disconnected.
            // Every component is asked to disconnect even if it was never connected.
            m_connectionState &= m_canMonitor.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.Monitor : 0;

            m_connectionState &= m_nmtMaster.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.NMTMaster : 0;
            m_connectionState &= m_nmtSlave.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.NMTSlave : 0;

            m_connectionState &= m_sdoServer.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.SDOServer : 0;
            m_connectionState &= m_sdoClient.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.SDOClient : 0;

            m_connectionState &= m_pdoTransmit.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.PDOTransmitter : 0;
            m_connectionState &= m_pdoReceive.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.PDOReceiver : 0;

            m_connectionState &= m_syncProducer.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.SyncProducer : 0;
            m_connectionState &= m_syncReceiver.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.SyncReceiver : 0;

            m_connectionState &= m_emcyClient.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.EmcyClient : 0;
            m_connectionState &= m_emcyServer.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.EmcyServer : 0;

            m_connectionState &= m_timeProducer.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.TimeProducer : 0;
            m_connectionState &= m_timeReceiver.CanHardwareDisconnect() == CANOpenStatus.CANOPEN_OK ? ~ConnectionState.TimeReceiver : 0;
        }

        /// <summary>
        /// Set the CAN Master to receive Heartbeat messages 
        /// </summary>
        /// <param name="state">False to Stop, True to start</param>
        /// <returns>Result</returns>
        public CANOpenStatus SetHeartbeatMonitor(bool state)
        {
            // Every public operation first checks that the component it needs is marked connected,
            // and otherwise returns CANOPEN_ERROR_HW_NOT_CONNECTED (or false) without touching the
            // component.
            if (m_connectionState.Has(ConnectionState.NMTMaster))
            {
                // The heartbeat monitor is started on the NMT node ID from the connection options,
                // with a fixed value of 3000.
                return state ? m_nmtMaster.HeartbeatMonitorStart(m_connectionOptions.NmtID, 3000u) :
                               m_nmtMaster.HeartbeatMonitorStop(m_connectionOptions.NmtID);
            }

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Set the CAN Master Sync Producer to Send Sync Messages to CAN Slaves
        /// </summary>
        /// <param name="milliseconds">Time Interval in Milliseconds</param>
        /// <param name="state">Start/Stop</param>
        /// <returns>Result</returns>
        public CANOpenStatus SetSyncProducer(uint milliseconds, bool state)
        {
            if (m_connectionState.Has(ConnectionState.SyncProducer))
            {
                // The interval is set before periodic transmission is switched, so that starting
                // transmission uses the new interval.
                m_syncProducer.TimeSpan = milliseconds;
                m_syncProducer.PeriodicTransmission = state;
                return CANOpenStatus.CANOPEN_OK;
            }
            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Set the CAN Slave Device Node State
        /// </summary>
        /// <param name="state">Node State to set instance of CAN device</param>
        /// <returns>Result</returns>
        public CANOpenStatus SetNodeState(NMTNodeState state)
        {
            CANOpenStatus status;

            if (m_connectionState.Has(ConnectionState.NMTSlave))
            {
                // The node state is stored first, so that the heartbeat sent next reports the new
                // state.
                m_nmtSlave.NodeState = state;
                status = m_nmtSlave.SendInstanceHeartbeatMessage();
            }
            else
                status = CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            return status;
        }

        /// <summary>
        /// Command the Node State through the CAN Master
        /// </summary>
        /// <param name="state">Node State to command</param>
        /// <returns>Result</returns>
        public CANOpenStatus CommandNodeState(NMTCommandedState state)
        {

            if (m_connectionState.Has(ConnectionState.NMTMaster))
            {
                return m_nmtMaster.SetNodeState(state);
            }

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Send an emergency message
        /// </summary>
        /// <param name="emcyCode">Emergency Code</param>
        /// <param name="errorRegistry">Error Code</param>
        /// <param name="additionalBitField">Additional 8 Byte field</param>
        /// <returns>Result</returns>
        public CANOpenStatus SendEMCYMessage(EMCYErrorCodes emcyCode, EMCYErrorRegistry errorRegistry, byte[] additionalBitField)
        {
            if (m_connectionState.Has(ConnectionState.EmcyClient))
                return m_emcyClient.SendEmcyMessage(emcyCode, errorRegistry, additionalBitField);

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Set the SDO Client Manager Heartbeat/Node Timeout
        /// </summary>
        /// <param name="timeout">Heartbeat/Node Timeout</param>
        /// <returns>Result</returns>
        public CANOpenStatus SetNodeResponseTimeout(uint timeout)
        {
            if (m_connectionState.Has(ConnectionState.SDOClient))
            {
                m_sdoClient.ResponseTimeout = timeout;
                return CANOpenStatus.CANOPEN_OK;
            }

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Read the data from a specific CAN Slave Device SDO Index/Subindex
        /// </summary>
        /// <param name="index">SDO Index</param>
        /// <param name="subIndex">SDO Subindex</param>
        /// <param name="value">CAN Slave Reply</param>
        /// <param name="errorCode">CAN Slave Error Code, if any</param>
        /// <returns>Result</returns>
        public CANOpenStatus ReadSDOData(ushort index, byte subIndex, out byte[] value, out CANErrorCodes errorCode)
        {
            // The out values are set up front so that callers get an empty array and GENERAL_ERROR
            // when the SDO client is not connected.
            value = new byte[0];
            errorCode = CANErrorCodes.GENERAL_ERROR;

            if(m_connectionState.Has(ConnectionState.SDOClient))
                return m_sdoClient.ObjectRead(index, subIndex, out value, out errorCode);
            
            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Request a remote transmission request
        /// </summary>
        /// <param name="messageType">PDO Message Number</param>
        /// <param name="dataLength">Expected Data Length</param>
        /// <returns>Result</returns>
        public CANOpenStatus RequestPDO(FunctionCode messageType, byte dataLength)
        {
            if(m_connectionState.Has(ConnectionState.PDOReceiver))
                return m_pdoReceive.RequestPDO(m_connectionOptions.PdoID, messageType, dataLength);

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Write the data to a specific CAN Slave Device SDO Index/Subindex
        /// </summary>
        /// <param name="index">SDO Index</param>
        /// <param name="subIndex">SDO Subindex</param>
        /// <param name="data">Data to write</param>
        /// <param name="errorCode">CAN Slave Error Code, if any</param>
        /// <returns>Result</returns>
        public CANOpenStatus WriteSDOData(ushort index, byte subIndex, byte[] data, out CANErrorCodes errorCode)
        {
            // errorCode keeps GENERAL_ERROR when the SDO client is not connected.
            errorCode = CANErrorCodes.GENERAL_ERROR;

            if (m_connectionState.Has(ConnectionState.SDOClient))
                return m_sdoClient.ObjectWrite(index, subIndex, data, out errorCode);

            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Modify whether a PDO Message will be sent periodically or not
        /// </summary>
        /// <param name="messageType">PDO Message Number</param>
        /// <param name="interval">Time Interval to Send message</param>
        /// <param name="enabled">False:Periodic Mode shall NOT be Sent, otherwise True</param>
        /// <returns>Result</returns>
        public bool ModifyPeriodicPDOMessages(FunctionCode messageType, uint interval, bool enabled)
        {
            // Unlike the other operations, this one returns false, not a status, when the
            // transmitter is not connected.
            if (m_connectionState.Has(ConnectionState.PDOTransmitter))
                return m_pdoTransmit.ModifyPeriodicMessage(messageType, interval, enabled);

            return false;
        }

        /// <summary>
        /// Updates the periodic PDO Message Data to be used if it is transmitting periodically
        /// </summary>
        /// <param name="messageType">PDO Message Number</param>
        /// <param name="data">Periodic Message Data</param>
        /// <returns>Result</returns>
        public bool SetPeriodicPDOData(FunctionCode messageType, byte[] data)
        {
            if (m_connectionState.Has(ConnectionState.PDOTransmitter))
                return m_pdoTransmit.SetPeriodicPDOMessages(messageType, data);

            return false;
        }

        /// <summary>
        /// Write a CAN PDO Message
        /// </summary>
        /// <param name="messageType">PDO Message Number</param>
        /// <param name="data">Data to Send</param>
        /// <returns>Result</returns>
        public CANOpenStatus WritePDOData(FunctionCode messageType, byte[] data)
        {
            if (m_connectionState.Has(ConnectionState.PDOTransmitter))
                return m_pdoTransmit.TransmitPdo(messageType, data);
            return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }
    }
}
