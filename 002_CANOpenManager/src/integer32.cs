/*
 * Converts 32-bit signed integers between text, object values and four-byte arrays, using
 * DetermineNumberStyle to pick the base for Parse and BitConverter in the machine's byte order for
 * Serialize and Deserialize.
 */
using System;

namespace CANOpenManager
{
    internal sealed class Integer32 : IDataTypeConverter
    {
        public Integer32()
        {
            SetDefaults("Integer32", 0x04, 0, Int32.MinValue, Int32.MaxValue);
        }

        #region IDataTypeConverter<Int32> Members

        public override int GetObjectSize(object data) { return 32; }

        public override ulong BitPack(object data, int offset)
        {
            // The cast sign-extends to 64 bits and the mask drops the upper half, so -1 gives
            // 0xFFFFFFFF before the shift.
            return ((ulong)Convert.ToInt32(data) & 0xFFFFFFFF) << offset;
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
                // Overflowing or malformed text throws inside Convert and is caught below, which
                // returns false with value null.
                value = Convert.ToInt32(numberPart, numberBase);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reads four bytes from startingIndex; the array must hold them, or BitConverter
            // throws.
            result = BitConverter.ToInt32(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToInt32(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
