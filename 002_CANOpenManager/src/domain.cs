using System;
using System.Collections.Generic;
using System.IO;

namespace CANOpenManager
{
    /// <summary>
    /// Converter for a domain object, an unstructured block of bytes held as a Stream.
    /// </summary>
    public sealed class Domain : IDataTypeConverter
    {
        static readonly Dictionary<char, byte> HEX_MAP = new Dictionary<char, byte> {
            {'a', 0xa }, {'b', 0xb }, {'c', 0xc }, {'d', 0xd }, {'e', 0xe }, {'f', 0xf },
            {'A', 0xa }, {'B', 0xb }, {'C', 0xc }, {'D', 0xd }, {'E', 0xe }, {'F', 0xf },
            {'0', 0 }, {'1', 1 }, {'2', 2 }, {'3', 3 }, {'4', 4 }, {'5', 5 }, {'6', 6}, {'7', 7}, {'8', 8}, {'9', 9}
        };

        public Domain()
        {
            SetDefaults("Domain", 0xf, default(Stream), null, null);
        }

        #region IDataTypeConverter<Domain> Members

        /// <summary>
        /// Size is in bits. If the value is not a Stream, int.MaxValue is returned.
        /// </summary>
        public override int GetObjectSize(object data)
        {
            // count internal characters
            Stream localData = data as Stream;
            if (localData != null)
            {
                // Length is cast to int after multiplying by 8, so a stream over about 268 million
                // bytes overflows.
                return (int)(localData.Length * 8);
            }

            return int.MaxValue;
        }

        /// <summary>
        /// This is in invalid operation for this type
        /// </summary>
        public override ulong BitPack(object data, int offset) { return 0; }

        /// <summary>
        /// Parses a hex string into the stream object data type.  Hex string must not have "0x" and must have an
        /// even number of characters
        /// </summary>
        public override bool Parse(string s, out object value)
        {
            value = null;

            // This stream is rewound before it is returned, so its Position is at the start of the
            // written data.
            Stream returnValue = new MemoryStream();

            // Unlike the other converters, bad input throws here instead of returning false.
            if (string.IsNullOrWhiteSpace(s))
            {
                throw new ArgumentException("Hex string cannot be null/empty/whitespace");
            }

            if ((s.Length % 2) != 0)
            {
                throw new FormatException("Hex string must have an even number of characters");
            }

            try
            {    
                for (int i = 0; i < s.Length; i += 2)
                {
                    // convert two chars into 1 byte
                    byte convValue = (byte)((HEX_MAP[s[i]] << 4) | HEX_MAP[s[i + 1]]);
                    returnValue.WriteByte(convValue);
                }
            }
            catch(KeyNotFoundException)
            {
                throw new FormatException("Hex string has non-hex character");
            }

            returnValue.Position = 0;
            value = returnValue;
            return true;
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            MemoryStream returnValue = new MemoryStream();
            // Everything from startingIndex to the end of the array becomes the stream content.
            returnValue.Write(bytes, startingIndex, bytes.Length - startingIndex);
            returnValue.Position = 0;
            result = returnValue;

            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            // Text, as the display's edit boxes hand it in, is taken as its ASCII bytes.
            Stream target = data is string text ? new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)) : data as Stream;
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole stream is copied from its start; a null value gives no bytes.
                if (target != null)
                {
                    target.Position = 0;
                    target.CopyTo(ms);
                }
                result = ms.ToArray();
            }

            return CANOpenStatus.CANOPEN_OK;
        }
        #endregion

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
    }
}
