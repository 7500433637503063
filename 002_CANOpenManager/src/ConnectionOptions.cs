using CANOpenManager.Components;

namespace CANOpenManager
{
    /// <summary>
    /// Stores all of the options that are required to
    /// create a new ActiveDevice for CANOpen communication
    /// </summary>
    public class ConnectionOptions
    {
        #region Constructor
        /// <summary>
        /// Creates a new ConnectionOptions object for use between the 
        /// CANOpenManager and the CAN hardware. This object does not specify
        /// PDO, EMCY and NMT IDs.
        /// </summary>
        /// <param name="channel">The pysical CAN hardware channel to be used for this connection.</param>
        /// <param name="bitrate">The bit rate for the CAN connection.</param>
        /// <param name="serverID">The ServerID used by this (the client) application.</param>
        /// <param name="clientID">The ClientID of the device being communicated with.</param>
        /// <param name="device">The CAN adapter being used.</param>
        /// <param name="objectDictionary">This managed applications object dictionary.</param>
        public ConnectionOptions(byte channel, BitRate bitrate, byte clientID, byte serverID, CANAdapter device, ObjectDictionary objectDictionary) : this(channel, bitrate, clientID, serverID, 0, 0, 0, device, objectDictionary) { }

        /// <summary>
        /// Creates a new ConnectionOptions object for use between the 
        /// CANOpenManager and the CAN hardware. This object does not specify
        /// a NMT ID or EMCY object.
        /// </summary>
        /// <param name="channel">The pysical CAN hardware channel to be used for this connection.</param>
        /// <param name="bitrate">The bit rate for the CAN connection.</param>
        /// <param name="serverID">The ServerID used by this (the client) application.</param>
        /// <param name="clientID">The ClientID of the device being communicated with.</param>
        /// <param name="pdoID">The Node-ID for the CANOpen PDO messages.</param>
        /// <param name="device">The CAN adapter being used.</param>
        /// <param name="objectDictionary">This managed applications object dictionary.</param>
        public ConnectionOptions(byte channel, BitRate bitrate, byte clientID, byte serverID, byte pdoID, CANAdapter device, ObjectDictionary objectDictionary) : this(channel, bitrate, clientID, serverID, pdoID, 0, 0, device, objectDictionary) { }

        /// <summary>
        /// Creates a new ConnectionOptions object for use between the 
        /// CANOpenManager and the CAN hardware. This constructor
        /// can be used without an impact on performance and manager 
        /// functionality as long as the EMCY is operating under default mode.
        /// </summary>
        /// <param name="channel">The pysical CAN hardware channel to be used for this connection.</param>
        /// <param name="bitrate">The bit rate for the CAN connection.</param>
        /// <param name="serverID">The ServerID used by this (the client) application.</param>
        /// <param name="clientID">The ClientID of the device being communicated with.</param>
        /// <param name="pdoID">The Node-ID for the CANOpen PDO messages.</param>
        /// <param name="nmtID">The Node-ID for the CANOpen NMT messages.</param>
        /// <param name="device">The CAN adapter being used.</param>
        /// <param name="objectDictionary">This managed applications object dictionary.</param>
        public ConnectionOptions(byte channel, BitRate bitrate, byte clientID, byte serverID, byte pdoID, byte nmtID, CANAdapter device, ObjectDictionary objectDictionary) : this(channel, bitrate, clientID, serverID, pdoID, nmtID, 0, device, objectDictionary) { }

        /// <summary>
        /// Creates a new ConnectionOptions object for use between the 
        /// CANOpenManager and the CAN hardware. 
        /// </summary>
        /// <param name="channel">The pysical CAN hardware channel to be used for this connection.</param>
        /// <param name="bitrate">The bit rate for the CAN connection.</param>
        /// <param name="serverID">The ServerID used by this (the client) application.</param>
        /// <param name="clientID">The ClientID of the device being communicated with.</param>
        /// <param name="pdoID">The Node-ID for the CANOpen PDO messages.</param>
        /// <param name="nmtID">The Node-ID for the CANOpen NMT messages.</param>
        /// <param name="emcyID">The Node-ID for the CANOpen EMCY messages.</param>
        /// <param name="device">The CAN adapter being used.</param>
        /// <param name="objectDictionary">This managed applications object dictionary.</param>
        public ConnectionOptions(byte channel, BitRate bitrate, byte clientID, byte serverID, byte pdoID, byte nmtID, byte emcyID, CANAdapter device, ObjectDictionary objectDictionary)
        {
            // Stores the values as given; none of them is checked here.
            m_channel = channel;
            m_bitrate = bitrate;
            // The serverID argument is stored as the SDO server node and clientID as the client
            // node, matching the ServerID and ClientID accessors.
            m_sdoServerNodeID = serverID;
            m_sdoClientNodeID = clientID;
            // The shorter constructors pass zero for each ID they leave out, so zero here means
            // the ID was not given.
            m_pdoID = pdoID;
            m_nmtID = nmtID;
            m_emcyID = emcyID;
            m_adapter = device;
            m_objectDictionary = objectDictionary;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the Channel used for the connection.
        /// </summary>
        public byte Channel
        {
            get { return m_channel; }
        }

        /// <summary>
        /// Gets the Bitrate used for the connection.
        /// </summary>
        public BitRate Bitrate
        {
            get { return m_bitrate; }
        }

        /// <summary>
        /// Gets the Server NodeID used for SDO connections.
        /// </summary>
        public byte ServerID
        {
            get { return m_sdoServerNodeID; }
        }

        /// <summary>
        /// Gets the Client NodeID used for SDO connections.
        /// </summary>
        public byte ClientID
        {
            get { return m_sdoClientNodeID; }
        }

        /// <summary>
        /// Gets the NodeID used for PDO connections.
        /// </summary>
        public byte PdoID
        {
            get { return m_pdoID; }
        }

        /// <summary>
        /// Gets the NodeID used for NMT connections;
        /// </summary>
        public byte NmtID
        {
            get { return m_nmtID; }
        }

        /// <summary>
        /// Gets the NodeID used for EMCY connections;
        /// </summary>
        public byte EmcyID
        {
            get { return m_emcyID; }
        }

        /// <summary>
        /// Gets the CANOpen adapter device used for connecting to the CAN hardware.
        /// </summary>
        public CANAdapter Device
        {
            get { return m_adapter; }
        }

        /// <summary>
        /// Gets the object dictionary for this device.
        /// </summary>
        public ObjectDictionary ObjectDictionary
        {
            get { return m_objectDictionary; }
        }
        #endregion

        #region Private Variables
        private byte m_channel;
        /// <summary>
        /// This initializer is always replaced by the constructor argument, because every
        /// constructor chains to the full one.
        /// </summary>
        private BitRate m_bitrate = BitRate.Rate_125KB;
        private byte m_sdoServerNodeID;
        private byte m_sdoClientNodeID;
        private byte m_pdoID;
        private byte m_nmtID;
        private byte m_emcyID;
        /// <summary>
        /// This default is likewise always replaced by the device argument.
        /// </summary>
        private CANAdapter m_adapter = CANAdapter.PCAN;
        private ObjectDictionary m_objectDictionary;
        #endregion
    }
}
