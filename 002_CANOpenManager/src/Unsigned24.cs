/*
 * Converts UNSIGNED24 values, held in a uint, to and from three bytes. Deserialize widens the
 * three bytes into a zeroed four-byte buffer before reading, and Serialize keeps only the first
 * three bytes that BitConverter produces. BitPack masks to 24 bits before shifting the value into
 * place.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned24 : IDataTypeConverter
    {
        public Unsigned24() : base()
        {
            // The upper bound is 2^24 − 1 = 16,777,215, computed through double and exact there.
            this.SetDefaults<UInt32>("Unsigned24", TypeID.Unsigned24, 0, 0, (uint)Math.Pow((double)2, (double)24) - 1);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return 3 * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // The mask keeps 24 bits: 0x12345678 packs as 0x345678 before the shift.
            return (Convert.ToUInt32(data) & 0xffffffUL) << offset;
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
                // Parsing is limited by uint, not by 24 bits, so "0x1000000" yields 16,777,216.
                value = Convert.ToUInt32(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            byte[] temp = new byte[4];
            // The fourth byte stays zero, so on a little-endian host the bytes 0x56 0x34 0x12 read
            // as 0x123456.
            Array.Copy(bytes, startingIndex, temp, 0, 3);
            result = BitConverter.ToUInt32(temp, 0);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[3];
            byte[] temp = BitConverter.GetBytes(Convert.ToInt32(data));
            // Array.Copy takes the first three bytes, which on a little-endian host are the least
            // significant ones.
            Array.Copy(temp, result, 3);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
