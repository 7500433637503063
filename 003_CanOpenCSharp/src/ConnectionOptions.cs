namespace CanOpenCSharp
{
    /// <summary>
    /// Connection options for a CAN interface
    /// </summary>
    public class ConnectionOptions
    {
        /// <summary>
        /// All settings are fixed when the object is built and there are no setters, so changing a
        /// setting means creating a new instance.
        /// </summary>
        private int m_channel;
        private int m_bitrate;
        private byte m_serverNodeID;
        private byte m_clientNodeID;
        private byte m_pdoID;

        private bool m_filterMessagesToNodeID;
        /// <summary>
        /// This default is never seen, because the only constructor always overwrites it with the
        /// device argument.
        /// </summary>
        private AdapterDevices m_adapter = AdapterDevices.PCAN;

        /// <summary>
        /// Creates a new ConnectionOptions object
        /// </summary>
        /// <param name="channel"> Channel </param>
        /// <param name="bitrate"> Bitrate </param>
        /// <param name="clientID"> Client ID to use (for TPDO CobId) </param>
        /// <param name="serverID"> Server ID to use (for RPDO CobId) </param>
        /// <param name="pdoID"> PDO ID to use </param>
        /// <param name="device"> Adapter device type </param>
        public ConnectionOptions(int channel, int bitrate, byte clientID, byte serverID, byte pdoID, AdapterDevices device, bool filterMessagesToNodeID = false) 
        {
            m_channel = channel;
            m_bitrate = bitrate;
            // clientID comes before serverID in the parameter list, so positional callers must
            // keep that order or the two IDs swap.
            m_serverNodeID = serverID;
            m_clientNodeID = clientID;
            m_pdoID = pdoID;
            m_adapter = device;
            m_filterMessagesToNodeID = filterMessagesToNodeID;
        }

        /// <summary> Get the channel </summary>
        public int Channel
        {
            get 
            { 
                return m_channel; 
            }
        }

        /// <summary> Get the bit rate </summary>
        public int Bitrate
        {
            get
            {
                return m_bitrate;
            }
        }

        /// <summary> Get the server ID </summary>
        public byte ServerID
        {
            get
            {
                return m_serverNodeID;
            }
        }

        /// <summary> Get the client ID </summary>
        public byte ClientID
        {
            get
            {
                return m_clientNodeID;
            }
        }

        /// <summary> Gets the PDO ID </summary>
        public byte PdoID
        {
            get
            {
                return m_pdoID;
            }
        }

        /// <summary> Gets the adapter device </summary>
        public AdapterDevices Device
        {
            get
            {
                return m_adapter;
            }
        }

        /// <summary> Gets whether messages should be filtered by node ID </summary>
        public bool FilterMessages
        {
            // Set only through the optional constructor argument, which defaults to false.
            get { return m_filterMessagesToNodeID; }
        }
    }

}
