using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace CANOpenManager
{
    /// <summary>
    /// Bit rate of CAN device.
    /// </summary>
    public enum BitRate
    {
        /// <summary>
        /// 1 mBit/s.
        /// </summary>
        [Description("1 mBit/s")]
        Rate_1MB = 1000000,

        /// <summary>
        /// 800 kBit/s.
        /// </summary>
        [Description("800 kBit/s")]
        Rate_800KB = 800000,

        /// <summary>
        /// 500 kBit/s.
        /// </summary>
        [Description("500 kBit/s")]
        Rate_500KB = 500000,
        /// <summary>
        /// 250 kBit/s.
        /// </summary>
        [Description("250 kBit/s")]
        Rate_250KB = 250000,
        /// <summary>
        /// 125 kBit/s.
        /// </summary>
        [Description("125 kBit/s")]
        Rate_125KB = 125000,
        /// <summary>
        /// 100 kBit/s.
        /// </summary>
        [Description("100 kBit/s")]
        Rate_100KB = 100000,
        /// <summary>
        /// 50 kBit/s.
        /// </summary>
        [Description("50 kBit/s")]
        Rate_50KB = 50000,
        /// <summary>
        /// 20 kBit/s.
        /// </summary>
        [Description("20 kBit/s")]
        Rate_20KB = 20000,
        /// <summary>
        /// 10 kBit/s.
        /// </summary>
        [Description("10 kBit/s")]
        Rate_10KB = 10000,
        /// <summary>
        /// 5 kBit/s.
        /// </summary>
        [Description("5 kBit/s")]
        Rate_5KB = 5000,
    }
    /// <summary>
    /// CANopen connection states.
    /// </summary>
    [Flags]
    public enum ConnectionState
    {
        /// <summary>
        /// No state, neutral set.
        /// </summary>
        None = 0,
        /// <summary>
        /// CANOpen Monitor, capture all traffic.
        /// </summary>
        Monitor = 0x0001,
        /// <summary>
        /// Emergency consumer.
        /// </summary>
        EmcyClient = 0x0002,
        /// <summary>
        /// Emergency producer.
        /// </summary>
        EmcyServer = 0x0004,
        /// <summary>
        /// Network Managment (NMT) master.
        /// </summary>
        NMTMaster = 0x0008,
        /// <summary>
        /// Network Managment (NMT) slave.
        /// </summary>
        NMTSlave = 0x0010,
        /// <summary>
        /// Proccess Data Object (PDO) receive (slave), no command specifier.
        /// </summary>
        PDOReceiver = 0x0020,
        /// <summary>
        /// Proccess Data Object (PDO) transmit (slave), no command specifier.
        /// </summary>
        PDOTransmitter = 0x0040,
        /// <summary>
        /// Service Data Object (SDO) client, command speficer in request frame.
        /// </summary>
        SDOClient = 0x0080,
        /// <summary>
        /// Service Data Object (SDO) server, acknowledge of prompted client.
        /// </summary>
        SDOServer = 0x0100,
        /// <summary>
        /// Sync producer, issues sync request.
        /// </summary>
        SyncProducer = 0x0200,
        /// <summary>
        /// Sync receiver, listens for upcoming sync messages.
        /// </summary>
        SyncReceiver = 0x0400,
        /// <summary>
        /// Issues time stamps, synthronize network to clock.
        /// </summary>
        TimeProducer = 0x0800,
        /// <summary>
        /// Receive time stamps, used to verify timing within network.
        /// </summary>
        TimeReceiver = 0x1000,
        /// <summary>
        /// All states, neutral set.
        /// </summary>
        All = 0x1fff
    }
    /// <summary>
    /// Write/Read access values for Object Dictionary access.
    /// </summary>
    [Flags]
    public enum Access
    {
        /// <summary>
        /// Least significant bit read onlt.
        /// </summary>
        READ = 0x01,
        /// <summary>
        /// Second least significant bit write only.
        /// </summary>
        WRITE = 0x02,
        /// <summary>
        /// Least and second least significant bits for read & write.
        /// </summary>
        READ_WRITE = READ | WRITE,
        /// <summary>
        /// Must use character data in the catagory location.
        /// </summary>
        CONST = READ | 0x04
    }
    /// <summary>
    /// CAN specific connection type.
    /// </summary>
    public enum CANAdapter
    {
        /// <summary>
        /// Default connection, depends on with adapter is selected in the config.
        /// </summary>
        DEFAULT = 0,
        /// <summary>
        /// Peak System (Montreal, Quebec, Canada).
        /// </summary>
        PCAN = 1,
        /// <summary>
        /// Embedded Solutions (Richardson, Texas, USA).
        /// </summary>
        EMS = 2,
        /// <summary>
        /// Ixxat (Ravensburg, Geramny).
        /// </summary>
        IXXAT = 3,
        /// <summary>
        /// Castor (Ontario, Canada).
        /// </summary>
        CASTOR = 4,
        /// <summary>
        /// Kvaser (Molndal, Sweden).
        /// </summary>
        Kvaser = 5
    }
    /// <summary>
    /// Definitions of catagories, should be placed in column of EDS/DCF file.
    /// </summary>
    public enum Category
    {
        /// <summary>
        /// This object is hidden from the OD.
        /// </summary>
        HIDDEN = 0,
        /// <summary>
        /// This object is mandatory for basic CANopen behavior.
        /// </summary>
        MANDATORY = 1,
        /// <summary>
        /// This object is optional to implement and not required.
        /// </summary>
        OPTIONAL = 2,
        /// <summary>
        /// This object is manufacturer specific.
        /// </summary>
        MANUFACTURER = 3
    }
    /// <summary>
    /// CAN message frame type.
    /// </summary>
    [Flags]
    public enum CANMessageType : uint
    {
		/// <summary>
		/// Standard Frame (without extended ID)
		/// </summary>
		Standard = 0x00,
		/// <summary>
		/// Remote Transmission Request Frame with ID Extension
		/// </summary>
		RTR = 0x01,   // Remote Transmission Request Frame with ID Extension
        /// <summary>
        /// CAN-2.0B extended data Frame with ID Extension
        /// </summary>
        EXT = 0x02    // CAN-2.0B extended data Frame with ID Extension
	}
    /// <summary>
    /// Return value of API.
    /// </summary>
    public enum CANOpenStatus
    {
        #region Normal/OK status
        /// <summary>
        /// Process/Command executed correctly.
        /// </summary>
        [ExtendedDescription(
            "Process/Command executed correctly.", 
            "No error detected in operation."
        )]
        CANOPEN_OK = 0,
        #endregion

        #region "Normal" Errors
        /// <summary>
        /// Argument provided to application was incorrect to complete operation.
        /// </summary>
        [ExtendedDescription(
            "Argument provided to application was incorrect to complete operation." 
        )]
        CANOPEN_ARG_ERROR = -1,
        /// <summary>
        /// Server Command Specifier byte in CAN message layer incorrect.
        /// </summary>
        [ExtendedDescription(
            "Server Command Specifier byte in CAN message layer incorrect", 
            "Valid server command specifier (SCS) values include: " +
            "0: upload segment response, " +
            "1: download segment response, " +
            "2: initiate upload response, " +
            "3: initiate download response, " +
            "5: block download, " + 
            "6: block upload." 
        )]
        CANOPEN_UNEXPECTED_SCS = -2,             
        /// <summary>
        /// Client Command Specifier byte in CAN message layer incorrect.
        /// </summary>
        [ExtendedDescription( 
            "Client Command Specifier byte in CAN message layer incorrect", 
            "Valid client command specifier (SCS) values include: " +
            "0: download segment request, " +
            "1: initiate download request, " +
            "2: initiate upload request, " +
            "3: upload segment request, " +
            "5: block upload, " + 
            "6: block download."
        )]
        CANOPEN_UNEXPECTED_CCS = -3,
        /// <summary>
        /// Read/Write operation exceeded timeout value.
        /// </summary>
        [ExtendedDescription( "Read/Write operation exceeded timeout value.",
            "Request assistance from application engineer " +
            "to modify the timeout if needed for slower " +
            "connection speeds." 
        )]
        CANOPEN_TIMEOUT = -4,
        /// <summary>
        /// Message was not processed or was not supported by provided type.
        /// </summary>
        [ExtendedDescription( 
            "Message was not processed or was not " +
            "supported by provided type.",
            "Please make sure that the format of this data and " +
            "it's meaning is known by the producer and consumer(s)." 
        )]
        CANOPEN_MSG_NOT_PROCESSED = -5,
        /// <summary>
        /// Segmented/Block transfer toggle bit was not set correctly.
        /// </summary>
        [ExtendedDescription( 
             "Segmented/Block transfer toggle bit was not " +
             "set correctly or frame was out-of-order." 
        )]
        CANOPEN_TOGGLE = -6,
        /// <summary>
        /// Data transfer exceeded internal buffer size.
        /// </summary>
        [ExtendedDescription( 
            "Data transfer exceeded internal buffer size." 
        )]
        CANOPEN_BUFFER_TOO_SMALL = -7,
        /// <summary>
        /// Object Dictionary Index or SubIndex not found or data type mis-match.
        /// </summary>
        [ExtendedDescription( 
            "Object Dictionary Index or SubIndex not " +
            "found or data type not consistent." 
        )]
        CANOPEN_OBJECT_MISSMATCH = -8,
        /// <summary>
        /// Data type exceeded byte array bounds.
        /// </summary>
        [ExtendedDescription( 
            "Data type exceeded byte array bounds." 
        )]
        CANOPEN_APP_BUF_OUT_OF_RANGE = -9,
        /// <summary>
        /// Data transfer aborted by server.
        /// </summary>
        [ExtendedDescription( 
            "Data transfer aborted by server.",
            "Suggested reasons for why this occurred: " +
            "1. Index or subindex does not exist, " +
            "2. Operation type is not valid for that index " +
            "(e.g. writing to a read-only index), " + 
            "3. Data length exceeds transfer type." 
        )]
        CANOPEN_REMOTE_NODE_ABORT = -10,
        /// <summary>
        /// Application or Object Database out of memory.
        /// </summary>
        [ExtendedDescription( 
            "Application or Object Database out of memory.",
            "Request assistance from application engineer if " +
            "increase in transfer limit is needed." 
         )]
        CANOPEN_OUT_OF_MEM = -11,
        /// <summary>
        /// General Error.
        /// </summary>
        [ExtendedDescription( 
            "General Error." ,
            "See application documentation for more information."
        )]
        CANOPEN_ERR_DEFINED_BY_APPL = -12,
        /// <summary>
        /// Command specifier byte was out of range.
        /// </summary>
        [ExtendedDescription( 
            "COB-ID not supported or out-of-range."
        )]
        CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD = -13,
        /// <summary>
        /// Internal library state was corrupted.
        /// </summary>
        [ExtendedDescription(
            "Application internal state error.",
             "Please contact application engineer." 
        )]
        CANOPEN_INTERNAL_STATE_ERROR = -14,
        /// <summary>
        /// Node Id was out of range.
        /// </summary>
        [ExtendedDescription( 
            "Node ID not found on network",
             "The Node ID must be in the range from 1 to 127, " + 
             "(0 (zero) not allowed)."
        )]
        CANOPEN_NODE_ID_OUT_OF_RANGE = -15,
        /// <summary>
        /// License key in application or hardware malformed.
        /// </summary>
        [ExtendedDescription(
            "Application or hardware license incorrect " +
            "or malformed." 
        )]
        CANOPEN_LICENSE_KEY_FAILED = -16,
        /// <summary>
        /// License file in application or hardware missing.
        /// </summary>
        [ExtendedDescription( 
            "Application or hardware license not found.",
            "Conform location of file on disk."
        )]
        CANOPEN_LICENSE_FILE_NOT_FOUND = -17,
        /// <summary>
        /// EDS or DCF file not found on disk.
        /// </summary>
        [ExtendedDescription( 
            "EDS/DCF file not found.", "Conform location of file on disk." 
        )]
        CANOPEN_EDS_DCF_FILE_NOT_FOUND = -18,
        #endregion

        #region Hardware/Low-level Errors 
        /// <summary>
        /// General failure to read/write/init frame over CAN.
        /// </summary>
        [ExtendedDescription( 
            "CAN Layer Read/Write operation failure. " +
            "Possibly hardware driver error." 
        )]
        CANOPEN_CAN_LAYER_FAILED = -100,
        /// <summary>
        /// System under test disconnected or not enabled.
        /// </summary>
        [ExtendedDescription( 
            "Unable to connect to software driver or hardware " +
             "device. Communication lost." 
        )]
        CANOPEN_ERROR_CAN_LAYER = -101,
        /// <summary>
        /// API drive fast writes in queue, interfaces loose records
        /// dues to internal queue full. 
        /// </summary>
        [ExtendedDescription("Hardware send/receive buffer o" +
            "verflow, requires Reset on hardware.")]
        CANOPEN_ERROR_CAN_LAYER_OVRFLOW = -102,
        /// <summary>
        /// Open called when API has previous hardware handle.
        /// </summary>
        [ExtendedDescription("Connection is already " +
                            "established when additional " +
                            "connection request was made.")]
        CANOPEN_ERROR_HW_CONNECTED = -103,
        /// <summary>
        /// Hardware not connected to computer or off.
        /// </summary>
        [ExtendedDescription("Hardware not connected or found " +
                            "when trying to send/receive frames.")]
        CANOPEN_ERROR_HW_NOT_CONNECTED = -104,
        /// <summary>
        /// No hardware detected by software driver.
        /// </summary>
        [ExtendedDescription("No hardware found that supports CAN traffic.")]
        CANOPEN_ERROR_HW_UNDEFINED = -105,
        /// <summary>
        /// Hardware driver not found on computer.
        /// </summary>
        [ExtendedDescription("Hardware device drive not " +
                                "found or version conflict.")]
        CANOPEN_ERROR_DRIVER = -106,
        /// <summary>
        /// Cannot open another connection, max reached.
        /// </summary>
        [ExtendedDescription("Request for CAN Interface exceeded internal limit.")]
        CANOPEN_OUT_OF_CAN_INTERFACES = -107,
        /// <summary>
        /// Unsupported buadrate for the corresponding interface and adapter.
        /// </summary>
        [ExtendedDescription("Bit rate unsupported by device.", "Please selected bit rate supported by device.")]
        CANOPEN_UNSUPPORTED_BITRATE = -108,

        /// <summary>
        /// No message was ready in the API queue to be processed.
        /// </summary>
        [ExtendedDescription("No message found in receive queue.")]
        CANOPEN_ERROR_NO_MESSAGE = -109,
        /// <summary>
        /// API or driver does not support the operation type.
        /// </summary>
        [ExtendedDescription("Functionality not supported/implemented by software/hardware.",
            "Please contact application engineer.")]
        CANOPEN_ERROR_NOT_IMPLEMENTED = -110,
        /// <summary>
        /// File not found on disk.
        /// </summary>
        [ExtendedDescription("File not found on disk.", 
            "Conform location of file on disk.")]
        CANOPEN_ERROR_FILE_NOT_FOUND = -111,
        /// <summary>
        /// EDS/DCF not configured or received.
        /// </summary>
        [ExtendedDescription("EDS/DCF not configured or received.", 
            "Confirm location and receipt of file.")]
        CANOPEN_ERROR_NOT_EDS_DCF_CONFIGURED = -112,
        /// <summary>
        /// An asynchronous transfer operation is in progress, 
        /// additional request aborted.
        /// </summary>
        [ExtendedDescription("Async transfer in progress. Additional requests aborted.",
            "Please reattempt transfer operation after all Async operations are complete.")]
        CANOPEN_ASYNC_TRANSFER = -113,
        /// <summary>
        /// Asynchronous request operation did not occur because asynchronous 
        /// was declined by the application.
        /// </summary>
        [ExtendedDescription("Requested Async transfer when not enabled or supported.",
            "Please reattempt transfer operation as a synchronous operation.")]
        CANOPEN_ERROR_ASYNC_TRANSFER_ENABLED = -114,
        #endregion

        #region Unclassified Errors
        /// <summary>
        /// Undefined general error of API. Please contact application engineer. 
        /// (e.g. Internal Exception).
        /// </summary>
        [ExtendedDescription("General/Undefined error.",
            "Please contact a application engineer.")]
        CANOPEN_ERROR = -255
        #endregion
    }
}
