/*
 * Converts UNSIGNED56 values, held in a ulong, to and from seven bytes. Deserialize copies the
 * seven bytes into a zeroed eight-byte buffer so BitConverter can read a full ulong, and Serialize
 * keeps only the first seven bytes of the eight it produces. BitPack masks to 56 bits before the
 * shift.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned56 : IDataTypeConverter
    {
        public Unsigned56() : base()
        {
            // 2^56 − 1 = 72,057,594,037,927,935; 2^56 is exact as a double and the subtraction
            // happens in ulong.
            this.SetDefaults<UInt64>("Unsigned56", TypeID.Unsigned56, 0, 0, (ulong)Math.Pow((double)2, (double)56) - 1);
        }

        #region IDataTypeConverter Members
        
        public override int GetObjectSize(object data)
        {
            return 7 * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // The mask keeps 56 bits, so only the top byte of a ulong is dropped before the shift.
            return (Convert.ToUInt64(data) & 0xffffffffffffff) << offset;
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
                // Parsing is limited by ulong, not by 56 bits, so larger values still succeed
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
            // The top byte stays zero, so on a little-endian host the result is the 56-bit number.
            Array.Copy(bytes, startingIndex, temp, 0, 7);
            result = BitConverter.ToUInt64(temp, 0);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[7];
            // On a little-endian host the first seven bytes are the least significant ones.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt64(data)), result, 7);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
