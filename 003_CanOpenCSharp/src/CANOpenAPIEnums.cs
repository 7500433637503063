using System;
using System.Linq;

namespace CanOpenCSharp
{
   #region Exceptions Enum
   /// <summary>
   /// A list of errors that can occur from using the CanOpenAPI.
   /// </summary>
   public enum OperationStatus : int
   {
      /// <summary>
      /// The operations were successful.
      /// </summary>
      CANOPEN_OK = 0,

      /// <summary>
      /// The arguments where wrong (invalid e.g.).
      /// </summary>
      CANOPEN_ARG_ERROR = -1,

      /// <summary>
      /// A server received with this function code does not exist.
      /// </summary>
      CANOPEN_UNEXPECTED_SCS = -2,

      /// <summary>
      /// Unknown or invalid client command specifier.
      /// </summary>
      CANOPEN_UNEXPECTED_CCS = -3,

      /// <summary>
      /// Waiting time for a confirmation message exceeded.
      /// </summary>
      CANOPEN_TIMEOUT = -4,

      /// <summary>
      /// Message (COB) was not processed.
      /// </summary>
      CANOPEN_MSG_NOT_PROCESSED = -5,

      /// <summary>
      /// Toggle bit error ocurred.
      /// </summary>
      CANOPEN_TOGGLE = -6,

      /// <summary>
      /// Buffer size was too small.
      /// </summary>
      CANOPEN_BUFFER_TOO_SMALL = -7,

      /// <summary>
      /// Object index or subindex not match.
      /// </summary>
      CANOPEN_OBJECT_MISSMATCH = -8,

      /// <summary>
      /// Used application buffer was outside application range during segmentation.
      /// </summary>
      CANOPEN_APP_BUF_OUT_OF_RANGE = -9,

      /// <summary>
      /// Data exchnage aborted by remote node.
      /// </summary>
      CANOPEN_REMOTE_NODE_ABORT = -10,

      /// <summary>
      /// Out of memory in application.
      /// </summary>
      CANOPEN_OUT_OF_MEM = -11,

      /// <summary>
      /// Error defined in app layer.
      /// </summary>
      CANOPEN_ERR_DEFINED_BY_APPL = -12,

      /// <summary>
      /// Unknown or invalid command specifier.
      /// </summary>
      CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD = -13,

      /// <summary>
      /// An inconsitency in the internal state of the lib has been detected.
      /// </summary>
      CANOPEN_INTERNAL_STATE_ERROR = -14,

      /// <summary>
      /// The specified is out of range.
      /// </summary>
      CANOPEN_NODE_ID_OUT_OF_RANGE = -15,

      /// <summary>
      /// The CANLayer API could not be initialised.
      /// </summary>
      CANOPEN_CAN_LAYER_FAILED = -100,

      /// <summary>
      /// A Function of the CANLayer API failed.
      /// </summary>
      CANOPEN_ERROR_CAN_LAYER = -101,

      /// <summary>
      /// A buffer oveflow occured in the CAN card.
      /// </summary>
      CANOPEN_ERROR_CAN_LAYER_OVRFLOW = -102,

      /// <summary>
      /// A CAN hardware is connected.
      /// </summary>
      CANOPEN_ERROR_HW_CONNECTED = -103,

      /// <summary>
      /// The CAN hardware is not connected
      /// </summary>
      CANOPEN_ERROR_HW_NOT_CONNECTED = -104,

      /// <summary>
      /// A unknown error on PC driver level was indicated by the driver call.
      /// </summary>
      CANOPEN_ERROR_HW_UNDEFINED = -105,

      /// <summary>
      /// A function of the pc card driver failed.
      /// </summary>
      CANOPEN_ERROR_DRIVER = -106,

      /// <summary>
      /// All CAN interfaces are occupied.
      /// </summary>
      CANOPEN_OUT_OF_CAN_INTERFACES = -107,

      /// <summary>
      /// The selected baurdate is unsupported.
      /// </summary>
      CANOPEN_UNSUPPORTED_BITRATE = -108,

      /// <summary>
      /// The can interface contains no message.
      /// </summary>
      CANOPEN_ERROR_NO_MESSAGE = -109,

      /// <summary>
      /// CANOpen is not yet implemtend for this hardware.
      /// </summary>
      CANOPEN_ERROR_NOT_IMPLEMENTED = -110,

      /// <summary>
      /// The specified EDS/DCF file could not be found.
      /// </summary>
      CANOPEN_ERROR_FILE_NOT_FOUND = -111,

      /// <summary>
      /// The node is not configured by an EDS/DCF.
      /// </summary>
      CANOPEN_ERROR_NOT_EDS_DCF_CONFIGURED = -112,

      /// <summary>
      /// There is an asnchronous (nonblocking) transfer in progress.
      /// </summary>
      CANOPEN_ASYNC_TRANSFER = -113,

      /// <summary>
      /// There could be no new asynchronous (nonblocking) transfer started.
      /// </summary>
      CANOPEN_ERROR_ASYNC_TRANSFER_ENABLED = -114,

      /// <summary>
      /// An error occured.
      /// </summary>
      CANOPEN_ERROR = -255
   }

   /// <summary>
   /// The list of various adapter drivers being used by the CAN Layer API.
   /// </summary>
   public enum AdapterDevices : int
   {
      /// <summary>
      /// Identifies the EMS Adapter driver.
      /// </summary>
      EMS = 1,

      /// <summary>
      /// Identifies the Ixxat Adapter driver.
      /// </summary>
      IXXAT = 2,

      /// <summary>
      /// Identifies the Castor Adapter driver.
      /// </summary>
      CASTOR = 6,

      /// <summary>
      /// Identifies the Pcan Adapter driver.
      /// </summary>
      PCAN = 7
   }
   #endregion

   #region Bit-Rates
   /// <summary>
   /// A list of predefined bit-rates that can be used with the CanOpen API.
   /// </summary>
   public enum BitRate : int
   {
      /// <summary>
      /// Defines a 1Mbit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("1 mBit/s")]
      Rate_1MB = 1000000,

      /// <summary>
      /// Defines a 800kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("800 kBit/s")]
      Rate_800KB = 800000,

      /// <summary>
      /// Defines a 500kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("500 kBit/s")]
      Rate_500KB = 500000,

      /// <summary>
      /// Defines a 250kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("250 kBit/s")]
      Rate_250KB = 250000,

      /// <summary>
      /// Defines a 125kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("125 kBit/s")]
      Rate_125KB = 125000,

      /// <summary>
      /// Defines a 100kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("100 kBit/s")]
      Rate_100KB = 100000,

      /// <summary>
      /// Defines a 50kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("50 kBit/s")]
      Rate_50KB = 50000,

      /// <summary>
      /// Defines a 20kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("20 kBit/s")]
      Rate_20KB = 20000,

      /// <summary>
      /// Defines a 10kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("10 kBit/s")]
      Rate_10KB = 10000,

      /// <summary>
      /// Defines a 5kBit/s Rate.
      /// </summary>
      [System.ComponentModel.Description("5 kBit/s")]
      Rate_5KB = 5000,
   }
   #endregion

   #region CANMessage
   /// <summary>
   /// Represents a list of message flags.
   /// </summary>
   [Flags]
   public enum MessageFlag : int
   {
      /// <summary>
      /// Message with no flags.
      /// </summary>
      NONE = 0,

      /// <summary>
      /// Message is a remote transmit request.
      /// </summary>
      RTR = 1,

      /// <summary>
      /// Message is extended.
      /// </summary>
      EXT = 2
   }
   #endregion

   #region Node Enums
   /// <summary>
   /// Represents a list of fuctions codes associated with 
   /// the predefind connection set of a CanOpen Master.
   /// </summary>
   public enum FunctionCode : uint
   {
      /// <summary>
      /// The fucntion code used for NMT commands.
      /// </summary>
      NMT = 0,

      /// <summary>
      /// The function code used for SYNC command.
      /// </summary>
      SYNC = 0x1,

      /// <summary>
      /// The function code used for TIME command.
      /// </summary>
      TIME = 0x2,

      /// <summary>
      /// The function code used for EMCY command.
      /// </summary>
      EMCY = 0x1,

      /// <summary>
      /// The function code used for PD01 Transmit command.
      /// </summary>
      PDO1_Tx = 0x3,

      /// <summary>
      /// The function code used for PD01 Receive command.
      /// </summary>
      PDO1_Rx = 0x4,

      /// <summary>
      /// The function code used for PD02 Transmit command.
      /// </summary>
      PDO2_Tx = 0x5,

      /// <summary>
      /// The function code used for PD02 Receive command.
      /// </summary>
      PDO2_Rx = 0x6,

      /// <summary>
      /// The function code used for PD03 Transmit command.
      /// </summary>
      PDO3_Tx = 0x7,

      /// <summary>
      /// The function code used for PD03 Receive command.
      /// </summary>
      PDO3_Rx = 0x8,

      /// <summary>
      /// The function code used for PD04 Transmit command.
      /// </summary>
      PDO4_Tx = 0x9,

      /// <summary>
      /// The function code used for PD04 Receive command.
      /// </summary>
      PDO4_Rx = 0xA,

      /// <summary>
      /// The function code used for SDO Transmit command.
      /// </summary>
      SDO_Tx = 0xB,

      /// <summary>
      /// The function code used for SDO Receive command.
      /// </summary>
      SDO_Rx = 0xC,

      /// <summary>
      /// The function code used for NMT Error command.
      /// </summary>
      NMT_ERROR = 0xE
   }

   /// <summary>
   /// A list of states that a CanOpen node can have.
   /// </summary>
   public enum HeartBeatNodeState : int
   {
      /// <summary>
      /// The node has regained it's connection and its boot up.
      /// </summary>
      BootUp = 0,

      /// <summary>
      /// The node is in a stopped state.
      /// </summary>
      Stopped = 4,

      /// <summary>
      /// The node is in an operational state.
      /// </summary>
      Operational = 5,

      /// <summary>
      /// The node is in a preoperational state.
      /// </summary>
      PreOperational = 127,

      /// <summary>
      /// The node is in an undefined state.
      /// </summary>
      Undefined = -1
   }

   /// <summary>
   /// A list of states for a CanOpen node.
   /// </summary>
   public enum NodeState : int
   {
      /// <summary>
      /// Represents a Preoperational state for a CanOpen node.
      /// </summary>
      [System.ComponentModel.Description("Preoperational")]
      PreOperational = 128,

      /// <summary>
      /// Represents an Operational state for a CanOpen node.
      /// </summary>
      [System.ComponentModel.Description("Operational")]
      Operational = 1,

      /// <summary>
      /// Represents a Stopped state for a CanOpen node.
      /// </summary>
      [System.ComponentModel.Description("Stopped")]
      Stopped = 2,

      /// <summary>
      /// Represents a full node reset command for a CanOpen master.
      /// </summary>
      [System.ComponentModel.Description("Reset")]
      Reset = 129,

      /// <summary>
      /// Represents a communications node reset command for a CanOpen master.
      /// </summary>
      [System.ComponentModel.Description("Reset Communications")]
      ResetCommunication = 130
   }
   #endregion
}
