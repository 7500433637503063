/*
 * Converts UNSIGNED8 values between text, a single byte, and an 8-bit field in a 64-bit packed
 * word. Byte order plays no part here. Parse, Serialize and BitPack all go through Convert.ToByte,
 * so 256 or a negative number throws an OverflowException in Serialize and BitPack but makes Parse
 * return false.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned8 : IDataTypeConverter
    {
        public Unsigned8() : base()
        {
            this.SetDefaults<byte>("Unsigned8", TypeID.Unsigned8, (Byte)0, (Byte)0, byte.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // Example: 0xAB at offset 8 becomes 0xAB00.
            return (Convert.ToByte(data) & 0xffUL) << offset;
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
                // Bad digits or a value above 255 throw, and the catch turns that into false.
                value = Convert.ToByte(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // A startingIndex past the end of the array throws IndexOutOfRangeException, since
            // nothing checks the length first.
            result = bytes[startingIndex];
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[] { Convert.ToByte(data) };
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
