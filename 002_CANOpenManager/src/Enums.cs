using System;
using System.ComponentModel;

namespace CANOpenManager
{
    /// <summary>
    /// Represents the Object Codes used for indication of the object type, as defined by CiA 301.
    /// </summary>
    public enum ObjectCode : byte
    {
        /// <summary>
        /// Numeric values are the CiA 301 object codes as read from or written to OD files, so they
        /// must not be renumbered; codes 1, 3 and 4 have no member.
        /// </summary>
        NULL = 0x00,
        DOMAIN = 0x02,
        DEFTYPE = 0x05,
        DEFSTRUCT = 0x06,
        VAR = 0x07,
        ARRAY = 0x08,
        RECORD = 0x09
    }

    /// <summary>
    /// Represents the data type as defined by CiA 301.
    /// </summary>
    public enum DataType : ushort
    {
        /// <summary>
        /// Values are the CiA 301 data type indices, which are also the object indices of the type
        /// definitions; gaps such as 0x000E and 0x0017 have no member.
        /// </summary>
        BOOLEAN = 0x0001,
        INTEGER8 = 0x0002,
        INTEGER16 = 0x0003,
        INTEGER32 = 0x0004,
        UNSIGNED8 = 0x0005,
        UNSIGNED16 = 0x0006,
        UNSIGNED32 = 0x0007,
        REAL32 = 0x0008,
        VISIBLE_STRING = 0x0009,
        OCTET_STRING = 0x000A,
        UNICODE_STRING = 0x000B,
        TIME_OF_DAY = 0x000C,
        TIME_DIFFERENCE = 0x000D,
        DOMAIN = 0x000F,
        INTEGER24 = 0x0010,
        REAL64 = 0x0011,
        INTEGER40 = 0x0012,
        INTEGER48 = 0x0013,
        INTEGER56 = 0x0014,
        INTEGER64 = 0x0015,
        UNSIGNED24 = 0x0016,
        UNSIGNED40 = 0x0018,
        UNSIGNED48 = 0x0019,
        UNSIGNED56 = 0x001A,
        UNSIGNED64 = 0x001B,
        PDO_COMMUNICATION_PARAMETER = 0x0020,
        PDO_MAPPING = 0x0021,
        SDO_PARAMETER = 0x0022,
        IDENTITY = 0x0023,
        /// <summary>
        /// NULL uses 0xFFFF, outside the defined index range, so it cannot collide with a real data
        /// type index.
        /// </summary>
        NULL = 0xFFFF
    }

    /// <summary>
    /// NONE is the default value of this enum, so an entry whose mapping option is never set reads
    /// as not mappable.
    /// </summary>
    public enum PDOMappingOption
    {
        NONE,
        OPTIONAL,
        DEFAULT,
        TPDO,
        RPDO
    }

    /// <summary>
    /// Represents how the PDO mapping is managed.
    /// </summary>
    public enum PDOMappingMethod
    {
        /// <summary>
        /// The PDO is mapped accordingly to a ODF configuration file.
        /// </summary>
        UserDefined,

        /// <summary>
        /// The PDO is mapped at an application level. If the operation of the PDO is a receive type, then a receive/write event is triggered to the application whenever a message is received.
        /// If the PDO operation is a transmit type, then the application must fill-up/write the PDO memory before its transmission process.
        /// </summary>
        Static,

        /// <summary>
        /// The PDO is mapped on the fly by the CANOpen Manager. The mapping parameter configures the SubIndexes that will be transmitted.
        /// </summary>
        Dynamic
    }

    /// <summary>
    /// Represents the possible node states of a CANOpen node as defined by CiA 301.
    /// </summary>
    public enum NMTNodeState : sbyte
    {
		/// <summary>
		/// The underlying type is sbyte so that Undefined can be -1, a value no node state can
		/// take.
		/// </summary>
		[Description("Unknown or uninitialized state")]
		Undefined           = -1,

		/// <summary>
		/// BootUp shares the Undefined description text, so a description lookup cannot tell these
		/// two states apart.
		/// </summary>
		[Description("Unknown or uninitialized state")]
        BootUp              = 0,

		[Description("Stopped")]
		Stopped             = 0x04,

		[Description("Operational")]
		Operational         = 0x05,

		/// <summary>
		/// 0x7F does not fit a signed byte if extended past 127, so the sbyte underlying type
		/// limits any new state value to 0x7F at most.
		/// </summary>
		[Description("Preoperational")]
		PreOperational      = 0x7F
	}

	/// <summary>
	/// Represents the possible commanded states of a CANOpen node on the NMT Master side, as defined by CiA 301.
	/// </summary>
	public enum NMTCommandedState : byte
    {
		/// <summary>
		/// Values are the NMT command specifiers sent on the bus, not the state codes of
		/// NMTNodeState; for example Operational is 0x01 here but 0x05 there.
		/// </summary>
		[Description("Preoperational")]
        PreOperational      = 0x80,

		[Description("Operational")]
		Operational         = 0x01,

		[Description("Stopped")]
		Stopped             = 0x02,

		[Description("Reset")]
		Reset               = 0x81,

		[Description("Reset Communications")]
		ResetCommunication  = 0x82
    }

	/// <summary>
	/// Errors, as defined by CiA 301, that can be reported by a node's EMCY Producer service.
	/// </summary>
	public enum EMCYErrorCodes : ushort
    {
        /// <summary>
        /// Values are the 16-bit EMCY error codes carried in emergency messages; the high byte
        /// groups them, for example 0x21xx for device input current.
        /// </summary>
        ErrorReset_NoError                      = 0x0000,

        GenericError                            = 0x1000,

		Current_GenericError                    = 0x2000,
        Current_DeviceInput                     = 0x2100,
        Current_InsideDevice                    = 0x2200,
        Current_DeviceOutput                    = 0x2300,

        Voltage_Generic                         = 0x3000,
        MainsVoltage_Generic                    = 0x3100,
        Voltage_InsideDevice                    = 0x3200,
        OutputVoltage_Generic                   = 0x3300,

        Temperature_Generic                     = 0x4000,
        AmbientTemperature_Generic              = 0x4100,
        DeviceTemperature_Generic               = 0x4200,

        CANopenDeviceHardware_Generic           = 0x5000,

        CANopenDeviceSoftware_Generic           = 0x6000,
        InternalSoftware_Generic                = 0x6100,
        UserSoftware_Generic                    = 0x6200,
        DataSet_Generic                         = 0x6300,

        AdditionalModules_Generic               = 0x7000,

        Monitoring_Generic                      = 0x8000,
        Communication_Generic                   = 0x8100,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "CAN Overrun (Objects lost)".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node. 
        /// This error field is stored into the Objects lost variable of the bit-timing parameters at byte 3 and 4.
        /// </summary>
        CAN_Overrun                             = 0x8110,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "Error passive mode of CAN controller".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// </summary>
        CAN_ErrorPassiveMode                    = 0x8120,

        /// <summary>
        /// The value use on The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "Error passive mode of CAN controller".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// The producer is a device with error control mechanism (node guarding, heartbeat).
        /// </summary>
        CAN_LifeGuard_HeartbeatError            = 0x8130,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "CAN in bus off state".<br/>
        /// This bit is not only set when the Bus Off status bit is set, it must also be set after every reset of the CAN controller occurring due to other causes.
        /// </summary>
        CAN_RecoveredBusOff                     = 0x8140,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "Error passive mode of CAN controller".<br/>
        /// Only sent by node 127. CobID of an emergency message must not exist twice within the network.
        /// </summary>
        CAN_IDCollision                         = 0x8150,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "Protocol error".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node. 
        /// This error field is stored into the Protocol Error Register (DS301) of the dependent node.
        /// </summary>
        CAN_ProtocolError                       = 0x8200,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "PDO not processed due to length error".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// </summary>
        PDO_NotProcessed_LengthError            = 0x8210,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "PDO length exceeded".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// </summary>
        PDO_LengthExceeded                      = 0x8220,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "DAM MPDO not processed, destination object not available".
        /// </summary>
        DAM_MPDO_NotProcessed                   = 0x8230,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "Unexpected SYNC data length".
        /// The producer is a device with error control mechanism (node guarding, heartbeat).<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// </summary>
        SYNC_UnexpectedDataLength               = 0x8240,

        /// <summary>
        /// The value defined on <see cref="Communication_Generic"/> (0x8100) must be used together with "RPDO timeout".<br/>
        /// Only sent by node 127. Node 127 receives a diagnosis message from a slave node and sends this information to the inhibited node.
        /// </summary>
        RPDO_Timeout                            = 0x8250,

        /// <summary>
        /// 0xFF00 marks the device-specific range, so codes from 0xFF00 to 0xFFFF map to no single
        /// member.
        /// </summary>
        ExternalError_Generic                   = 0x9000,
        AdditionalFunctions_Generic             = 0xF000,
        DeviceSpecific_Generic                  = 0xFF00
    }

    /// <summary>
    /// Used to define a generic error register as defined by object 0x1001.
    /// </summary>
    [Flags]
    public enum EMCYErrorRegistry : byte
    {
        /// <summary>
        /// Bits match those of the 0x1001 error register, so values combine with bitwise OR; bit 6
        /// (64) has no member.
        /// </summary>
        Generic                 = 1,
        Current                 = 2,
        Voltage                 = 4,
        Temperature             = 8,
        Communication           = 16,
        DeviceProfile           = 32,
        ManufacturerSpecific    = 128
    }

    /// <summary>
    /// Represents the CANOpen function codes as defined by the CiA 301 specification.<br/>
    /// The function code is placed in the bits 7 to 10 of the COB-ID of CAN. The least significant bit is the leftmost one.<br/>
    /// Originally, only 4 bits were allocated for the function code, but the ID Format specification of CANOpen extends this to 11 bits, as originally defined by CAN.
    /// </summary>
    public enum FunctionCode
    {
        /// <summary>
        /// Each value is the base COB-ID for that function, with the node ID added to it; for
        /// example SDO_Rx of node 5 gives 0x600 + 5 = 0x605.
        /// </summary>
        NMT             = 0,            // 0000
        /// <summary>
        /// SYNC and EMCY share 0x80: SYNC uses the base itself and EMCY adds the node ID, for
        /// example 0x80 + 3 = 0x83.
        /// </summary>
        SYNC_EMCY       = 0x80,         // 0001
        TIME            = 0x100,        // 0010

        /// <summary>
        /// Tx and Rx are seen from the node, so PDO1_Tx at 0x180 is what a node sends and PDO1_Rx
        /// at 0x200 is what it receives.
        /// </summary>
        PDO1_Tx         = 0x180,        // 0011
        PDO1_Rx         = 0x200,        // 0100
        PDO2_Tx         = 0x280,        // 0101
        PDO2_Rx         = 0x300,        // 0110
        PDO3_Tx         = 0x380,        // 0111
        PDO3_Rx         = 0x400,        // 1000
        PDO4_Tx         = 0x480,        // 1001
        PDO4_Rx         = 0x500,        // 1010
        
        SDO_Tx          = 0x580,        // 1011
        SDO_Rx          = 0x600,        // 1100

        /// <summary>
        /// Heartbeat and node guarding share 0x700 plus node ID, for example 0x700 + 1 = 0x701.
        /// </summary>
        NMT_ERROR       = 0x700         // 1110
        // 1101, 1111 are reserved
    }

    /// <summary>
    /// Represents the Monitor service message levels.
    /// </summary>
    public enum MonitorMessageLevel
    {
        Info = 0,
        Warning,
        Error
    }

    /// <summary>
    /// Represents the SDO Client service asynchronous transfer operations.
    /// </summary>
    public enum SDOClientAsyncTransferOperation
    {
        Read = 0,
        ReadBlock,
        Write,
        WriteBlock,
    }

    /// <summary>
    /// Represents a possible State Change reason on a monitored PDO.
    /// </summary>
    public enum PDOGuardStateChangeReason
    {
        FirstReceive,
        Timeout,
        Recovered
    }

    public enum NMTNodeStateChangeReason
    {
        Initialization,
        Timeout,
        StateChange,
        TimeoutRecovery
    }

    internal enum SDOClientWaitStates
    {
        /// <summary>
        /// CANCELLED is 0 so a default-valued field reads as cancelled rather than idle.
        /// </summary>
        CANCELLED = 0,
        UNACTIVE,
        WAIT_INITIATE_UPLOAD_RESPONSE,
        WAIT_INITIATE_UPLOAD_BLOCK_RESPONSE,
        WAIT_UPLOAD_BLOCK_RESPONSE,
        WAIT_UPLOAD_END_BLOCK_RESPONSE,
        WAIT_UPLOAD_SEGMENT_RESPONSE,
        WAIT_INITIATE_DOWNLOAD_RESPONSE,
        WAIT_INITIATE_DOWNLOAD_BLOCK_RESPONSE,
        WAIT_DOWNLOAD_SEGMENT_RESPONSE,
        SENDING_DOWNLOAD_BLOCK,
        WAIT_DOWNLOAD_BLOCK_RESPONSE,
        WAIT_DOWNLOAD_BLOCK_END
    }

    /// <summary>
    /// The command specifier of a received SDO frame, as far as aborts are concerned.
    /// </summary>
    internal enum SDOAbortCommand
    {
        None = 0,
        AbortTransfer = 4
    }

    internal enum SDOServerSdoState
    {
        /// <summary>
        /// CANCELLED is -1 and INTERNAL_ERROR is pinned to 10, so added waiting states must fit
        /// between 5 and 10 to keep those two values fixed.
        /// </summary>
        CANCELLED = -1,
        WAIT_ANY_CMD,
        WAIT_DOWNLOAD_SEGMENT_REQUEST,
        WAIT_UPLOAD_SEGMENT_REQUEST,
        WAIT_DOWNLOAD_BLOCK,
        WAIT_END_BLOCK_DOWNLOAD,
        WAIT_UPLOAD_BLOCK_RESPONSE,
        WAIT_END_BLOCK_UPLOAD_RESPONSE,
        INTERNAL_ERROR = 10
    }

    internal enum SDOClientCommands
    {
        /// <summary>
        /// Values are the client command specifiers sent in the first data byte of an SDO request;
        /// 3 and 4 have no member.
        /// </summary>
        INITIATE_DOWNLOAD_REQUEST        = 1,
        INITIATE_UPLOAD_REQUEST          = 2,
        INITIATE_BLOCK_UPLOAD_REQUEST    = 5,
        INITIATE_BLOCK_DOWNLOAD_REQUEST  = 6
    }

    /// <summary>
    /// Represents a specific OD file type.
    /// </summary>
    public enum ODFileType
    {
        /// <summary>
        /// XML is 0 and is the default when no file type is given.
        /// </summary>
        XML = 0,
        EDS,
        XDD
    }
}
