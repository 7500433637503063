/*
 * Treats an octet string as text. Parse passes the string through unchanged, Serialize encodes it
 * as UTF-8, and Deserialize decodes UTF-8 and trims NullChar from both ends.
 */
using System;
using System.Text;

namespace CANOpenManager
{
    internal sealed class OctetString : IDataTypeConverter
    {
        public OctetString()
        {
            SetDefaults("OctetString", 0x0A, string.Empty, null, null);
        }

        #region IDataTypeConverter<string> Members
        
        /// <summary>
        /// The size in bits is the UTF-8 byte count times eight, so "ab" gives 16.
        /// </summary>
        public override int GetObjectSize(object data) { return Encoding.UTF8.GetByteCount(data as string) * 8; }

        /// <summary>
        /// This is in invalid operation for this type
        /// </summary>
        public override ulong BitPack(object data, int offset) { return 0; }

        public override bool Parse(string s, out object value)
        {
            value = s;
            return true;
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Decodes every byte from startingIndex to the end of the array, so NullChar padding
            // at either end of the decoded text is dropped.
            result = Encoding.UTF8.GetString(bytes, startingIndex, bytes.Length - startingIndex).Trim(NullChar);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            string source = Convert.ToString(data);
            // Null or empty input gives an empty array instead of being encoded.
            result = string.IsNullOrEmpty(source) ? new byte[0] : Encoding.UTF8.GetBytes(source);
            return CANOpenStatus.CANOPEN_OK;
        }
        #endregion

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
    }
}
