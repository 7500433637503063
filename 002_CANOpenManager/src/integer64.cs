/*
 * Converts 64-bit signed integers between text, object values and eight-byte arrays. Parse uses
 * DetermineNumberStyle for the base, and Serialize and Deserialize use BitConverter in the
 * machine's byte order.
 */
using System;

namespace CANOpenManager
{
    internal sealed class Integer64 : IDataTypeConverter
    {
        public Integer64()
        {
            SetDefaults("Integer64", 0x15, (long)0, Int64.MinValue, Int64.MaxValue);            
        }

        #region IDataTypeConverter<long> Members

        public override int GetObjectSize(object data) { return 64; }

        public override ulong BitPack(object data, int offset)
        {
            // Masking with -1 keeps all 64 bits, so the ulong holds the two's complement bits
            // unchanged; -1 gives 0xFFFFFFFFFFFFFFFF, and any nonzero offset drops the top bits.
            return ((ulong)(Convert.ToInt64(data) & -1) << offset);
        }

        public override bool Parse(string s, out object value)
        {
            value = null;

            string numberPart;
            int numberBase;
            if (!DetermineNumberStyle(s, out numberPart, out numberBase))
            {
                return false;
            }

            try
            {
                value = Convert.ToInt64(numberPart, numberBase);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Needs eight bytes from startingIndex in the array, or BitConverter throws.
            result = BitConverter.ToInt64(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToInt64(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override string ToString() { return UnderlyingType.ToString(); }
        #endregion
    }
}
