using EvraRex.CANopen;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CanOpenCSharp
{
    /// <summary>
    /// Class that allows access to the CANopen device and service objects in an object dictionary
    /// </summary>
    public class CanOpenManager : IDisposable
    {
        #region Private field(s)

        /// <summary>
        /// The SDK module objects below exist only between a successful connect and a successful
        /// disconnect. A module whose hardware connect fails keeps its instance, but its
        /// ConnectionState bit stays clear.
        /// </summary>
        private CanMonitor_NET m_canMonitor;
        private NMT_Master_NET m_nmtMaster;
        private NMT_Slave_NET m_nmtSlave;
        private ClientSDO_NET m_sdoClient;
        private ServerSDO_NET m_sdoServer;
        private ReceivePDO_NET m_pdoReceive;
        private TransmitPDO_NET m_pdoTransmit;
        private SyncProducer_NET m_syncProducer;
        private EmcyServer_NET m_emcyServer;
        private EmcyClient_NET m_emcyClient;

        /// <summary>
        /// These delegate fields hold the callbacks registered with the native SDK, which keeps
        /// only an unmanaged pointer to each one. Without these references the garbage collector
        /// could reclaim a delegate while the SDK can still call it. Clear a field only after its
        /// module has disconnected.
        /// </summary>
        private CanReceiveDelegate m_canReceiveDelegate;
        private NMTOperationalStateDelegate m_nmtOperationalStateDelegate;
        private NMTLocalNodeOperationalStateDelegate m_nmtLocalNodeOperationalStateDelegate;
        private SrvGetAttrDelegate m_srvGetAttrDelegate;
        private SrvReadDelegate m_srvReadDelegate;
        private SrvWriteDelegate m_srvWriteDelegate;
        private ReceivePdoDelegate m_receivePdoDelegate;
        private EmcyServerDelegate m_emcyServerDelegate;

        /// <summary>
        /// One-shot timer that runs InternalDisconnect on a thread-pool thread. It is created
        /// unarmed and is armed only by Disconnect.
        /// </summary>
        private Timer m_disconnectTimer;

        /// <summary>
        /// This field is static, so every CanOpenManager instance shares one set of connection
        /// bits. Connecting or disconnecting through one instance changes what the callbacks of
        /// every other instance see.
        /// </summary>
        private static ConnectionState m_connectionState;
        /// <summary>
        /// This field is static too. All instances share the options of the most recent Connect,
        /// and every module reads its channel, bitrate and node IDs from here.
        /// </summary>
        private static ConnectionOptions m_connectionOptions;

        private bool m_disposedValue;

        #endregion

        #region Constructor(s)

        public CanOpenManager()
        {
            // No due time is given here, so the timer never fires until Disconnect calls Change on
            // it.
            m_disconnectTimer = new Timer(InternalDisconnect);
        }

        ~CanOpenManager()
        {
            // The finalizer path also calls Disconnect, which only arms the timer. The teardown
            // then runs later on a thread-pool thread.
            Dispose(false);
        }

        #endregion 

        #region IDisposable

        /// <summary>
        /// Both the Dispose and finalizer paths only schedule the disconnect. The m_disposedValue
        /// guard keeps repeated calls from scheduling it more than once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                // This returns before any module is torn down. Teardown happens about 20 ms later
                // in InternalDisconnect.
                Disconnect();

                m_disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public property(s)

        /// <summary>
        /// Connection options used by the last connection
        /// </summary>
        public ConnectionOptions ConnectionOptions
        {
            get { return m_connectionOptions; }
        }

        #endregion

        #region Public event(s)

        /// <summary>
        /// Event that is received when any CAN message is received
        /// </summary>
        public event CanHandler CANReceived;
        /// <summary>
        /// Event that is received when a PDO message is received
        /// </summary>
        public event PDOHandler PDOReceived;
        /// <summary>
        /// Event that it received when an SDO write message is received
        /// </summary>
        public event SDOWriteHandler SDOWriteReceived;
        /// <summary>
        /// Event that is received when an SDO read messages is received
        /// </summary>
        public event SDOReadHandler SDOReadReceived;
        /// <summary>
        /// Event that is received by the NMT master when a state message is received from the slave
        /// </summary>
        public event NMTMasterCommandHandler NMTMasterCommandReceived;
        /// <summary>
        /// Event that is received by the NMT slave when an NMT operational state command is received from the master
        /// </summary>
        public event NMTSlaveCommandHandler NMTSlaveCommandReceived;
        /// <summary>
        /// Event that is received when an emergency message is received
        /// </summary>
        public event EMCYMessageHandler EMCYMessageReceived;
        /// <summary>
        /// Event that is received when SDK status messages are generated
        /// </summary>
        public event MessageHandler MessageReceived;
        #endregion 

        #region private delegates(s)

        /// <summary>
        /// Delegate method called when the server SDK receives an SDO read or write request
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="subIndex">CANopen object sub-index</param>
        /// <param name="flags">Flags indicating the capabilities of the CANopen attributes</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canReceiveObjectAttributeCallback(object obj, UInt16 index, Byte subIndex, out UInt16 flags)
        {
            // flags must be assigned on every path because it is an out parameter returned to the
            // native SDK.
            flags = 0;

            // Every callback first checks its module's bit. Once a disconnect has cleared the bit,
            // late calls from the SDK get CO_ERR_HW_NOT_CONNECTED instead of reaching the
            // application.
            if ((m_connectionState & ConnectionState.ServerSDO) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;


            // Only an object present in the local dictionary at both the index and the sub-index
            // is reported. A miss at either level returns CO_FOUND_NO_OBJECT.
            if (m_objectDictionary.SDO.TryGetValue(index,out SDOElement element) &&
                element.SubElements.TryGetValue(subIndex, out SDOSubElement subElement))
            {
                // The access flags given to the SDK are the numeric value of the sub-element's
                // Access setting.
                flags = (UInt16)m_objectDictionary.SDO[index][subIndex].Access;
                return CanOpenStatus.CO_ERR_NONE;
            }
            else
                return CanOpenStatus.CO_FOUND_NO_OBJECT;
        }

        /// <summary>
        /// Delegate method called when the server SDK receives an SDO read request
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="subIndex">CANopen object sub-index</param>
        /// <param name="valid">Length of valide data in the memory buffer</param>
        /// <param name="data">Allocation CANopen object memory buffer</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canReceiveObjectReadCallback(object obj, UInt16 index, Byte subIndex, [Out][MarshalAs(UnmanagedType.LPArray,ArraySubType =UnmanagedType.U1,SizeParamIndex =5)] Byte[] data,out UInt32 valid, out UInt32 error)
        {
            // Both out values start at zero, so every early return hands the SDK an empty,
            // error-free result.
            valid = 0;
            error = 0;

            if ((m_connectionState & ConnectionState.ServerSDO) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            // With no subscriber to SDOReadReceived, the read is refused with CO_ERR_DEVICE.
            if (SDOReadReceived != null)
            {
                // The application fills the SDK's buffer directly and reports through valid how
                // many bytes of it are meaningful.
                var result= SDOReadReceived(this, index, subIndex, data, out valid);
                if(result == CanOpenStatus.CO_ERR_NONE)
                {
                    error = 0;
                    return result;
                }
                else
                {
                    // Any result other than CO_ERR_NONE is passed back unchanged, with the error
                    // flag set to 1.
                    error = 1;
                    return result;
                }
            }
            else
                return CanOpenStatus.CO_ERR_DEVICE;
            
        }

        /// <summary>
        /// Delegate method called when the server SDK is to receive an SDO write request
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="subIndex">CANopen object sub-index</param>
        /// <param name="valid">Length of valide data in the memory buffer</param>
        /// <param name="data">Allocation CANopen object memory buffer</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canReceiveObjectWriteCallback(object obj, UInt16 index, Byte subIndex, [Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 5)] Byte[] data, UInt32 valid, out UInt32 error)
        {
            error = 0;
            if ((m_connectionState & ConnectionState.ServerSDO) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            // With no subscriber to SDOWriteReceived, the write is refused with CO_ERR_DEVICE.
            if (SDOWriteReceived != null)
            {
                var result = SDOWriteReceived(this, index, subIndex, data);
                // The error flag is 0 only for a CANOPEN_OK result and 1 for anything else. The
                // result itself is passed back unchanged.
                error = (UInt32)(result == OperationStatus.CANOPEN_OK ? 0 : 1);
                return result;
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }

        /// <summary>
        /// Delegate method the CAN monitor is registered to receive for received CAN messages
        /// </summary>
        /// <param name="id">Message identifier of the received CAN message</param>
        /// <param name="data">Data of the received CAN message</param>
        /// <param name="dlc">Data length code of the received CAN message</param>
        /// <param name="flags">CAN message flags (extended, rtr, etc...)</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canReceiveCallback(object obj, UInt32 id, Byte[] data, Byte dlc, UInt32 flags)
        {
            // The low 7 bits of an 11-bit identifier hold the node ID, and bits 7 to 10 hold the
            // function code. For example, id 0x18A gives node 0x0A and function code 3.
            Byte node_id = (Byte)(id & 0x07F);

            Byte function_code = (Byte)((id & 0x780) >> 7);

            // The copy is clamped to the smaller of dlc and the array length, so a dlc larger than
            // the buffer never reads past its end.
            int count = Math.Min((int)dlc, data.Length);
            Byte[] buffer = new byte[count];
            // The frame is copied into a new array, so the handler gets its own buffer sized to
            // the valid bytes.
            Array.ConstrainedCopy(data, 0, buffer, 0, count);

            // The copy above happens before this check, so a frame that arrives after disconnect
            // is still copied before it is rejected.
            if ((m_connectionState & ConnectionState.CANMonitor) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            if (CANReceived != null)
            {
                return CANReceived(this, node_id, function_code, buffer,(MessageFlag)flags);
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }

        /// <summary>
        /// Delegate method the PDO SDK is registered to receive for received PDO messages
        /// </summary>
        /// <param name="id">Message identifier of the received PDO CAN message</param>
        /// <param name="data">Data of the received PDO CAN message</param>
        /// <param name="length">Data length code of the received PDO CAN message</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canReceivePDOCallback(object obj, UInt32 id, Byte[] data, Byte length)
        {
            // The node ID and function code are split the same way as in canReceiveCallback. For
            // example, id 0x205 gives node 5 and function code 4.
            Byte node_id = (Byte)(id & 0x07F);

            Byte function_code = (Byte)((id & 0x780) >> 7);

            // The copy is clamped to the smaller of the reported length and the array size.
            int count = Math.Min((int)length, data.Length);
            Byte[] buffer = new byte[count];
            Array.ConstrainedCopy(data,0,buffer,0,count);

            if ((m_connectionState & ConnectionState.ReceivePDO) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            if (PDOReceived != null)
            {
                return PDOReceived(this, node_id, function_code, buffer);
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }

        /// <summary>
        /// Delegate method the NMT master SDK is registered to received a NMT heartbeat response
        /// </summary>
        /// <param name="node_id">Node identifier of the node state changed</param>
        /// <param name="state">New heartbeat state of the node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canMasterNodeStateCallback(object obj, Byte node_id, Byte state)
        {
            if ((m_connectionState & ConnectionState.NMTMaster) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            if (NMTMasterCommandReceived != null)
            {
                // The raw state byte is cast straight to HeartBeatNodeState with no range check.
                return NMTMasterCommandReceived(this, node_id,(HeartBeatNodeState)state);
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }

        /// <summary>
        /// Delegate method the NMT slave SDK is registered to received NMT commands sent from the master
        /// </summary>
        /// <param name="state">New NMT operational state of the node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canSlaveNodeStateCallBack(object obj, Byte state)
        {
            if ((m_connectionState & ConnectionState.NMTSlave) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            if (NMTSlaveCommandReceived != null)
            {
                // The raw state byte is cast straight to NodeState with no range check.
                return NMTSlaveCommandReceived(this,(NodeState)state);
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }

        /// <summary>
        /// Delegate method the EMCY server SDK is registered to receive for received EMCY messages
        /// </summary>
        /// <param name="nodeID">Node identifier of the node that sent the EMCY message</param>
        /// <param name="errorCode">Emergency error code of the node that sent the EMCY message</param>
        /// <param name="errorRegistry">Content of the object 0x1001 in the node that sent the EMCY message</param>
        /// <param name="errorField">Manufacturer specific bit-field</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        private CanOpenStatus canEMCYMessageCallback(object obj, Byte nodeID, UInt16 errorCode, Byte errorRegistry, Byte[] errorField)
        {
            if ((m_connectionState & ConnectionState.EMCYServer) == 0)
                return CanOpenStatus.CO_ERR_HW_NOT_CONNECTED;

            if (EMCYMessageReceived != null)
            {
                return EMCYMessageReceived(this, nodeID, errorCode, errorRegistry, errorField);
            }

            else
                return CanOpenStatus.CO_ERR_DEVICE;
        }
        #endregion 
        
        #region public Method(s)

        /// <summary>
        /// Connects CANopen SDK modules (monitor, server SDO, client SDO, etc...) to the configured CAN hardware interface type
        /// </summary>
        /// <param name="options">Connection options for channel, bitrate, node identifiers</param>
        /// <returns>Result of the connection (true = connected, false = not connected)</returns> 
        public bool Connect(ConnectionOptions options)
        {
            // Every module connect below reads the channel, bitrate and IDs from this field, so it
            // must be stored first.
            m_connectionOptions = options;

            // A teardown still pending from an earlier Disconnect must not run after this connect.
            m_disconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // The adapter type has to be selected before any module opens the hardware.
            CANopenLibraryConfiguration.SetAdapter(options.Device);

            // Each module connects on its own. A failure is reported through MessageReceived but
            // does not stop the modules after it.
            MonitorConnectionState(true);
            NMTMasterConnectionState(true);
            NMTSlaveConnectionState(true);
            SDOClientConnectionState(true);
            SDOServerConnectionState(true);
            PDOTransmitConnectionState(true);
            PDOReceiveConnectionState(true);
            SYNCProducerConnectionState(true);
            EMCYClientConnectionState(true);
            EMCYServerConnectionState(true);

            // This is true only when every module's bit is set. On false, the modules that did
            // connect stay connected until Disconnect is called.
            return (m_connectionState == ConnectionState.AllConnected);
        }

        /// <summary>
        /// Disconnects all CANopen SDK modules (monitor, server SDO, client SDO, etc...) from a previous connection
        /// </summary>
        public void Disconnect()
        {
            // Due time 20 with period 0 runs InternalDisconnect exactly once, about 20 ms from
            // now. Calling this again before then only reschedules that single run.
            m_disconnectTimer.Change(20, 0);
        }

        /// <summary>
        /// Runs on a thread-pool thread. MessageReceived handlers raised from here must marshal to
        /// the UI thread themselves.
        /// </summary>
        void InternalDisconnect(object state)
        {
            // Each module clears its own bit and disconnects on its own. A failure in one does not
            // stop the others.
            MonitorConnectionState(false);
            NMTMasterConnectionState(false);
            NMTSlaveConnectionState(false);
            SDOClientConnectionState(false);
            SDOServerConnectionState(false);
            PDOTransmitConnectionState(false);
            PDOReceiveConnectionState(false);
            SYNCProducerConnectionState(false);
            EMCYClientConnectionState(false);
            EMCYServerConnectionState(false);
        }

        #endregion
        #region Private Method(s)

        /// <summary>
        /// Connects CANopen monitor SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void MonitorConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                // A fresh instance is created on every connect. Any earlier instance is replaced
                // without being disposed here.
                m_canMonitor = new CanMonitor_NET();

                if (m_canMonitor.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    // The bit is set before the callback is registered. A frame arriving in
                    // between therefore passes the state check.
                    m_connectionState |= ConnectionState.CANMonitor;

                    m_canReceiveDelegate = canReceiveCallback;

                    m_canMonitor.registerCanReceiveCallback(this, m_canReceiveDelegate);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected CAN monitor to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting CAN Monitor to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared before the hardware disconnect, so callbacks already return
                // not-connected while teardown runs.
                m_connectionState &= (~ConnectionState.CANMonitor);

                // If the hardware disconnect fails, the instance and its delegate are kept, but
                // the bit stays cleared, so callbacks remain blocked.
                if ((m_canMonitor != null) && (m_canMonitor.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_canMonitor.Dispose();

                    m_canMonitor = null;

                    // The delegate is released only after the SDK object is disposed, so the
                    // native side can no longer call it.
                    m_canReceiveDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected CAN Monitor from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting CAN monitor from CAN hardware!");
                }
            }
        }

        /// <summary>
        /// Connects CANopen NMT master SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void NMTMasterConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                // A new master instance is created on every connect, the same as the monitor.
                m_nmtMaster = new NMT_Master_NET();

                if (m_nmtMaster.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.NMTMaster;

                    m_nmtOperationalStateDelegate = canMasterNodeStateCallback;

                    // The argument order here is delegate then context, unlike the monitor's
                    // registration, which takes context then delegate.
                    m_nmtMaster.registerNodeStateCallback(m_nmtOperationalStateDelegate, this);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected MNT Master to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting Network Master to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared before disconnecting, so node-state callbacks stop reaching
                // the application immediately.
                m_connectionState &= (~ConnectionState.NMTMaster);

                if ((m_nmtMaster != null) && (m_nmtMaster.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_nmtMaster.Dispose();

                    m_nmtMaster = null;

                    m_nmtOperationalStateDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected NMT Master!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting NMT Master from CAN hardware");
                }
            }
        }

        /// <summary>
        /// Connects CANopen NMT slave SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void NMTSlaveConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_nmtSlave = new NMT_Slave_NET();

                if (m_nmtSlave.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.NMTSlave;

                    // The local node ID is ServerID. Remote-node operations elsewhere target
                    // ClientID instead.
                    m_nmtSlave.nodeSetId(m_connectionOptions.ServerID);

                    m_nmtLocalNodeOperationalStateDelegate = canSlaveNodeStateCallBack;

                    m_nmtSlave.registerLocalNodeStateChangeCallback(m_nmtLocalNodeOperationalStateDelegate, this);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected MNT Slave to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting Network Slave to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared first. A failed disconnect leaves the instance in place but
                // blocked.
                m_connectionState &= (~ConnectionState.NMTSlave);

                if ((m_nmtSlave != null) && (m_nmtSlave.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_nmtSlave.Dispose();

                    m_nmtSlave = null;

                    m_nmtLocalNodeOperationalStateDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected NMT Slave!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting NMT Slave from CAN hardware");
                }
            }
        }

        /// <summary>
        /// Connects CANopen server SDO SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void SDOServerConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_sdoServer = new ServerSDO_NET();

                if (m_sdoServer.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    // The bit is set before the three callbacks are registered and before the node
                    // ID is applied.
                    m_connectionState |= ConnectionState.ServerSDO;

                    // All three delegates are stored in fields before registration so they stay
                    // alive for as long as the native server holds them.
                    m_srvGetAttrDelegate = canReceiveObjectAttributeCallback;
                    m_srvReadDelegate = canReceiveObjectReadCallback;
                    m_srvWriteDelegate = canReceiveObjectWriteCallback;

                    // The server answers as node ServerID, the same ID the NMT slave uses.
                    m_sdoServer.nodeSetId(m_connectionOptions.ServerID);

                    m_sdoServer.registerObjectGetAttributesCallback(m_srvGetAttrDelegate, this);

                    m_sdoServer.registerObjectReadCallback(m_srvReadDelegate, this);

                    m_sdoServer.registerObjectWriteCallback(m_srvWriteDelegate, this);

                    // With filtering on, the server uses ServerID as its filter. The client SDO
                    // and EMCY server use ClientID, and RX PDO uses PdoID.
                    if (m_connectionOptions.FilterMessages) m_sdoServer.canSetNodeIDFilter(m_connectionOptions.ServerID);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected Server SDO to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting Server SDO to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared first, so attribute, read and write callbacks return
                // not-connected during teardown.
                m_connectionState &= (~ConnectionState.ServerSDO);

                if ((m_sdoServer != null) && (m_sdoServer.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_sdoServer.Dispose();

                    m_sdoServer = null;

                    // The delegates are released only after a successful disconnect and dispose.
                    m_srvGetAttrDelegate = null;
                    m_srvReadDelegate = null;
                    m_srvWriteDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected Server SDO!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting Server SDO from CAN hardware");
                }
            }
        }

        /// <summary>
        /// Connects CANopen Client SDO SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void SDOClientConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_sdoClient = new ClientSDO_NET();

                if (m_sdoClient.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.ClientSDO;

                    // The client filter uses ClientID, the default remote node that reads and
                    // writes return to.
                    if (m_connectionOptions.FilterMessages) m_sdoClient.canSetNodeIDFilter(m_connectionOptions.ClientID);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected Client SDO to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting Client SDO to CAN hardware!");
                }
            }

            else
            {
                m_connectionState &= (~ConnectionState.ClientSDO);

                if ((m_sdoClient != null) && (m_sdoClient.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_sdoClient.Dispose();

                    m_sdoClient = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected Client SDO!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting Client SDO from CAN hardware");
                }
            }
        }

        /// <summary>
        /// Connects CANopen transmit PDO SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void PDOTransmitConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_pdoTransmit = new TransmitPDO_NET();

                if (m_pdoTransmit.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.TransmitPDO;

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected TX PDO to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting TX PDO to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared first, so WritePDOData refuses at once.
                m_connectionState &= (~ConnectionState.TransmitPDO);

                if ((m_pdoTransmit != null) && (m_pdoTransmit.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_pdoTransmit.Dispose();

                    m_pdoTransmit = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected TX PDO from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting TX PDO from CAN hardware!");
                }
            }
        }

        /// <summary>
        /// Connects CANopen receive PDO SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void PDOReceiveConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_pdoReceive = new ReceivePDO_NET();

                if (m_pdoReceive.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.ReceivePDO;

                    m_receivePdoDelegate = canReceivePDOCallback;

                    // The receive module takes PdoID, which WritePDOData(FunctionCode, ...) also
                    // uses to build its identifier.
                    m_pdoReceive.setNodeID(m_connectionOptions.PdoID);

                    m_pdoReceive.registerReceivePdoMessageCallBack(this, m_receivePdoDelegate);

                    if (m_connectionOptions.FilterMessages) m_pdoReceive.canSetNodeIDFilter(m_connectionOptions.PdoID);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected RX PDO to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting RX PDO to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared first, so PDO callbacks and RequestPDO are refused during
                // teardown.
                m_connectionState &= (~ConnectionState.ReceivePDO);

                if ((m_pdoReceive != null) && (m_pdoReceive.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_pdoReceive.Dispose();

                    m_pdoReceive = null;

                    m_receivePdoDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected RX PDO from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting RX PDO from CAN hardware!");
                }
            }
        }

        /// <summary>
        /// Connects CANopen SYNC producer SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void SYNCProducerConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_syncProducer = new SyncProducer_NET();

                if (m_syncProducer.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.SyncProducer;

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected sync producer to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting sync producer to CAN hardware!");
                }
            }

            else
            {
                m_connectionState &= (~ConnectionState.SyncProducer);

                if ((m_syncProducer != null) && (m_syncProducer.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_syncProducer.Dispose();

                    m_syncProducer = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected SYNC PRODUCER from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting SYNC PRODUCER from CAN hardware!");
                }
            }
        }

        /// <summary>
        /// Connects CANopen EMCY client SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void EMCYClientConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_emcyClient = new EmcyClient_NET();

                if (m_emcyClient.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    // Unlike the other modules, the node ID is set before the state bit.
                    m_emcyClient.nodeSetId(m_connectionOptions.ClientID);

                    m_connectionState |= ConnectionState.EMCYClient;

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected EMCY Client to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting EMCY Client to CAN hardware!");
                }
            }
            else
            {
                m_connectionState &= (~ConnectionState.EMCYClient);

                if ((m_emcyClient != null) && (m_emcyClient.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_emcyClient.Dispose();

                    m_emcyClient = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected EMCY Client from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting EMCY Client from CAN hardware!");
                }
            }
        }

        /// <summary>
        /// Connects CANopen EMCY server SDK module to the configured CAN hardware interface type
        /// </summary>
        /// <param name="connectionState">Indicates if connecting or disconnecting the SDK</param>
        private void EMCYServerConnectionState(Boolean connectionState)
        {
            if (connectionState == true)
            {
                m_emcyServer = new EmcyServer_NET();

                if (m_emcyServer.canHardwareConnect(m_connectionOptions.Channel, m_connectionOptions.Bitrate) == CanOpenStatus.CO_ERR_NONE)
                {
                    m_connectionState |= ConnectionState.EMCYServer;

                    m_emcyServerDelegate = canEMCYMessageCallback;

                    m_emcyServer.registerEmcyServerMessageCallBack(this, m_emcyServerDelegate);

                    // With filtering on, the EMCY server filters on ClientID.
                    if (m_connectionOptions.FilterMessages) m_emcyServer.canSetNodeIDFilter(m_connectionOptions.ClientID);

                    if (MessageReceived != null) MessageReceived(this, "Successfully connected EMCY Server to CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error connecting EMCY Server to CAN hardware!");
                }
            }

            else
            {
                // The bit is cleared first, so EMCY callbacks stop reaching the application
                // immediately.
                m_connectionState &= (~ConnectionState.EMCYServer);

                if ((m_emcyServer != null) && (m_emcyServer.canHardwareDisconnect() == CanOpenStatus.CO_ERR_NONE))
                {
                    m_emcyServer.Dispose();

                    m_emcyServer = null;

                    m_emcyServerDelegate = null;

                    if (MessageReceived != null) MessageReceived(this, "Successfully disconnected EMCY Server from CAN hardware!");
                }
                else
                {
                    if (MessageReceived != null) MessageReceived(this, "Error disconnecting EMCY Server from CAN hardware!");
                }
            }
        }
        #endregion
        #region Publich Method(s)

        /// <summary>
        /// Starts/Stops the NMT node-guarding feature
        /// </summary>
        /// <param name="state">Indicates if node-guarding should be turned on</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetNodeGuard(Boolean state)
        {
            // This result is returned as-is when the NMT master is not connected.
            OperationStatus result = OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            if ((m_connectionState & ConnectionState.NMTMaster) != 0)
            {
                if (state == true)
                {
                    // Node guarding always targets ClientID, with a fixed value of 3000 passed to
                    // the poll start.
                    result = m_nmtMaster.nodeGuardPollStart(m_connectionOptions.ClientID, 3000);

                    if (result == OperationStatus.CANOPEN_OK)
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Node-guarding started successfully for node {0}", m_connectionOptions.ClientID));
                    }
                    else
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Could not start node-guarding for node {0}", m_connectionOptions.ClientID));
                    }
                }
                else
                {
                    result = m_nmtMaster.nodeGuardPollStop(m_connectionOptions.ClientID);

                    if (result == OperationStatus.CANOPEN_OK)
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Node-guarding stopped successfully for node {0}", m_connectionOptions.ClientID));
                    }
                    else
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Could not stop node-guarding for node {0}", m_connectionOptions.ClientID));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Starts/Stops the NMT monitoring for CANopen heartbeats
        /// </summary>
        /// <param name="state">Indicates if heartbeat monitoring should be turned on</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetHeartbeatMonitor(Boolean state)
        {
            OperationStatus result = OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            if ((m_connectionState & ConnectionState.NMTMaster) != 0)
            {
                if (state == true)
                {
                    // The monitoring value is read from local object 0x1016 sub-index 1. That
                    // entry must exist, and its Data must be a boxed UInt32 for this cast to
                    // succeed.
                    uint heartbeat = (UInt32)m_objectDictionary.SDO[0x1016][0x01].Data;

                    // Heartbeat monitoring always targets ClientID.
                    result = m_nmtMaster.heartbeatMonitorStart(m_connectionOptions.ClientID, heartbeat);

                    if (result == OperationStatus.CANOPEN_OK)
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Heartbeat monitoring started successfully for node {0}", m_connectionOptions.ClientID));
                    }
                    else
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Could not start heartbeat monitoring for node {0}", m_connectionOptions.ClientID));
                    }
                }
                else
                {
                    result = m_nmtMaster.heartbeatMonitorStop(m_connectionOptions.ClientID);

                    if (result == OperationStatus.CANOPEN_OK)
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Heartbeat monitoring stopped successfully for node {0}", m_connectionOptions.ClientID));
                    }
                    else
                    {
                        if (MessageReceived != null) MessageReceived(this, String.Format("Could not stop heartbeat monitoring for node {0}", m_connectionOptions.ClientID));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Starts/Stops periodic SYNC messages from being sent by the SYNC producer
        /// </summary>
        /// <param name="state">Indicates if SYNC production should be started</param>
        /// <param name="milliseconds">Time between periodic SYNC messages</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetSyncProducer(UInt32 milliseconds, Boolean state)
        {
            // Without a connected sync producer, nothing is configured and
            // CANOPEN_ERROR_HW_NOT_CONNECTED is returned.
            if ((m_connectionState & ConnectionState.SyncProducer) != 0)
            {
                // The SYNC COB-ID is the fixed identifier 0x80.
                m_syncProducer.setSyncCOBID(0x080u);
                // The period is set before transmission starts, so the first periodic message
                // already uses the new period.
                m_syncProducer.setTransmissionPeriodTime(milliseconds);
                // The COB-ID and period are rewritten even when state is false and transmission is
                // being stopped.
                m_syncProducer.startPeriodicTransmission(state);
                return OperationStatus.CANOPEN_OK;
            }
            else
                return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Manually sets the heartbeat state of the NMT slave
        /// </summary>
        /// <param name="state">New heartbeat state to set the node to</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetHeartBeatState(HeartBeatNodeState state)
        {
            // Without a connected NMT slave, neither the frame below is sent nor the local state
            // changed.
            if ((m_connectionState & ConnectionState.NMTSlave) != 0)
            {
                //set the local state
                m_nmtSlave.writeMessage(0x700u + m_connectionOptions.ServerID,new byte[] { (byte)state }, 1, 0);
                // After the frame with identifier 0x700 plus ServerID (0x705 for ServerID 5) is
                // sent, the same state byte is applied to the local slave. The result of neither
                // call is checked.
                m_nmtSlave.nodeSetState((byte)state);

                return OperationStatus.CANOPEN_OK;

            }
            else
                return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
        }

        /// <summary>
        /// Sends a new NMT operational state command from the NMT master to the NMT slave
        /// </summary>
        /// <param name="state">New NMT operational state to set the node to</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus CommandNodeState(NodeState state)
        {
            // This result is returned as-is when the NMT master is not connected.
            OperationStatus result = OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            if ((m_connectionState & ConnectionState.NMTMaster) != 0)
            {
                // Every command goes to ClientID. A state with no case here returns
                // CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD and sends nothing.
                switch (state)
                {
                    case NodeState.PreOperational:

                        result = m_nmtMaster.nodePreoperational(m_connectionOptions.ClientID);

                        if (result == OperationStatus.CANOPEN_OK)
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Preoperational node command sent successfully to node {0}", m_connectionOptions.ClientID));
                        }
                        else
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Could not send preoperational node command to node {0}", m_connectionOptions.ClientID));
                        }
                        break;

                    case NodeState.Operational:
                        result = m_nmtMaster.nodeStart(m_connectionOptions.ClientID);

                        if (result == OperationStatus.CANOPEN_OK)
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Start node command sent successfully to node {0}", m_connectionOptions.ClientID));
                        }
                        else
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Could not send start node command to node {0}", m_connectionOptions.ClientID));
                        }
                        break;

                    case NodeState.Stopped:
                        result = m_nmtMaster.nodeStop(m_connectionOptions.ClientID);

                        if (result == OperationStatus.CANOPEN_OK)
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Stop node command sent successfully to node {0}", m_connectionOptions.ClientID));
                        }
                        else
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Could not send stop node command to node {0}", m_connectionOptions.ClientID));
                        }
                        break;

                    case NodeState.Reset:
                        result = m_nmtMaster.nodeReset(m_connectionOptions.ClientID);

                        if (result == OperationStatus.CANOPEN_OK)
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Reset node command successfully sent to node {0}", m_connectionOptions.ClientID));
                        }
                        else
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Could not send reset node command to node {0}", m_connectionOptions.ClientID));
                        }
                        break;

                    case NodeState.ResetCommunication:

                        result = m_nmtMaster.nodeResetCommunication(m_connectionOptions.ClientID);

                        if (result == OperationStatus.CANOPEN_OK)
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Reset communication command successfully sent to node {0}", m_connectionOptions.ClientID));
                        }
                        else
                        {
                            if (MessageReceived != null) MessageReceived(this, String.Format("Could not send reset communication command to node {0}", m_connectionOptions.ClientID));
                        }
                        break;

                    default:

                        result = OperationStatus.CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD;
                        break;

                }
            }

            return result;
        }

        /// <summary>
        /// Sends an EMCY message from the EMCY client
        /// </summary>
        /// <param name="emcyCode">Emergency error code</param>
        /// <param name="errorRegistry">Error register</param>
        /// <param name="additionalBitField">Manufacturer specific bit field</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SendEMCYMessage(UInt16 emcyCode, Byte errorRegistry,Byte[] additionalBitField)
        {
            // The connection is checked before the argument, so a disconnected client reports
            // not-connected even when the payload is bad.
            if ((m_connectionState & ConnectionState.EMCYClient) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            // The manufacturer field must be exactly 5 bytes. A null array throws here instead of
            // returning an error code.
            if (additionalBitField.Length != 5) return OperationStatus.CANOPEN_ARG_ERROR;

            return m_emcyClient.sendEmcyMessage(emcyCode, errorRegistry, additionalBitField);
        }

        /// <summary>
        /// Change the CANopen SDK Read Timeout
        /// </summary>
        /// <param name="timeout">New timeout in milliseconds</param> 
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetReadTimeout(UInt32 timeout)
        {
            // Each timeout setter applies only to a connected client SDO. Otherwise nothing
            // changes and not-connected is returned.
            if ((m_connectionState & ConnectionState.ClientSDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            m_sdoClient.setReadObjectTimeout(timeout);
            return OperationStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Change the CANopen SDK Write Timeout
        /// </summary>
        /// <param name="timeout">New timeout in milliseconds</param> 
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetWriteTimeout(UInt32 timeout)
        {
            if ((m_connectionState & ConnectionState.ClientSDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            m_sdoClient.setWriteObjectTimeout(timeout);

            return OperationStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Change the CANopen SDK Node Response Timeout
        /// </summary>
        /// <param name="timeout">New timeout in milliseconds</param> 
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus SetNodeResponseTimeout(UInt32 timeout)
        {
            if ((m_connectionState & ConnectionState.ClientSDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            m_sdoClient.setNodeResponseTimeout(timeout);

            return OperationStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out Boolean value)
        {
            // The local overloads read through the client SDO from node ClientID.
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out Byte value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out SByte value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out UInt16 value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out Int16 value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out UInt32 value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out Int32 value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a local CANopen object from the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(UInt16 index, Byte subIndex, out Byte[] value)
        {
            return ReadSDOData(m_connectionOptions.ClientID, index, subIndex, out value);
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out Boolean value)
        {
            // value stays at its default on any failure, so callers must check the returned
            // status.
            value = false;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                // The raw bytes come from the Byte[] overload, which pads them to at least 4 bytes
                // before conversion.
                value = (Boolean)SerializationHelper.Deserialize(tempValue, DataType.BOOLEAN);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out Byte value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (Byte)SerializationHelper.Deserialize(tempValue, DataType.UNSIGNED8);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out SByte value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (SByte)SerializationHelper.Deserialize(tempValue, DataType.INTEGER8);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out UInt16 value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (UInt16)SerializationHelper.Deserialize(tempValue, DataType.UNSIGNED16);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out Int16 value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (Int16)SerializationHelper.Deserialize(tempValue, DataType.INTEGER16);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out UInt32 value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (UInt32)SerializationHelper.Deserialize(tempValue, DataType.UNSIGNED32);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out Int32 value)
        {
            value = 0;

            var result = ReadSDOData(remoteNode, index, subIndex, out Byte[] tempValue);

            if (result == OperationStatus.CANOPEN_OK)
            {
                value = (Int32)SerializationHelper.Deserialize(tempValue, DataType.INTEGER32);
            }

            return result;
        }

        /// <summary>
        /// Read a remote CANopen object from a remote node 
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="value">Return the value of the CANopen</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus ReadSDOData(Byte remoteNode, UInt16 index, Byte subIndex, out Byte[] value)
        {
            if ((m_connectionState & ConnectionState.ClientSDO) == 0)
            {
                // On every failure path value is a non-null empty array, never null.
                value = new Byte[0];
                return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
            }


            // A single transfer may return at most 1024 bytes.
            Byte[] buffer = new Byte[1024];

            // The client is pointed at remoteNode only for this transfer and is returned to
            // ClientID below.
            m_sdoClient.connect(remoteNode);

            UInt32 error = 0, length = 0;

            // length reports how many bytes the node sent, and error receives the SDO abort code
            // used in the failure message.
            OperationStatus result = m_sdoClient.objectRead(index, subIndex, buffer, ref length, ref error);

            // A length beyond the buffer is turned into CANOPEN_APP_BUF_OUT_OF_RANGE, so the copy
            // below never overruns.
            if (result == OperationStatus.CANOPEN_OK && length > (UInt32)buffer.Length)
            {
                result = OperationStatus.CANOPEN_APP_BUF_OUT_OF_RANGE;
            }

            if (result == OperationStatus.CANOPEN_OK)
            {
                if (MessageReceived != null) MessageReceived(this, String.Format("Read from node {0} successful!", remoteNode));

                // The array is at least 4 bytes so the typed overloads always have enough bytes to
                // convert. For example, a 1-byte reply becomes a 4-byte array zero-padded after
                // the first byte.
                value = new byte[Math.Max(4, length)];
                Array.ConstrainedCopy(buffer, 0, value, 0, (int)length);
            }
            else
            {
                value = new byte[0];
                if (MessageReceived != null) MessageReceived(this, String.Format("Could not read from node {0}, index:{1}, sub:{2}, CANopen error: 0x{3:x8}", remoteNode, index, subIndex, error));
            }

            // The client goes back to ClientID on success and on failure alike.
            m_sdoClient.connect(m_connectionOptions.ClientID);

            return result;
        }

        /// <summary>
        /// Request a remote PDO SDK module to request a CANopen PDO from a remote node
        /// </summary>
        /// <param name="messageType">Tpe of PDO message</param>
        /// <param name="dataLength">Length of the data being written to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus RequestPDO(FunctionCode messageType, Byte dataLength)
        {
            // The identifier is ClientID plus the function code shifted left by 7. For example,
            // function code 3 with ClientID 5 gives 0x185.
            UInt32 id = m_connectionOptions.ClientID + ((uint)messageType << 7);

            return RequestPDOInternal(id, dataLength);
        }

        /// <summary>
        /// Request a remote PDO SDK module to request a CANopen PDO from a remote node
        /// </summary>
        /// <param name="nodeID">Node identifier of the remote node to request the data from</param>
        /// <param name="messageType">Tpe of PDO message</param>
        /// <param name="dataLength">Length of the data being written to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus RequestPDO(Byte nodeID, FunctionCode messageType, Byte dataLength)
        {
            UInt32 id = nodeID + ((uint)messageType << 7);

            return RequestPDOInternal(id, dataLength);
        }

        /// <summary>
        /// Request a remote PDO SDK module to request a CANopen PDO from a remote node
        /// </summary>
        /// <param name="canID">CAN message identifier of the remote node to request the data from</param>
        /// <param name="dataLength">Length of the data being written to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus RequestPDO(UInt32 canID, Byte dataLength)
        {
            return RequestPDOInternal(canID, dataLength);

        }

        private OperationStatus RequestPDOInternal(UInt32 canID, Byte dataLength)
        {
            if ((m_connectionState & ConnectionState.ReceivePDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            // Only identifiers from 0x100 to 0x580 are accepted. Anything outside returns
            // CANOPEN_OBJECT_MISSMATCH.
            if (canID > 0xFF && canID < 0x581)
            {
                // Bit 7 (0x80) must also be set. For example, 0x185 passes, while 0x205 returns
                // CANOPEN_NODE_ID_OUT_OF_RANGE.
                if ((canID & 0x0080) != 0)
                {
                    return m_pdoReceive.requestPDO(canID, dataLength);
                }
                else
                    return OperationStatus.CANOPEN_NODE_ID_OUT_OF_RANGE;
            }
            else
                return OperationStatus.CANOPEN_OBJECT_MISSMATCH;
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, Boolean data)
        {
            // The local overloads write through the client SDO to node ClientID.
            var value = SerializationHelper.Serialize(data, DataType.BOOLEAN);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, Byte data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED8);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, SByte data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER8);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, UInt16 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED16);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, Int16 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER16);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, UInt32 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED32);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, Int32 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER32);

            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, value);
        }

        /// <summary>
        /// Write a local CANopen object to the memory of the CANopen SDK server
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value of the CANopen SDK object</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(UInt16 index, Byte subIndex, Byte[] data)
        {
            return WriteSDOData(m_connectionOptions.ClientID, index, subIndex, data);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, Boolean data)
        {
            var value = SerializationHelper.Serialize(data, DataType.BOOLEAN);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex,Byte data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED8);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, SByte data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER8);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, UInt16 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED16);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, Int16 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER16);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, UInt32 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.UNSIGNED32);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, Int32 data)
        {
            var value = SerializationHelper.Serialize(data, DataType.INTEGER32);

            return WriteSDOData(remoteNode, index, subIndex, value);
        }

        /// <summary>
        /// Write a remote CANopen object to the remote node
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="data">New value to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WriteSDOData(Byte remoteNode, UInt16 index, Byte subIndex, Byte[] data)
        {
            if ((m_connectionState & ConnectionState.ClientSDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            // The client is pointed at remoteNode only for this transfer and is returned to
            // ClientID below.
            m_sdoClient.connect(remoteNode);

            // A null or empty payload is sent as a single zero byte, so the transfer always
            // carries at least one byte.
            if (data == null || data.Length== 0) data = new byte[1];

            UInt32 error = 0;

            OperationStatus result = m_sdoClient.objectWrite(index, subIndex, data, (UInt32)data.Length, ref error);

            if (result == OperationStatus.CANOPEN_OK)
            {
                if (MessageReceived != null) MessageReceived(this, String.Format("Write to node {0} successful!", remoteNode));
            }
            else
            {
                if (MessageReceived != null) MessageReceived(this, String.Format("Could not write to node {0}, Index:{1}, Sub:{2} CANopen error: 0x{3:x8}", remoteNode, index, subIndex, error));
            }

            // The client goes back to ClientID whatever the result.
            m_sdoClient.connect(m_connectionOptions.ClientID);

            return result;
        }

        /// <summary>
        /// Write a CANopen PDO message to the remote node
        /// </summary>
        /// <param name="messageType">Tpe of PDO message</param>
        /// <param name="data">Data to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WritePDOData(FunctionCode messageType, Byte[] data)
        {
            // This overload builds its identifier from PdoID, not ClientID. For example, function
            // code 4 with PdoID 2 gives 0x202.
            UInt32 id = m_connectionOptions.PdoID + ((uint)messageType << 7);

            return WritePDODataInternal(id, data);
        }

        /// <summary>
        /// Write a CANopen PDO message to the remote node
        /// </summary>
        /// <param name="nodeID">Node identifier of the remote node to write the data to</param>
        /// <param name="messageType">Tpe of PDO message</param>
        /// <param name="data">Data to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WritePDOData(Byte nodeID, FunctionCode messageType, Byte[] data)
        {
            UInt32 id = nodeID + ((uint)messageType << 7);

            return WritePDODataInternal(id, data);
        }

        /// <summary>
        /// Write a CANopen PDO message to the remote node
        /// </summary>
        /// <param name="canID">CAN message identifier of the remote node to write the data to</param>
        /// <param name="data">Data to write to the remote node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public OperationStatus WritePDOData(UInt32 canID, Byte[] data)
        {
            return WritePDODataInternal(canID, data);
        }

        private OperationStatus WritePDODataInternal(UInt32 canID, Byte[] data)
        {
            if ((m_connectionState & ConnectionState.TransmitPDO) == 0) return OperationStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;

            // The same 0x100 to 0x580 window applies as in RequestPDOInternal, but without the bit
            // 7 test.
            if (canID > 0xFF && canID < 0x581)
            {
                // The length must stay under 255 so it fits the Byte passed to setup. A null array
                // throws here.
                if (data.Length < 255)
                {
                    // The module is reconfigured with the new identifier and data before every
                    // transmit.
                    m_pdoTransmit.setup(canID, data, (Byte)data.Length);

                    return m_pdoTransmit.transmit();
                }
                else
                    return OperationStatus.CANOPEN_APP_BUF_OUT_OF_RANGE;
            }
            else
                return OperationStatus.CANOPEN_OBJECT_MISSMATCH;
        }
        #endregion
        /// <summary>
        /// Every instance uses the same shared dictionary, which the SDO attribute callback and
        /// SetHeartbeatMonitor read.
        /// </summary>
        ObjectDictionary m_objectDictionary = ObjectDictionary.Instance;

        #region Public delegate(s)

        /// <summary>
        /// Delegate used by the CANopen monitor SDK to call the the container application
        /// </summary>
        /// <param name="nodeID">Node identifier that receives the message</param>
        /// <param name="functionCode">CANopen function code of the message</param>
        /// <param name="data">Buffer containing the received CANopen message</param>
        /// <param name="flags">CAN message flags (extended, rtr, etc...)</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus CanHandler(object sender, UInt32 nodeID, Byte functionCode, Byte[] data, MessageFlag flags);

        /// <summary>
        /// Delegate used by the CANopen monitor EMCY server SDK to call the the container application
        /// </summary>
        /// <param name="nodeID">Node identifier of the node that sent the EMCY message</param>
        /// <param name="errorCode">Emergency error code of the node that sent the EMCY message</param>
        /// <param name="registerCode">Content of the object 0x1001 in the node that sent the EMCY message</param>
        /// <param name="manufactureBitField">Manufacturer specific bit-field</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus EMCYMessageHandler(object sender, Byte nodeID, UInt16 errorCode, Byte registerCode,Byte[] manufactureBitField);

        /// <summary>
        /// Delegate used by the CANopen SDK module to call the container application
        /// </summary>
        /// <param name="message">String containing the message</param>
        public delegate void MessageHandler(object sender, String message);

        /// <summary>
        /// Delegate used by the CANopen monitor NMT master SDK to call the the container application
        /// </summary>
        /// <param name="node_id">Node identifier of the changed node</param>
        /// <param name="state">Heartbeat state of the changed node</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus NMTMasterCommandHandler(object sender,Byte node_id, HeartBeatNodeState state);

        /// <summary>
        /// Delegate used by the CANopen monitor NMT slave SDK to call the the container application
        /// </summary>
        /// <param name="state">NMT state of the node sent by the NMT master</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus NMTSlaveCommandHandler(object sender, NodeState state);

        /// <summary>
        /// Delegate used by the CANopen receive PDO SDK to call the the container application
        /// </summary>
        /// <param name="nodeID">Node identifier that receives the message</param>
        /// <param name="functionCode">CANopen function code of the message</param>
        /// <param name="data">Buffer containing the received CANopen message</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus PDOHandler(object sender, UInt32 nodeID, Byte functionCode, Byte[] data);

        /// <summary>
        /// Delegate used by the CANopen monitor SDO server SDK to call the the container application
        /// </summary>  
        /// <param name="index">CANopen object index</param>
        /// <param name="subIndex">CANopen object subindex</param>
        /// <param name="data">Buffer to be filled with the data read from the object</param>
        /// <param name="dataLength">Length of the valid data in the buffer</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus SDOReadHandler(object sender, UInt16 index, Byte subIndex, [MarshalAs(UnmanagedType.LPArray,ArraySubType =UnmanagedType.U1,SizeParamIndex =3),System.Runtime.InteropServices.Out]Byte[] data, out UInt32 dataLength);

        /// <summary>
        /// Delegate used by the CANopen monitor SDO server SDK to call the the container application
        /// </summary>
        /// <param name="index">CANopen object index</param>
        /// <param name="subIndex">CANopen object subindex</param>
        /// <param name="data">Buffer containing the data being written to the hardware device</param>
        /// <returns>Returns the result of the transfer as a CANopen error code</returns> 
        public delegate OperationStatus SDOWriteHandler(object sender, UInt16 index, Byte subIndex, Byte[] data);

        #endregion
    }
}
