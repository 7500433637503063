/*
 * Converts 48-bit signed integers, held in a long, to and from six-byte arrays and text.
 * Deserialize widens six bytes to eight with sign extension, and Serialize keeps the low six bytes
 * of the long and sets bit 47 from its sign bit.
 */
using System;
using CommonToolLibrary;

namespace CANOpenManager
{
    internal sealed class Integer48 : IDataTypeConverter
    {
        public Integer48()
        {
            SetDefaults("Integer48", 0x13, 0L, (long)(-Math.Pow(2, 47)), (long)(Math.Pow(2, 47) - 1));
        }

        #region IDataTypeConverter<long> Members

        public override int GetObjectSize(object data) { return 48; }

        public override ulong BitPack(object data, int offset)
        {
            // The mask keeps bits 0 to 47, so -1 gives 0xFFFFFFFFFFFF before the shift; bits
            // shifted past bit 63 are dropped.
            return ((ulong)((Convert.ToInt64(data) & 0xFFFFFFFFFFFF)) << offset);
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
                // Accepts any Int64; this method does not enforce the 48-bit range passed to
                // SetDefaults.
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
            byte[] newbytes = new byte[8];
            Array.Copy(bytes, startingIndex, newbytes, 0, 6);

            // sign-extend negative values
            if ((newbytes[5] & 0x80) == 0x80)
            {
                // Example: bytes FE FF FF FF FF FF have bit 47 set, so bytes 6 and 7 become FF and
                // the result is -2.
                for (int i = 6; i < 8; i++) newbytes[i] = 0xFF;
            }

            result = BitConverter.ToInt64(newbytes, 0);

            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            byte[] newbytes = new byte[6];
            byte[] temp = BitConverter.GetBytes(Convert.ToInt64(data));
            Array.Copy(temp, newbytes, 6);

            // hand signness
            newbytes[5] = newbytes[5].BitwiseModify(7, (temp[7] & 0x80) == 0x80);

            result = newbytes;

            return CANOpenStatus.CANOPEN_OK;
        }
        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
