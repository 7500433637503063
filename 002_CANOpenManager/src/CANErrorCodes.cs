/*
 * Defines the error and abort codes as 32-bit unsigned values, grouped in regions by their high
 * byte: 0x05 for SDO protocol errors, 0x06 for object and parameter access errors, and 0x08 for
 * general and storage errors. The trailing comment on each member gives the same value split into
 * four bytes, most significant byte first.
 */
using System;

namespace CANOpenManager
{
    /// <summary>
    /// Error codes for CANopen...see reference documents section: Error Codes (Emergency object) for more information.
    /// </summary>
    public enum CANErrorCodes : uint
    {
        /// <summary>
        /// Zero is used only here, so any nonzero value is an error. Every other member has a
        /// nonzero high byte.
        /// </summary>
        NO_ERROR                                        = 0x00,

        #region SDO Protocol Errors
        /// <summary>
        /// Worked example of the byte comment: 0x05030000 is written as 05 03 00 00, with the high
        /// byte 05 placing it in the SDO protocol group.
        /// </summary>
        TOGGLE_BIT_NOT_ALTERED                          = 0x05030000,    // 05 03 00 00 
        SDO_PROTOCOL_TIMED_OUT                          = 0x05040000,    // 05 04 00 00 
        COMMAND_SPECIFIER_UNKNOWN                       = 0x05040001,    // 05 04 00 01 
        INVALID_BLOCK_SIZE                              = 0x05040002,    // 05 04 00 02 
        INVALID_SEQUENCE_NUMBER                         = 0x05040003,    // 05 04 00 03 
        CRC_ERROR                                       = 0x05040004,    // 05 04 00 04 
        OUT_OF_MEMORY                                   = 0x05040005,    // 05 04 00 05 
        #endregion 

        #region Object 0xXX
        /// <summary>
        /// The second byte splits this group further. 01 covers access direction, 02 existence, 04
        /// PDO mapping, 06 hardware, 07 length, 09 subindex and value range, and 0A resources.
        /// </summary>
        UNSUPPORTED_ACCESS_TO_AN_OBJECT                 = 0x06010000,    // 06 01 00 00 
        ATTEMPT_TO_READ_A_WRITE_ONLY_OBJ                = 0x06010001,    // 06 01 00 01 
        ATTEMPT_TO_WRITE_A_READ_ONLY_OBJ                = 0x06010002,    // 06 01 00 02 
        OBJECT_DOES_NOT_EXIST                           = 0x06020000,    // 06 02 00 00 
        OBJECT_CANNOT_BE_MAPPED_TO_PDO                  = 0x06040041,    // 06 04 00 41 
        NUMBER_AND_LENGTH_OF_OBJECT_EXCEED_PDO_LENGTH   = 0x06040042,    // 06 04 00 42 
        GENERAL_PARAMETER_INCOMPATIBILITY               = 0x06040043,    // 06 04 00 43 
        ACCESS_FAILED_DUE_TO_HARDWARE                   = 0x06060000,    // 06 06 00 00 
        LENGTH_OF_PARAMETER_DOES_NOT_MATCH              = 0x06070010,    // 06 07 00 10 
        LENGTH_OF_PARAMETER_TOO_HIGH                    = 0x06070012,    // 06 07 00 12 
        LENGTH_OF_PARAMETER_TOO_LOW                     = 0x06070013,    // 06 07 00 13 
     
        SUBINDEX_DOES_NOT_EXIST                         = 0x06090011,    // 06 09 00 11 
        INVALID_VALUE_FOR_PARAMETER                     = 0x06090030,    // 06 09 00 30 
        VALUE_OF_PARAMETER_WRITTEN_TOO_HIGH             = 0x06090031,    // 06 09 00 31 
        VALUE_OF_PARAMETER_WRITTEN_TOO_LOW              = 0x06090032,    // 06 09 00 32 
        MAXIMUM_VALUE_LESS_THAN_MINUMUM_VALUE           = 0x06090036,    // 06 09 00 36 
        RESOURCE_NOT_AVAILABLE                          = 0x060A0023,    // 06 0A 00 23 
        #endregion
        
        #region Object 08XX
        /// <summary>
        /// GENERAL_ERROR is the base of the 0x080000xx codes. The members that follow change only
        /// the low byte, counting up from 0x20.
        /// </summary>
        GENERAL_ERROR                                   = 0x08000000,    // 08 00 00 00 
        #endregion

        #region Object 0800
        DATA_CAN_NOT_BE_STORED                          = 0x08000020,    // 08 00 00 20 
        DATA_CANNOT_BE_STORED_BECAUSE_OF_LOCAL_CONTROL  = 0x08000021,    // 08 00 00 21 
        DATA_CANNOT_BE_STORED_BECAUSE_OF_DEVICE_STATE   = 0x08000022,    // 08 00 00 22 
        #endregion
        #region Object 0809
        /// <summary>
        /// These continue the same low-byte sequence straight after 0x08000022, so the region
        /// labels above do not change the high bytes.
        /// </summary>
        OBJECT_DICTIONARY_NOT_PRESENT                   = 0x08000023,    // 08 00 00 23 
        NO_DATA_AVAILABLE                               = 0x08000024     // 08 00 00 24 
        #endregion
    }
}
