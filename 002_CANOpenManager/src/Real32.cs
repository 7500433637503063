/*
 * Converts REAL32 values between text, four bytes and a float. Decimal text is read as a number,
 * while text in any other base is taken as the raw IEEE 754 bit pattern and reinterpreted without
 * conversion. Deserialize and Serialize use BitConverter, so the bytes follow host byte order.
 */
using System;
using System.Globalization;
using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Real32 : IDataTypeConverter
    {
        public Real32() : base()
        {
            this.SetDefaults<float>("Real32", TypeID.Real32, 0, Single.MinValue, Single.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            // Sizes are reported in bits: four bytes times 8 gives 32.
            return sizeof(UInt32) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            return 0;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;
            string str;
            int radix;

            // DetermineNumberStyle splits the text into digits and a radix; when it fails, Parse
            // returns false with value left null.
            if (!DetermineNumberStyle(s, out str, out radix))
                return false;

            try
            {
                Int32 temp;
                // Decimal text is read as a number; other bases give the raw 32-bit pattern, for
                // example 0x3F800000 gives 1.0.
                if (radix == 10)
                {
                    // InvariantCulture keeps "1.5" meaning one and a half on machines whose locale
                    // uses a comma as the decimal separator.
                    value = Single.Parse(str, CultureInfo.InvariantCulture);
                    return true;
                }
                // In base 2, 8 or 16 Convert.ToInt32 fills all 32 bits, so a pattern with the top
                // bit set such as 0xBF800000 still parses, giving -1.0.
                temp = Convert.ToInt32(str, radix);                
                value = BitConverter.ToSingle(BitConverter.GetBytes(temp), 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            result = BitConverter.ToSingle(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
           // Convert.ToSingle narrows a double or widens an integer first, so the four bytes
           // always encode a float.
           result = BitConverter.GetBytes(Convert.ToSingle(data));
           return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
