/*
 * Converts 56-bit signed integers, held in a long, to and from seven-byte arrays and text.
 * Deserialize pads seven bytes to eight with sign extension, and Serialize keeps the low seven
 * bytes and sets bit 55 from the long's sign bit.
 */
using System;
using CommonToolLibrary;

namespace CANOpenManager
{
    internal sealed class Integer56 : IDataTypeConverter
    {
        public Integer56()
        {
            SetDefaults("Integer56", 0x14, 0L, (long)(-Math.Pow(2, 55)), (long)(Math.Pow(2, 55) - 1));
        }

        #region IDataTypeConverter<long> Members

        public override int GetObjectSize(object data) { return 56; }

        public override ulong BitPack(object data, int offset)
        {
            // The mask keeps bits 0 to 55, so -1 gives 0xFFFFFFFFFFFFFF before the shift.
            return ((ulong)((Convert.ToInt64(data) & 0xFFFFFFFFFFFFFF)) << offset);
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
                // Any Int64 is accepted here, including values beyond the 56-bit range passed to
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
            // The source array must hold seven bytes from startingIndex, or Array.Copy throws.
            Array.Copy(bytes, startingIndex, newbytes, 0, 7);

            // sign-extend negative values
            if ((newbytes[6] & 0x80) == 0x80)
            {
                // Example: bytes 00 00 00 00 00 00 80 have bit 55 set, so byte 7 becomes FF and
                // the result is -2^55.
                newbytes[7] = 0xFF;
            }

            result = BitConverter.ToInt64(newbytes, 0);

            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            byte[] newbytes = new byte[7];
            byte[] temp = BitConverter.GetBytes(Convert.ToInt64(data));
            Array.Copy(temp, newbytes, 7);

            // hand signness
            newbytes[6] = newbytes[6].BitwiseModify(7, (temp[7] & 0x80) == 0x80);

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
