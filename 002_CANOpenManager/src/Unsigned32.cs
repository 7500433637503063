/*
 * Converts UNSIGNED32 values between text, four bytes in host byte order, a uint, and a 32-bit
 * field in a 64-bit packed word. Parse, Serialize and BitPack all convert through
 * Convert.ToUInt32, so a negative or oversized value throws an OverflowException in Serialize and
 * BitPack but makes Parse return false.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned32 : IDataTypeConverter
    {
        public Unsigned32() : base()
        {
            this.SetDefaults<UInt32>("Unsigned32", TypeID.Unsigned32, (UInt32)0, UInt32.MinValue, UInt32.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return sizeof(UInt32) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // Example: 0xDEADBEEF at offset 32 fills the upper half of the packed word.
            return (Convert.ToUInt32(data) & (UInt64)UInt32.MaxValue) << offset;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;
            string str;
            int radix;

            // DetermineNumberStyle supplies the digits and radix; when it fails, value stays null.
            if (!DetermineNumberStyle(s, out str, out radix))
                return false;

            try
            {
                // Bad digits or a value above 4,294,967,295 throw, and the catch turns that into
                // false.
                value = Convert.ToUInt32(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reads four bytes at startingIndex in host byte order.
            result = BitConverter.ToUInt32(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToUInt32(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
