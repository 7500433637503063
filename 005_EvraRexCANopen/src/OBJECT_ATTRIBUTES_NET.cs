using System;

namespace EvraRex.CANopen
{
    /// <summary>
    /// OBJECT_ATTRIBUTES class holds the bits of a CANOpen object's attribute, as they relate to communicating to this object.
    /// An Object Dictionary can hold the attributes that relate to internal methods
    /// </summary>
    /// @see ObjectDictionary
    public class OBJECT_ATTRIBUTES_NET
    {
        /// <summary>
        /// Bit values that may be combined; readable and writeable together give 3, and all three
        /// give 7.
        /// </summary>
        public static UInt16 OBJECT_READABLE = 1;
        public static UInt16 OBJECT_WRITEABLE = 2;
        public static UInt16 OBJECT_MAPPABLE = 4;
    } 
}
