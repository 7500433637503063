/*
 * Converts 40-bit signed integers, held in a long, to and from five-byte arrays and text.
 * Deserialize copies five bytes into an eight-byte buffer and sign-extends them, while Serialize
 * keeps the low five bytes and sets bit 39 from the long's sign bit.
 */
using System;
using CommonToolLibrary;

namespace CANOpenManager
{
    internal sealed class Integer40 : IDataTypeConverter
    {
        public Integer40()
        {
            SetDefaults("Integer40", 0x12, 0L, (long)(-Math.Pow(2, 39)), (long)(Math.Pow(2, 39) - 1));
        }

        #region IDataTypeConverter<long> Members

        public override int GetObjectSize(object data) { return 40; }

        public override ulong BitPack(object data, int offset)
        {
            // The mask keeps bits 0 to 39, so a negative long does not set any bit above them; -1
            // gives 0xFFFFFFFFFF.
            return ((ulong)((Convert.ToInt64(data) & 0xFFFFFFFFFF)) << offset);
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
                // Any Int64 is accepted; the 40-bit limits passed to SetDefaults are not checked
                // here.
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
            Array.Copy(bytes, startingIndex, newbytes, 0, 5);

            // sign-extend negative values
            if ((newbytes[4] & 0x80) == 0x80)
            {
                // Example: bytes 00 00 00 00 80 have bit 39 set, so bytes 5 to 7 become FF and the
                // result is -549755813888, which is -2^39.
                for (int i = 5; i < 8; i++) newbytes[i] = 0xFF;
            }

            result = BitConverter.ToInt64(newbytes, 0);

            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            byte[] newbytes = new byte[5];
            byte[] temp = BitConverter.GetBytes(Convert.ToInt64(data));
            Array.Copy(temp, newbytes, 5);

            // hand signness
            newbytes[4] = newbytes[4].BitwiseModify(7, (temp[7] & 0x80) == 0x80);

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
