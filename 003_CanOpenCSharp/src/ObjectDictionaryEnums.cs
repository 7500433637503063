using System;

namespace CanOpenCSharp
{
   /// <summary>
   /// Represents a list of object codes descriptors.
   /// </summary>
   public enum ObjectCode : byte
   {
      /// <summary>
      /// Mark the object as not existing in the object dictionary.
      /// </summary>
      NULL = 0,

      /// <summary>
      /// Mark the object as a large variable amount of data such as an executable program code.
      /// </summary>
      DOMAIN = 0x2,

      /// <summary>
      /// Mark the object as a denoation of a type definition such as a BOOLEAN or UNSIGNED16.
      /// </summary>
      DEFTYPE = 0x5,
      
      /// <summary>
      /// Mark the object as a complex data type composed from other simple data types.
      /// </summary>
      DEFSTRUCT = 0x6,
      
      /// <summary>
      /// Mark the object as a simple variable such as a BOOLEAN, an INTEGER or REAL.
      /// </summary>
      VAR = 0x7,
      
      /// <summary>
      /// Mark the object as a collection of complex or simple data types.
      /// </summary>
      ARRAY = 0x8,
      
      /// <summary>
      /// Mark the object as array of various possible complex or simple data types.
      /// </summary>
      RECORD = 0x9
   }

   /// <summary>
   /// Represents a list of category descriptors for the 
   /// subelement of an Object Dictionary (SDO) entry.
   /// </summary>
   public enum Category : int
   {
      /// <summary>
      /// Marks the object as mandatory in the device profile.
      /// </summary>
      MANDATORY = 0,

      /// <summary>
      /// Marks the object as optional in the device profile.
      /// </summary>
      OPTIONAL = 1,
      
      /// <summary>
      /// Marks the object as conditional if and object is implemented.
      /// It needs to be mandatory, if conditions are fulfilled.
      /// </summary>
      CONDITIONAL = 2
   }

   /// <summary>
   /// Represents the predetermined List of CanOpen Data Types.
   /// </summary>
   public enum DataType : ushort
   {
      /// <summary>
      /// A data type which value is either TRUE or FALSE.
      /// </summary>
      BOOLEAN = 0x1,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^7 to 2^7 - 1.
      /// </summary>
      INTEGER8 = 0x2,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^15 to 2^15 - 1.
      /// </summary>
      INTEGER16 = 0x3,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^31 to 2^31 - 1.
      /// </summary>
      INTEGER32 = 0x4,

      /// <summary>
      /// An unsigned data type whose integer value ranges from 0 to 2^8 - 1.
      /// </summary>
      UNSIGNED8 = 0x5,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^16 - 1.
      /// </summary>
      UNSIGNED16 = 0x6,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^32 - 1.
      /// </summary>
      UNSIGNED32 = 0x7,

      /// <summary>
      /// A floating point number.
      /// </summary>
      REAL32 = 0x8,

      /// <summary>
      /// A string that could contain visible characters only. 
      /// Its octed values range from 0x20 to 0x7F.
      /// </summary>
      VISIBLE_STRING = 0x9,

      /// <summary>
      /// A series of octets to be intepreted by the user.
      /// </summary>
      OCTET_STRING = 0xA,

      /// <summary>
      /// A string that can contain any characterd of the Unicode Character set.
      /// </summary>
      UNICODE_STRING = 0xB,

      /// <summary>
      /// A time data (time of day) that holds a time value of an instant regardless of its date.
      /// </summary>
      TIME_OF_DAY = 0xC,

      /// <summary>
      /// Difference of two point in time (days, hours and milliseconds).
      /// </summary>
      TIME_DIFFERENCE = 0xD,

      /// <summary>
      /// An unlimited number of octets to be intepreted by the user.
      /// </summary>
      DOMAIN = 0xF,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^23 to 2^23 - 1.
      /// </summary>
      INTEGER24 = 0x10,

      /// <summary>
      /// A floating point number with 64-bit precision.
      /// </summary>
      REAL64 = 0x11,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^39 to 2^39 - 1.
      /// </summary>
      INTEGER40 = 0x12,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^47 to 2^47 - 1.
      /// </summary>
      INTEGER48 = 0x13,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^55 to 2^55 - 1.
      /// </summary>
      INTEGER56 = 0x14,

      /// <summary>
      /// A signed data type whose integer value ranges from -2^63 to 2^63 - 1.
      /// </summary>
      INTEGER64 = 0x15,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^24 - 1.
      /// </summary>
      UNSIGNED24 = 0x16,
      
      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^40 - 1.
      /// </summary>
      UNSIGNED40 = 0x18,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^48 - 1.
      /// </summary>
      UNSIGNED48 = 0x19,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^56 - 1.
      /// </summary>
      UNSIGNED56 = 0x1A,

      /// <summary>
      /// An unsigned data type whose integer values ranges from 0 to 2^64 - 1.
      /// </summary>
      UNSIGNED64 = 0x1B,

      /// <summary>
      /// Common data type for a record of PDO communication parameters.
      /// </summary>
      PDO_COMMUNICATION_PARAMETER = 0x20,

      /// <summary>
      /// Common data type for a record of a PDO mapping parameters.
      /// </summary>
      PDO_MAPPING = 0x21,

      /// <summary>
      /// Common data type for a record of SDO parameters.
      /// </summary>
      SDO_PARAMETER = 0x22,

      /// <summary>
      /// Common data type for a record with identity information.
      /// </summary>
      IDENTITY = 0x23,

      /// <summary>
      /// Common data type for an emergency (EMCY) record.
      /// </summary>
      EMCY = 0x24
   }

   /// <summary>
   /// Represents a list of of predetermined access descriptors.
   /// </summary>
   [Flags]
   public enum Access
   {
      /// <summary>
      /// Represent a Read Access to a SDO's subelement.
      /// </summary>
      READ = 0x1,

      /// <summary>
      /// Represent a Write Access to a SDO's subelement.
      /// </summary>
      WRITE = 0x2,

      /// <summary>
      /// Represent a Read/Write Access to a SDO's subelement.
      /// </summary>
      READ_WRITE = Access.READ | Access.WRITE,

      /// <summary>
      /// Represent a Constant Access to a SDO's subelement.
      /// </summary>
      CONST = READ | 0x4
   }

   /// <summary>
   /// Represents a list of of PDO mapping options for an SDO's subelement.
   /// </summary>
   public enum PDOMapping
   {
      /// <summary>
      /// A subelement with a PDO Mapping option.
      /// </summary>
      OPTIONAL = 0,

      /// <summary>
      /// A subelement with a default PDO Mapping option.
      /// </summary>
      DEFAULT = 1,

      /// <summary>
      /// A subelement with a PDO Mapping option for the Transmit Direction only.
      /// </summary>
      TPDO = 2,

      /// <summary>
      /// A subelement with a PDO Mapping option for the Receive Direction only.
      /// </summary>
      RPDO = 3,

      /// <summary>
      /// A subelement with no PDO Mapping option.
      /// </summary>
      NONE = 4
   }
}
