/*
 * Converts 16-bit signed integers between text, object values and two-byte arrays. Parse splits
 * the text with DetermineNumberStyle and converts it in that base, BitPack masks the value into a
 * ulong at a bit offset, and Serialize and Deserialize use BitConverter in the machine's byte
 * order.
 */
using System;

namespace CANOpenManager
{
    internal sealed class Integer16 : IDataTypeConverter
    {
        public Integer16()
        {
            SetDefaults("Integer16", 0x03, (short)0, Int16.MinValue, Int16.MaxValue);
        }

        #region IDataTypeConverter<Int16> Members

        public override int GetObjectSize(object data) { return 16; }

        public override ulong BitPack(object data, int offset)
        {
            // The cast sign-extends, so the mask is needed to keep bits above 15 clear; -2 becomes
            // 0xFFFE, and offset 16 gives 0xFFFE0000.
            return (((ulong)Convert.ToInt16(data) & 0xFFFF) << offset);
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
                value = Convert.ToInt16(numberPart, numberBase);
                return true;
            }
            catch
            {
                // Any conversion failure, such as 40000 being outside the Int16 range, gives false
                // and leaves value null.
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            result = BitConverter.ToInt16(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToInt16(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
