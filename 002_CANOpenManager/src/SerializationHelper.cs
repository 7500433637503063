/*
 * Provides three kinds of shared static helpers: millisecond timestamps from the high-resolution
 * Stopwatch, a registry of CANopen data type converters, and little-endian byte packing. All
 * Parse, Serialize, Deserialize, size, bit-pack, default, minimum and maximum calls look up a
 * converter in one static dictionary keyed by the numeric data type index and hand the work to it.
 * AddUserType and RemoveUserType change that same dictionary, so a change affects every later
 * lookup in the process. A data type with no registered converter makes the dictionary indexer
 * throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CANOpenManager
{
    public static class SerializationHelper
    {
        #region Timestamp Utilities
        /// <summary>
        /// Stopwatch ticks per millisecond, by integer division; a frequency of 10,000,000 ticks
        /// per second gives 10,000.
        /// </summary>
        private static readonly long TIMESTAMP_FREQUENCY_MILLISECONDS = Stopwatch.Frequency / 1000;
        /// <summary>
        /// Raw ticks divided by ticks per millisecond, so the result counts milliseconds from the
        /// Stopwatch's own starting point; only differences between two values carry meaning.
        /// </summary>
        public static ulong GetTimestamp() => (ulong)(Stopwatch.GetTimestamp() / TIMESTAMP_FREQUENCY_MILLISECONDS);

        /// <summary>
        /// Returns the estimated DateTime value of the underlying timestamp
        /// </summary>
        /// <param name="timestamp">Timestamp value to convert, in milliseconds as returned by GetTimestamp</param>
        /// <returns>DateTime equivalent of timestamp provided</returns>
        public static DateTime TimeStampToDateTime(ulong timestamp) => DateTime.Now.AddMilliseconds((double)timestamp - (double)GetTimestamp());

        #endregion

        #region Common Support Functions

        /// <summary>
        /// Built-in converters keyed by the ushort value of DataType; this single static instance
        /// is shared by every caller and is changed by AddUserType and RemoveUserType.
        /// </summary>
        private static Dictionary<ushort, IDataTypeConverter> m_dataTypeDictionary = new Dictionary<ushort, IDataTypeConverter>()
        {
            { (ushort)DataType.BOOLEAN          , new Boolean1() },
            { (ushort)DataType.INTEGER8         , new Integer8() },
            { (ushort)DataType.INTEGER16        , new Integer16() },
            { (ushort)DataType.INTEGER24        , new Integer24() },
            { (ushort)DataType.INTEGER56        , new Integer56() },
            { (ushort)DataType.INTEGER32        , new Integer32() },
            { (ushort)DataType.INTEGER40        , new Integer40() },
            { (ushort)DataType.INTEGER48        , new Integer48() },
            { (ushort)DataType.INTEGER64        , new Integer64() },
            { (ushort)DataType.UNSIGNED8        , new Unsigned8() },
            { (ushort)DataType.UNSIGNED16       , new Unsigned16() },
            { (ushort)DataType.UNSIGNED24       , new Unsigned24() },
            { (ushort)DataType.UNSIGNED32       , new Unsigned32() },
            { (ushort)DataType.UNSIGNED40       , new Unsigned40() },
            { (ushort)DataType.UNSIGNED48       , new Unsigned48() },
            { (ushort)DataType.UNSIGNED56       , new Unsigned56() },
            { (ushort)DataType.UNSIGNED64       , new Unsigned64() },
            { (ushort)DataType.REAL32           , new Real32() },
            { (ushort)DataType.REAL64           , new Real64() },
            { (ushort)DataType.VISIBLE_STRING   , new VisibleString() },
            { (ushort)DataType.OCTET_STRING     , new OctetString() },
            { (ushort)DataType.UNICODE_STRING   , new UnicodeString() },
            { (ushort)DataType.TIME_OF_DAY      , new TimeOfDay() },
            { (ushort)DataType.TIME_DIFFERENCE  , new TimeDifference() },
            { (ushort)DataType.DOMAIN           , new Domain() },
            { (ushort)DataType.PDO_MAPPING      , new PDOMapping() },
        };

        /// <summary>
        /// Indexer assignment adds a new entry or silently replaces the converter already at that
        /// TypeIndex, built-in ones included; a duplicate index raises no error.
        /// </summary>
        public static void AddUserType(IDataTypeConverter converterObject)
        {
            m_dataTypeDictionary[converterObject.TypeIndex] = converterObject;
        }

        /// <summary>
        /// Removes by TypeIndex alone, so whatever converter holds that index is dropped even if it
        /// is a different object; returns false when the index is absent.
        /// </summary>
        public static bool RemoveUserType(IDataTypeConverter converterObject)
        {
            return m_dataTypeDictionary.Remove(converterObject.TypeIndex);
        }

        /// <summary>
        /// Like the other lookups below, this throws KeyNotFoundException if no converter is
        /// registered for the type.
        /// </summary>
        public static Type GetValueType(DataType dataType)
        {
            return m_dataTypeDictionary[(ushort)dataType].UnderlyingType;
        }

        public static object GetDefaultValue(DataType dataType)
        {
            return m_dataTypeDictionary[(ushort)dataType].DefaultValue;
        }

        public static int GetValueSize(DataType dataType, object value)
        {
            return m_dataTypeDictionary[(ushort)dataType].GetObjectSize(value);
        }

        public static ulong BitPack(DataType dataType, object value, int offset)
        {
            return m_dataTypeDictionary[(ushort)dataType].BitPack(value, offset);
        }

        public static object GetMinimumValue(DataType dataType)
        {
            return m_dataTypeDictionary[(ushort)dataType].MinValue;
        }

        public static object GetMaximumValue(DataType dataType)
        {
            return m_dataTypeDictionary[(ushort)dataType].MaxValue;
        }

        /// <summary>
        /// Catches every exception from Parse: FormatException when the converter rejects the text,
        /// KeyNotFoundException for an unregistered type, and anything the converter itself throws.
        /// In each case value is null and the result is false.
        /// </summary>
        public static bool TryParse(string data, DataType dataType, out object value)
        {
            try
            {
                value = Parse(data, dataType);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Convert a set of string data to the provided data type
        /// </summary>
        /// <param name="data">String data to convert</param>
        /// <param name="dataType">Data Type to convert to</param>
        /// <returns>Result</returns>
        public static object Parse(string data, DataType dataType)
        {
            object result;
            // The converter reports failure through its bool result, which is turned into an
            // exception here so that TryParse can rely on catching it.
            if (m_dataTypeDictionary[(ushort)dataType].Parse(data, out result))
            {
                return result;
            }

            throw new FormatException(string.Format("SerializationHelper: DataType.({0}) Parse() unable to parse provided string value: ({1})", dataType, data));
        }

        public static CANOpenStatus Deserialize(byte[] data, DataType dataType, out object result)
        {
            // Starts decoding at index 0 of the raw data.
            return Deserialize(data, dataType, 0, out result);
        }

        /// <summary>
        /// Convert a set of Raw Data to a set of data using the data type provided.
        /// </summary>
        /// <param name="data">Raw data to convert</param>
        /// <param name="dataType">Data Type format of the data to convert from</param>
        /// <param name="startingIndex">Index in the raw data to start from</param>
        /// <param name="result">Converted Data</param>
        /// <returns>Result</returns>
        public static CANOpenStatus Deserialize(byte[] data, DataType dataType, int startingIndex, out object result)
        {
            return m_dataTypeDictionary[(ushort)dataType].Deserialize(data, startingIndex, out result);
        }

        /// <summary>
        /// Convert a set of data to a raw data set using the data type provided.
        /// </summary>
        /// <param name="data">Data to convert</param>
        /// <param name="dataType">Data Type to format the data as</param>
        /// <param name="result">Raw Data Output</param>
        /// <returns>Result</returns>
        public static CANOpenStatus Serialize(object data, DataType dataType, out byte[] result)
        {
            return m_dataTypeDictionary[(ushort)dataType].Serialize(data, out result);
        }

        #endregion

        #region
        /// <summary>
        /// Little-endian: the low byte goes first, then the value shifts right by 8 each pass;
        /// 0x1234 with length 2 gives {0x34, 0x12}. Bytes past the eighth come out 0.
        /// </summary>
        internal static byte[] ConvertValueToByteArray(ulong value, byte length)
        {
            byte[] buffer = new byte[length];

            for (int count = 0; count < length; count++)
            {
                buffer[count] = (byte)value;
                value >>= 8;
            }
            return buffer;
        }

        /// <summary>
        /// Signed variant; the right shift is arithmetic, so a negative value fills any bytes past
        /// the eighth with 0xFF. A length shorter than the value truncates its high bytes.
        /// </summary>
        internal static byte[] ConvertValueToByteArray(long value, byte length)
        {
            byte[] buffer = new byte[length];

            for (int count = 0; count < length; count++)
            {
                buffer[count] = (byte)value;
                value >>= 8;
            }
            return buffer;
        }

        /// <summary>
        /// Writes into the caller's buffer starting at offset; offset + length must fit within the
        /// buffer or an IndexOutOfRangeException is thrown part-way, after the earlier bytes are
        /// written.
        /// </summary>
        internal static void ConvertValueToByteArray(ulong value, byte[] buffer, byte offset, byte length)
        {
            for (int count = 0; count < length; count++)
            {
                buffer[offset + count] = (byte)value;
                value >>= 8;
            }
        }

        internal static void ConvertValueToByteArray(long value, byte[] buffer, byte offset, byte length)
        {
            for (int count = 0; count < length; count++)
            {
                buffer[offset + count] = (byte)value;
                value >>= 8;
            }
        }

        /// <summary>
        /// Walks from the highest-addressed byte down, shifting left before each add, so {0x34,
        /// 0x12} reads as 0x1234 (little-endian).
        /// </summary>
        internal static ulong ConvertByteArrayToUValue(byte[] buffer, byte offset, byte length)
        {
            ulong value = 0;

            for (; length > 0; length--)
                value = (value << 8) + buffer[offset + length - 1];

            return value;
        }

        /// <summary>
        /// No sign extension for lengths under 8: two bytes {0xFF, 0xFF} give 65535. The narrowing
        /// casts in the getters below restore the sign, e.g. (short)65535 is -1.
        /// </summary>
        internal static long ConvertByteArrayToValue(byte[] buffer, byte offset, byte length)
        {
            long value = 0;

            for (; length > 0; length--)
                value = (value << 8) + buffer[offset + length - 1];

            return value;
        }

        internal static byte GetByteValue(byte[] buffer, byte offset)
        {
            return (byte)ConvertByteArrayToValue(buffer, offset, 1);
        }

        internal static sbyte GetSByteValue(byte[] buffer, byte offset)
        {
            // Casting the 0 to 255 result to sbyte reinterprets it, so 0xFF reads as -1.
            return (sbyte)ConvertByteArrayToValue(buffer, offset, 1);
        }

        internal static ushort GetUshortValue(byte[] buffer, byte offset)
        {
            return (ushort)ConvertByteArrayToUValue(buffer, offset, 2);
        }

        internal static short GetShortValue(byte[] buffer, byte offset)
        {
            // The cast to short takes the low 16 bits, turning 0xFFFF into -1.
            return (short)ConvertByteArrayToValue(buffer, offset, 2);
        }

        /// <summary>
        /// Three bytes, zero-extended; {0xFF, 0xFF, 0xFF} gives 16,777,215.
        /// </summary>
        internal static uint GetU24Value(byte[] buffer, byte offset)
        {
            return (uint)ConvertByteArrayToUValue(buffer, offset, 3);
        }

        internal static int Get24Value(byte[] buffer, byte offset)
        {
            // For a 3-byte value the cast to int does not sign-extend, so the shifts move bit 23 into
            // the sign bit and back; {0xFF, 0xFF, 0xFF} reads as -1.
            return ((int)ConvertByteArrayToValue(buffer, offset, 3) << 8) >> 8;
        }

        internal static uint GetUintValue(byte[] buffer, byte offset)
        {
            return (uint)ConvertByteArrayToUValue(buffer, offset, 4);
        }

        internal static int GetIntValue(byte[] buffer, byte offset)
        {
            // The four bytes fill the whole int, so the cast alone gives the sign.
            return (int)ConvertByteArrayToValue(buffer, offset, 4);
        }

        internal static void SetByteValue(byte value, byte[] buffer, byte offset)
        {
            // Writes exactly one byte at offset; the other bytes of the buffer are left unchanged.
            ConvertValueToByteArray(value, buffer, offset, 1);
        }

        internal static void SetUshortValue(UInt16 value, byte[] buffer, byte offset)
        {
            ConvertValueToByteArray(value, buffer, offset, 2);
        }

        internal static void SetShortValue(Int16 value, byte[] buffer, byte offset)
        {
            // Int16 widens to the long overload; -1 writes {0xFF, 0xFF}.
            ConvertValueToByteArray(value, buffer, offset, 2);
        }

        internal static void SetU24Value(uint value, byte[] buffer, byte offset)
        {
            // Only the low three bytes are written, so any bits above bit 23 of value are dropped.
            ConvertValueToByteArray(value, buffer, offset, 3);
        }

        internal static void Set24Value(int value, byte[] buffer, byte offset)
        {
            // Keeps the low three bytes of the two's-complement value, so -1 writes {0xFF, 0xFF,
            // 0xFF}; Get24Value reads this back as -1.
            ConvertValueToByteArray(value, buffer, offset, 3);
        }
        internal static void SetUintValue(UInt32 value, byte[] buffer, byte offset)
        {
            ConvertValueToByteArray(value, buffer, offset, 4);
        }

        internal static void SetIntValue(Int32 value, byte[] buffer, byte offset)
        {
            // Int32 widens to the long overload and fills four bytes; the sign is carried in the
            // top bit of the last byte.
            ConvertValueToByteArray(value, buffer, offset, 4);
        }

        internal static void SetUlongValue(UInt64 value, byte[] buffer, byte offset)
        {
            // Full eight bytes, so no bits are dropped; the buffer needs at least offset + 8
            // bytes.
            ConvertValueToByteArray(value, buffer, offset, 8);
        }

        internal static void SetLongValue(Int64 value, byte[] buffer, byte offset)
        {
            // Signed eight-byte write; the bytes match the unsigned case for the same bit pattern.
            ConvertValueToByteArray(value, buffer, offset, 8);
        }
        #endregion
    }
}
