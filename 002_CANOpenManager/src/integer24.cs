/*
 * Converts 24-bit signed integers, held in an int, to and from three-byte arrays and text. Parse
 * and BitPack work on the int directly, while Deserialize widens three bytes to four with sign
 * extension, and Serialize keeps the low three bytes of the int and makes bit 23 match the int's
 * sign bit.
 */
using System;
using CommonToolLibrary;

namespace CANOpenManager
{
    internal sealed class Integer24 : IDataTypeConverter
    {
        public Integer24()
        {
            // http://en.wikipedia.org/wiki/Two's_complement
            SetDefaults("Integer24", 0x10, 0, (int)(-Math.Pow(2, 23)), (int)(Math.Pow(2, 23) - 1));
        }

        #region IDataTypeConverter<int> Members

        public override int GetObjectSize(object data) { return 24; }

        public override ulong BitPack(object data, int offset)
        {
            // The mask keeps bits 0 to 23, so a negative int does not set higher bits; -1 gives
            // 0xFFFFFF before the shift.
            return ((ulong)Convert.ToInt32(data) & 0xFFFFFF) << offset;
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
                // Parse accepts any Int32, so values outside the 24-bit range given to SetDefaults
                // are not rejected here.
                value = Convert.ToInt32(numberPart, numberBase);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            byte[] newbytes = new byte[4];
            Array.Copy(bytes, startingIndex, newbytes, 0, 3);

            // sign-extend negative values
            if ((newbytes[2] & 0x80) == 0x80)
            {
                // Example: bytes FF FF FF have bit 7 of the top byte set, so byte 3 becomes FF and
                // the result is -1; bytes 00 00 80 give -8388608.
                newbytes[3] = 0xFF;
            }

            result = BitConverter.ToInt32(newbytes, 0);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            byte[] newbytes = new byte[3];

            byte[] temp = BitConverter.GetBytes(Convert.ToInt32(data));
            Array.Copy(temp, newbytes, 3);

            // handle whether or not this signed int is 'signed'
            newbytes[2] = newbytes[2].BitwiseModify(7, (temp[3] & 0x80) == 0x80);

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
