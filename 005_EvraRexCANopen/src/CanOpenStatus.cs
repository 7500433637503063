using System;

///
/// Definitions of return values etc. from interface wrapper
///
namespace EvraRex.CANopen
{
    /// <summary>
    /// Values are cast directly from native return codes, so each number must match the native
    /// library exactly.
    /// </summary>
    public enum CanOpenStatus
    {
        /// Success
        CANOPEN_OK = 0,
        /// Argument invalid
        CANOPEN_ARG_ERROR = -1,
        /// No server command specifier
        CANOPEN_UNEXPECTED_SCS = -2,
        /// No client command specifier
        CANOPEN_UNEXPECTED_CCS = -3,
        /// No response within specified timeout
        CANOPEN_TIMEOUT = -4,
        /// No response after CAN transmission
        CANOPEN_MSG_NOT_PROCESSED = -5,
        /// Toggle bit fail in SDO block upload
        CANOPEN_TOGGLE = -6,
        /// CANopenDataSize () to small - not enough space
        CANOPEN_BUFFER_TOO_SMALL = -7,
        /// SDO Multiplexer does not match Object being transferred
        CANOPEN_OBJECT_MISSMATCH = -8,
        /// Application buffer can not hold the data transfer
        CANOPEN_APP_BUF_OUT_OF_RANGE = -9,
        /// Remote node aborted the transfer, or corrupt network data and lost sync
        CANOPEN_REMOTE_NODE_ABORT = -10,
        /// Could not allocate memory
        CANOPEN_OUT_OF_MEM = -11,
        /// Error defined by the application
        CANOPEN_ERR_DEFINED_BY_APPL = -12,
        /// Command specifier unknown/invalid (SDO abort code).
        CANOPEN_CMD_SPEC_UNKNOWN_OR_INVALLD = -13,
        /// The internal state machine have entered an unknown state
        CANOPEN_INTERNAL_STATE_ERROR = -14,
        /// CANopen node id out of range
        CANOPEN_NODE_ID_OUT_OF_RANGE = -15,
        /// CANopen CAN layer initialization error
        CANOPEN_CAN_LAYER_FAILED = -100,
        /// Error in the CAN layer, \see NMT_Master::handleReceivedData can make this error more specific
        CANOPEN_ERROR_CAN_LAYER = -101,
        /// Receive message overflow (can't really have one if you get the error..)
        CANOPEN_ERROR_CAN_LAYER_OVRFLOW = -102,
        /// Someone has already connected previously
        CANOPEN_ERROR_HW_CONNECTED = -103,
        /// CANopen hardware not CAN_connected yet
        CANOPEN_ERROR_HW_NOT_CONNECTED = -104,
        /// Undefined CAN hardware adapter type
        CANOPEN_ERROR_HW_UNDEFINED = -105,
        /// Please look in the manual for your CAN device how to implement this error state
        CANOPEN_ERROR_DRIVER = -106,
        /// No free CAN interfaces (adapters). Close one of the interfaces you have opened.	
        CANOPEN_OUT_OF_CAN_INTERFACES = -107,
        /// Must be 1M, 500k, 250k, 125k, 100k, 50k or 20k. See CanOpen::hardwareConnect
        CANOPEN_UNSUPPORTED_BITRATE = -108,
        /// No milliseconds left and no CAN message received, or could not find file ("NO" or "NO_SUCH")
        CANOPEN_ERROR_NO_MESSAGE = -109,
        /// Not implemented in the library yet
        CANOPEN_ERROR_NOT_IMPLEMENTED = -110,
        /// File not found
        CANOPEN_ERROR_FILE_NOT_FOUND = -111,
        /// No EDS / DCF configured
        CANOPEN_ERROR_NOT_EDS_DCF_CONFIGURED = -112,
        /// Asynchronous SDO transferr ongoing
        CANOPEN_ASYNC_TRANSFER = -113,
        /// Asynchronous SDO transferr already enabled
        CANOPEN_ERROR_ASYNC_TRANSFER_ENABLED = -114,
        /// Error see CanOpen::setLastError and CanOpen::getLastError		
        CANOPEN_ERROR = -255
    }
}
