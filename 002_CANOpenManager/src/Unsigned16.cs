/*
 * Converts UNSIGNED16 values between text, two bytes in host byte order, a ushort, and a 16-bit
 * field in a 64-bit packed word. Parse, Serialize and BitPack all go through Convert.ToUInt16, so
 * a value above 65,535 throws an OverflowException in Serialize and BitPack but makes Parse return
 * false.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned16 : IDataTypeConverter
    {
        public Unsigned16() : base()
        {
            this.SetDefaults<UInt16>("Unsigned16", TypeID.Unsigned16, (UInt16)0, ushort.MinValue, UInt16.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return sizeof(UInt16) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // Example: 0x1234 at offset 16 becomes 0x12340000.
            return (Convert.ToUInt16(data) & (UInt64)ushort.MaxValue) << offset;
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
                // Bad digits or a value above 65,535 throw, and the catch turns that into false.
                value = Convert.ToUInt16(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reads two bytes at startingIndex in host byte order.
            result = BitConverter.ToUInt16(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToUInt16(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
