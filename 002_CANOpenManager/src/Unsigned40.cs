/*
 * Converts UNSIGNED40 values, held in a ulong, to and from five bytes. Deserialize copies the five
 * bytes into a zeroed eight-byte buffer so BitConverter can read a full ulong, and Serialize keeps
 * only the first five bytes of the eight it produces. BitPack masks to 40 bits before the shift.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned40 : IDataTypeConverter
    {
        public Unsigned40() : base()
        {
            // 2^40 − 1 = 1,099,511,627,775; 2^40 is exact as a double, so the bound is exact.
            this.SetDefaults<UInt64>("Unsigned40", TypeID.Unsigned40, 0, 0, (ulong)Math.Pow((double)2, (double)40) - 1);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return 5 * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // The mask keeps 40 bits: 0x123456789ABC packs as 0x3456789ABC before the shift.
            return (Convert.ToUInt64(data) & 0xffffffffff) << offset;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;
            string str;
            int radix;

            if (!DetermineNumberStyle(s, out str, out radix))
                return false;

            try
            {
                // Parsing is limited by ulong, not by 40 bits, so larger values still succeed
                // here.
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
            byte[] temp = new byte[sizeof(UInt64)];
            // The top three bytes stay zero, so on a little-endian host the result is the 40-bit
            // number.
            Array.Copy(bytes, startingIndex, temp, 0, 5);
            result = BitConverter.ToUInt64(temp, 0);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[5];
            // On a little-endian host the first five bytes are the least significant ones.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt64(data)), result, 5);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
