namespace CANOpenManager
{
    /// <summary>
    /// Couple of numbers allowed to use simultaneously in different node of one CAN network without corruption of data.
    /// A CAN identifier indicates the priority of that message, where an ID with a lower numerical value will have higher priority 
    /// and, thus, a localized or global collision due to arbitration is solved.
    /// </summary>
    public enum CANComponentPriority : byte
    {
        /// <summary>
        /// CANOpen Null.
        /// </summary>
        None                = 0x00,
        /// <summary>
        /// CANOpen Monitor.
        /// NMT Service Commands typically 0x000.
        /// </summary>
        Logging             = 0x01,
        /// <summary>
        /// NMT Service Commands.
        /// </summary>
        NMT_Service         = 0x02,
        /// <summary>
        /// NMT Service Used to Sync Data.
        /// </summary>
        SYNC_Service        = 0x03,
        /// <summary>
        /// NMT Service Can be used to produce a network emergency warning.
        /// </summary>
        EMCY_Service        = 0x04,
        /// <summary>
        /// NMT Service Used to synchronize network with a timestamp.
        /// </summary>
        TIME_Service        = 0x05,
        /// <summary>
        /// NMT Service General 8-byte used to send/receive process data.
        /// </summary>
        PDO                 = 0x06,
        /// <summary>
        /// Data transfer method for process data.
        /// </summary>
        SDO                 = 0x07,
        /// <summary>
        /// Monitor device status on network.
        /// </summary>
        NMT_ErrorControl    = 0x08,
    }
}
