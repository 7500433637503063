/*
 * Converts 8-bit signed integers between text, object values and one-byte arrays. Parse picks the
 * base with DetermineNumberStyle, and the byte form is the sbyte's bits reinterpreted as unsigned.
 */
using System;

namespace CANOpenManager
{
    internal sealed class Integer8 : IDataTypeConverter
    {
        public Integer8()
        {
            SetDefaults("Integer8", 0x02, (sbyte)0, SByte.MinValue, SByte.MaxValue);
        }

        #region IDataTypeConverter<SByte> Members

        public override int GetObjectSize(object data) { return 8; }

        public override ulong BitPack(object data, int offset)
        {
            // Example: -1 casts to ulong 0xFFFFFFFFFFFFFFFF, the mask leaves 0xFF, and offset 8
            // gives 0xFF00.
            return ((ulong)Convert.ToSByte(data) & 0xFF) << offset;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;

            string numberPart;
            int numberBase;
            if(!DetermineNumberStyle(s, out numberPart, out numberBase))
            {
                return false;
            }

            try
            {
                value = Convert.ToSByte(numberPart, numberBase);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reinterprets the byte as signed, so 0xFF reads back as -1 and 0x80 as -128.
            result = (sbyte)bytes[startingIndex];
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            // Convert.ToSByte throws for values outside -128 to 127 rather than wrapping them.
            result = new byte[] { (byte)Convert.ToSByte(data) };
            return CANOpenStatus.CANOPEN_OK;
        }

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
