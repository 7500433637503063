/*
 * Converts REAL64 values between text, eight bytes and a double. Decimal text is parsed as a
 * number; text in another base is read as a 64-bit integer whose bits are reinterpreted unchanged
 * as the double. Deserialize and Serialize use BitConverter, so the bytes follow host byte order.
 */
using System;
using System.Globalization;
using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Real64 : IDataTypeConverter
    {
        public Real64() : base()
        {
            this.SetDefaults<double>("Real64", TypeID.Real64, 0, double.MinValue, double.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            // Sizes are in bits: eight bytes times 8 gives 64.
            return sizeof(UInt64) * 8;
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

            // DetermineNumberStyle supplies the digits and radix; when it fails, Parse returns
            // false with value left null.
            if (!DetermineNumberStyle(s, out str, out radix))
                return false;

            try
            {
                // Decimal text is read as a number; other bases give the raw 64-bit IEEE pattern,
                // for example 0x3FF0000000000000 gives 1.0.
                if (radix == 10)
                {
                    // InvariantCulture makes the decimal point a period whatever the machine's
                    // locale.
                    value = Double.Parse(str, CultureInfo.InvariantCulture);
                    return true;
                }
                // Convert.ToInt64 in base 2, 8 or 16 takes all 64 bits, so 0xBFF0000000000000
                // reads as a negative long that Int64BitsToDouble turns into -1.0 without changing
                // any bit.
                long temp = Convert.ToInt64(str, radix);
                value = BitConverter.Int64BitsToDouble(temp);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            result = BitConverter.ToDouble(bytes, startingIndex);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = BitConverter.GetBytes(Convert.ToDouble(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
