/*
 * Converts VISIBLE_STRING values between .NET strings and ASCII bytes. Parsing keeps the text as
 * given, and decoding takes every byte from startingIndex to the end of the buffer. Encoding.ASCII
 * replaces any character or byte outside 0–127 with '?', so such text changes on a round trip.
 */
using System;
using System.Text;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class VisibleString : IDataTypeConverter
    {
        public VisibleString() : base()
        {
            this.SetDefaults<string>("VisibleString", TypeID.VisibleString, String.Empty, null, null);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            // One byte per character, reported in bits: "ABC" is 3 bytes, 24 bits.
            return Encoding.ASCII.GetByteCount(data as String) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            return 0;
        }

        public override bool Parse(string s, out object value)
        {
            // No conversion or checking: any string, empty or null, is accepted as is.
            value = s;
            return true;
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Trim removes NullChar padding at both ends only; NullChar inside the text stays.
            result = Encoding.ASCII.GetString(bytes, startingIndex, (bytes.Length - startingIndex)).Trim(NullChar);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            string str = Convert.ToString(data);
            // Convert.ToString turns null into an empty string, so both null and empty produce a
            // zero-length array.
            result = (String.IsNullOrEmpty(str)) ? new byte[0] : Encoding.ASCII.GetBytes(str);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
