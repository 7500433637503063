/*
 * Converts UNSIGNED48 values, held in a ulong, to and from six bytes. Deserialize copies the six
 * bytes into a zeroed eight-byte buffer so BitConverter can read a full ulong, and Serialize keeps
 * only the first six bytes of the eight it produces. BitPack masks to 48 bits before the shift.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class Unsigned48 : IDataTypeConverter
    {
        public Unsigned48() : base()
        {
            // 2^48 − 1 = 281,474,976,710,655; 2^48 is exact as a double, so the bound is exact.
            this.SetDefaults<UInt64>("Unsigned48", TypeID.Unsigned48, 0, 0, (ulong)Math.Pow((double)2, (double)48) - 1);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return 6 * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // The mask keeps 48 bits, so any bits above bit 47 are dropped before the shift.
            return (Convert.ToUInt64(data) & 0xffffffffffff) << offset;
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
                // Parsing is limited by ulong, not by 48 bits, so larger values still succeed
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
            // The top two bytes stay zero, so on a little-endian host the result is the 48-bit
            // number.
            Array.Copy(bytes, startingIndex, temp, 0, 6);
            result = BitConverter.ToUInt64(temp, 0);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[6];
            // On a little-endian host the first six bytes are the least significant ones.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt64(data)), result, 6);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
