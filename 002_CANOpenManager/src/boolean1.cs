using System;
using System.Collections.Generic;

namespace CANOpenManager
{
    /// <summary>
    /// NOTE: This is a partial implementation. SDO can only transfer all 8bits minimum, so
    /// this should not be used as anything other than a static class that parses boolean values.
    /// </summary>
    internal sealed class Boolean1 : IDataTypeConverter
    {
        /// <summary>
        /// Lookup keys are upper-case because Parse trims and upper-cases the input before
        /// searching.
        /// </summary>
        static Dictionary<string, bool> m_trueFalseLookup = new Dictionary<string, bool>
        {
            {"1", true }, { "0", false },
            {"TRUE", true }, { "T", true }, {"FALSE", false }, {"F", false },
            {"ON", true }, { "OFF", false },
            {"ENABLE", true }, {"ENABLED", true }, {"DISABLE", false }, {"DISABLED", false },
            {"HIGH", true }, {"LOW", false },
            {"UP", true }, {"DOWN", false }
        };

        public Boolean1()
        {
            SetDefaults("Boolean", 1, false, false, true);
        }

        #region IDataTypeConverter<bool> Members

        /// <summary>
        /// Size is in bits, matching the other converters here.
        /// </summary>
        public override int GetObjectSize(object data) { return 1; }

        public override ulong BitPack(object data, int offset)
        {
            // Only bit 0 is kept before shifting, so any true value packs as a single 1 at the
            // offset. For example, true with offset 3 gives 0x08.
            return (Convert.ToUInt64(Convert.ToBoolean(data)) & 0x01) << offset;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;

            // first search our lookup dictionary
            bool boolValue;
            // Words are tried before numbers, so "1" and "0" are matched here and never reach the
            // numeric parse.
            if (m_trueFalseLookup.TryGetValue(s.Trim().ToUpperInvariant(), out boolValue))
            {
                value = boolValue;
                return true;
            }

            // ok, not true/false, so lets parse as a number
            string numberPart;
            int numberBase;
            // A string that is neither a known word nor a valid number fails without throwing.
            if (!DetermineNumberStyle(s, out numberPart, out numberBase))
            {
                // nope, not even a valid number
                return false;
            }

            // do our best on the string conversion - toss all errors
            try
            {
                // string is valid number, so attempt to convert to value we need
                long temp = Convert.ToInt64(numberPart, numberBase);
                // Any non-zero number becomes true, so "5" parses as true.
                value = Convert.ToBoolean(temp);
                return true;
            }
            catch
            {
                // all exceptions are false
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Only the lowest bit of the byte is read, so 0x02 deserializes as false.
            result = (bytes[startingIndex] & 0x01) == 0x01;
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            // BitConverter turns a bool into a single byte, either 1 or 0.
            result = BitConverter.GetBytes(Convert.ToBoolean(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override string ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
