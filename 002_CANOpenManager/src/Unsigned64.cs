/*
 * Converts UNSIGNED64 values between text, eight bytes in host byte order, a ulong, and a 64-bit
 * packed word. Parse, Serialize and BitPack all go through Convert.ToUInt64, so negative input
 * throws an OverflowException in Serialize and BitPack but makes Parse return false.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned64 : IDataTypeConverter
    {
        public Unsigned64() : base()
        {
            this.SetDefaults<UInt64>("Unsigned64", TypeID.Unsigned64, (UInt64)0, (UInt64)0, (UInt64.MaxValue));
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return sizeof(UInt64) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // Masking with UInt64.MaxValue changes nothing; shifting left drops high bits, and C#
            // uses only the low six bits of the shift count, so an offset of 64 acts as 0.
            return ((Convert.ToUInt64(data)) & (UInt64.MaxValue)) << offset;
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
                // Bad digits or a value beyond the ulong range throw, and the catch turns that
                // into false.
                value = Convert.ToUInt64(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reads eight bytes at startingIndex in host byte order.
            result = BitConverter.ToUInt64(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToUInt64(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
