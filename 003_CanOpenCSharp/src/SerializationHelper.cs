/*
 * Converts values between CANopen data types and CLR values. A lookup maps each DataType to the
 * CLR type used to hold it, Convert parses text into that type, and Deserialize and Serialize move
 * between byte arrays and values through BitConverter in the machine's byte order. Integers 24 to
 * 56 bits wide are padded into the next wider CLR integer on read and cut to their width on write.
 * The three Try variants wrap their operation, turning any exception into false with a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CanOpenCSharp
{
    public static class SerializationHelper
    {
        /// <summary>
        /// Maps each DataType to the CLR type that holds it. The 24-bit types share int/UInt32, and
        /// the 40 to 56-bit types share long/UInt64 with the 64-bit ones. DOMAIN, EMCY and the
        /// PDO/SDO parameter types map to object and have no case in Deserialize or Serialize,
        /// which throw NotImplementedException for them.
        /// </summary>
        private static Dictionary<DataType, Type> m_dataTypeDictionary = new Dictionary<DataType, Type>()
        {
            { DataType.BOOLEAN, typeof(bool) },
            { DataType.INTEGER8, typeof(sbyte) },
            { DataType.INTEGER16, typeof(Int16) },
            { DataType.INTEGER24, typeof(int) },
            { DataType.INTEGER32, typeof(int) },
            { DataType.INTEGER40, typeof(long) },
            { DataType.INTEGER48, typeof(long) },
            { DataType.INTEGER56, typeof(long) },
            { DataType.INTEGER64, typeof(long) },
            { DataType.UNSIGNED8, typeof(byte) },
            { DataType.UNSIGNED16, typeof(UInt16) },
            { DataType.UNSIGNED24, typeof(UInt32) },
            { DataType.UNSIGNED32, typeof(UInt32) },
            { DataType.UNSIGNED40, typeof(UInt64) },
            { DataType.UNSIGNED48, typeof(UInt64) },
            { DataType.UNSIGNED56, typeof(UInt64) },
            { DataType.UNSIGNED64, typeof(UInt64) },
            { DataType.REAL32, typeof(float) },
            { DataType.REAL64, typeof(double) },
            { DataType.VISIBLE_STRING, typeof(string) },
            { DataType.OCTET_STRING, typeof(string) },
            { DataType.UNICODE_STRING, typeof(string) },
            { DataType.TIME_OF_DAY, typeof(TimeOfDay) },
            { DataType.TIME_DIFFERENCE, typeof(TimeDifference) },
            { DataType.DOMAIN, typeof(object) },
            { DataType.EMCY, typeof(object) },
            { DataType.PDO_COMMUNICATION_PARAMETER, typeof(object) },
            { DataType.PDO_MAPPING, typeof(object) },
            { DataType.SDO_PARAMETER, typeof(object) }
        };

        /// <summary>
        /// An extension on DataType that returns its mapped CLR type; a value absent from the map
        /// throws NotImplementedException rather than returning null.
        /// </summary>
        public static Type GetValueType(this DataType dataType)
        {
            if (m_dataTypeDictionary.ContainsKey(dataType))
            {
                return m_dataTypeDictionary[dataType];
            }

            throw new NotImplementedException("SerializationHelper: DataType.Unknown GetValueType() not implemented");
        }

        /// <summary>
        /// Any exception from Convert, whether from an unparseable string, an overflow or an
        /// unmapped type, yields false and a null value.
        /// </summary>
        public static bool TryConvert(string data, DataType dataType, out object value)
        {
            try
            {
                value = Convert(data, dataType);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Parses text with Convert.ChangeType into the mapped CLR type using the current culture.
        /// For example, "-5" as INTEGER16 gives a boxed Int16 of -5, while "300" as UNSIGNED8
        /// throws OverflowException.
        /// </summary>
        public static object Convert(string data, DataType dataType)
        {
            if(m_dataTypeDictionary.ContainsKey(dataType))
            {
                return System.Convert.ChangeType(data, m_dataTypeDictionary[dataType]);
            }

            throw new NotImplementedException("SerializationHelper: DataType.Unknown Convert() not implemented");
        }

        /// <summary>
        /// Works like TryConvert: any failure, including a too-short array, becomes false with
        /// value null.
        /// </summary>
        public static bool TryDeserialize(byte[] data, DataType dataType, out object value)
        {
            try
            {
                value = Deserialize(data, dataType);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Reads from the start of the array.
        /// </summary>
        public static object Deserialize(byte[] data, DataType dataType)
        {
            return Deserialize(data, dataType, 0);
        }

        /// <summary>
        /// Reads one value at startingIndex. Fixed-width types use BitConverter and ignore bytes
        /// past their width, and an array too short for the type throws.
        /// </summary>
        public static object Deserialize(byte[] data, DataType dataType, int startingIndex)
        {
            switch (dataType)
            {
                case DataType.BOOLEAN:
                    // Any nonzero byte at startingIndex reads as true.
                    return BitConverter.ToBoolean(data, startingIndex);
                case DataType.INTEGER8:
                    // The unchecked cast reinterprets the byte as signed, so 0xFF becomes -1.
                    return (sbyte)data[startingIndex];
                case DataType.INTEGER16:
                    return BitConverter.ToInt16(data, startingIndex);
                case DataType.INTEGER32:
                    return BitConverter.ToInt32(data, startingIndex);
                case DataType.INTEGER64:
                    return BitConverter.ToInt64(data, startingIndex);
                case DataType.UNSIGNED8:
                    return data[startingIndex];
                case DataType.UNSIGNED16:
                    return BitConverter.ToUInt16(data, startingIndex);
                case DataType.UNSIGNED32:
                    return BitConverter.ToUInt32(data, startingIndex);
                case DataType.UNSIGNED64:
                    return BitConverter.ToUInt64(data, startingIndex);
                case DataType.REAL32:
                    return BitConverter.ToSingle(data, startingIndex);
                case DataType.REAL64:
                    return BitConverter.ToDouble(data, startingIndex);
                case DataType.VISIBLE_STRING:
                    // The zero check covers the whole array, not just the part from startingIndex.
                    // An all-zero buffer gives an empty string; otherwise every byte from
                    // startingIndex to the end is decoded, with trailing zero bytes kept as NUL
                    // characters.
                    if (data.Sum(x => x) != 0)
                        return Encoding.ASCII.GetString(data, startingIndex, data.Length - startingIndex);
                    return string.Empty;
                case DataType.OCTET_STRING:
                    if (data.Sum(x => x) != 0)
                        return Encoding.UTF8.GetString(data, startingIndex, data.Length - startingIndex);
                    return string.Empty;
                case DataType.UNICODE_STRING:
                    // Encoding.Unicode is UTF-16 little-endian, two bytes per character.
                    if (data.Sum(x => x) != 0)
                        return Encoding.Unicode.GetString(data, startingIndex, data.Length - startingIndex);
                    return string.Empty;
                case DataType.TIME_OF_DAY:
                    // Reading the layout is delegated to TimeOfDay, starting at startingIndex.
                    TimeOfDay timeOfDay = new TimeOfDay();
                    timeOfDay.Deserialize(data, startingIndex);
                    return timeOfDay;
                case DataType.TIME_DIFFERENCE:
                    TimeDifference timeDifference = new TimeDifference();
                    timeDifference.Deserialize(data, startingIndex);
                    return timeDifference;
                case DataType.INTEGER24:
                    {
                        // Three bytes go into the low end of a zeroed 4-byte buffer. Shifting left
                        // 8 and then arithmetically right 8 copies bit 23 into the top byte. On a
                        // little-endian machine, FF FF FF reads as 0x00FFFFFF, then 0xFFFFFF00,
                        // then -1, while 05 00 00 stays 5.
                        byte[] integer24Bytes = new byte[4];
                        Array.Copy(data, startingIndex, integer24Bytes, 0, 3);
                        return BitConverter.ToInt32(integer24Bytes, 0) << 8 >> 8;
                    }
                case DataType.INTEGER40:
                    {
                        // This is the same sign extension over 64 bits: five bytes leave 24 unused
                        // high bits, hence the shift of 24, and INTEGER48 and INTEGER56 use 16 and
                        // 8.
                        byte[] integer40Bytes = new byte[8];
                        Array.Copy(data, startingIndex, integer40Bytes, 0, 5);
                        return BitConverter.ToInt64(integer40Bytes, 0) << 24 >> 24;
                    }
                case DataType.INTEGER48:
                    {
                        byte[] integer48Bytes = new byte[8];
                        Array.Copy(data, startingIndex, integer48Bytes, 0, 6);
                        return BitConverter.ToInt64(integer48Bytes, 0) << 16 >> 16;
                    }
                case DataType.INTEGER56:
                    {
                        byte[] integer56Bytes = new byte[8];
                        Array.Copy(data, startingIndex, integer56Bytes, 0, 7);
                        return BitConverter.ToInt64(integer56Bytes, 0) << 8 >> 8;
                    }
                case DataType.UNSIGNED24:
                    {
                        // Unsigned widths need no sign extension because the zeroed upper bytes
                        // already give the value, so FF FF FF reads as 16777215.
                        byte[] unsigned24Bytes = new byte[4];
                        Array.Copy(data, startingIndex, unsigned24Bytes, 0, 3);
                        return BitConverter.ToUInt32(unsigned24Bytes, 0);
                    }
                case DataType.UNSIGNED40:
                    {
                        byte[] unsigned40Bytes = new byte[8];
                        Array.Copy(data, startingIndex, unsigned40Bytes, 0, 5);
                        return BitConverter.ToUInt64(unsigned40Bytes, 0);
                    }
                case DataType.UNSIGNED48:
                    {
                        byte[] unsigned48Bytes = new byte[8];
                        Array.Copy(data, startingIndex, unsigned48Bytes, 0, 6);
                        return BitConverter.ToUInt64(unsigned48Bytes, 0);
                    }
                case DataType.UNSIGNED56:
                    {
                        byte[] unsigned56Bytes = new byte[8];
                        Array.Copy(data, startingIndex, unsigned56Bytes, 0, 7);
                        return BitConverter.ToUInt64(unsigned56Bytes, 0);
                    }

            }

            // Reached by the types mapped to object and by any DataType outside the cases above.
            throw new NotImplementedException(
                string.Format("SerializationHelper: DataType.{0} Deserialize() not implemented", dataType));
        }

        /// <summary>
        /// Any failure, such as an out-of-range number, a wrongly typed time value or an unmapped
        /// type, gives false with value null.
        /// </summary>
        public static bool TrySerialize(object data, DataType dataType, out byte[] value)
        {
            try
            {
                value = Serialize(data, dataType);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an array as long as the type's width, or the encoded length for strings. Numbers
        /// go through System.Convert first, so strings such as "12" and other numeric types are
        /// accepted, null becomes zero and out-of-range values throw OverflowException.
        /// </summary>
        public static byte[] Serialize(object data, DataType dataType)
        {
            switch (dataType)
            {
                case DataType.BOOLEAN:
                    // BitConverter writes a bool as one byte, 1 or 0.
                    return BitConverter.GetBytes(System.Convert.ToBoolean(data));
                case DataType.INTEGER8:
                    // The value is range-checked as sbyte first and its bits then reinterpreted,
                    // so -1 is written as 0xFF and 200 throws.
                    return new byte[] { (byte)System.Convert.ToSByte(data) };
                case DataType.INTEGER16:
                    return BitConverter.GetBytes(System.Convert.ToInt16(data));
                case DataType.INTEGER32:
                    return BitConverter.GetBytes(System.Convert.ToInt32(data));
                case DataType.INTEGER64:
                    return BitConverter.GetBytes(System.Convert.ToInt64(data));
                case DataType.UNSIGNED8:
                    return new byte[] { System.Convert.ToByte(data) };
                case DataType.UNSIGNED16:
                    return BitConverter.GetBytes(System.Convert.ToUInt16(data));
                case DataType.UNSIGNED32:
                    return BitConverter.GetBytes(System.Convert.ToUInt32(data));
                case DataType.UNSIGNED64:
                    return BitConverter.GetBytes(System.Convert.ToUInt64(data));
                case DataType.REAL32:
                    return BitConverter.GetBytes(System.Convert.ToSingle(data));
                case DataType.REAL64:
                    return BitConverter.GetBytes(System.Convert.ToDouble(data));
                case DataType.VISIBLE_STRING:
                    {
                        // Convert.ToString turns null into an empty string, which is written as a
                        // zero-length array; no terminator or padding is added.
                        string strData = System.Convert.ToString(data);
                        if (!string.IsNullOrEmpty(strData))
                        {
                            return Encoding.ASCII.GetBytes(strData);
                        }
                        return new byte[0];
                    }
                case DataType.OCTET_STRING:
                    {
                        string strData = System.Convert.ToString(data);
                        if (!string.IsNullOrEmpty(strData))
                        {
                            return Encoding.UTF8.GetBytes(strData);
                        }
                        return new byte[0];
                    }
                case DataType.UNICODE_STRING:
                    {
                        string strData = System.Convert.ToString(data);
                        if (!string.IsNullOrEmpty(strData))
                        {
                            // Two bytes per character in UTF-16 little-endian, without a
                            // byte-order mark.
                            return Encoding.Unicode.GetBytes(strData);
                        }
                        return new byte[0];
                    }
                case DataType.TIME_OF_DAY:
                    // A null value or a value that is not a TimeOfDay throws here; the layout
                    // comes from TimeOfDay.Serialize.
                    return ((TimeOfDay)data).Serialize();
                case DataType.TIME_DIFFERENCE:
                    return ((TimeDifference)data).Serialize();
                case DataType.INTEGER24:
                    {
                        // The range is checked only against Int32, then the first three bytes of
                        // the machine-order array are kept. On little-endian hardware 0x01000005
                        // is written as 05 00 00 and -1 as FF FF FF, which Deserialize reads back
                        // as 5 and -1.
                        byte[] integer24Bytes = new byte[3];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToInt32(data)), integer24Bytes, 3);
                        return integer24Bytes;
                    }
                case DataType.INTEGER40:
                    {
                        // The same truncation applies from an Int64: the 40, 48 and 56-bit types
                        // keep the first 5, 6 and 7 bytes.
                        byte[] integer40Bytes = new byte[5];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToInt64(data)), integer40Bytes, 5);
                        return integer40Bytes;
                    }
                case DataType.INTEGER48:
                    {
                        byte[] integer48Bytes = new byte[6];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToInt64(data)), integer48Bytes, 6);
                        return integer48Bytes;
                    }
                case DataType.INTEGER56:
                    {
                        byte[] integer56Bytes = new byte[7];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToInt64(data)), integer56Bytes, 7);
                        return integer56Bytes;
                    }
                case DataType.UNSIGNED24:
                    {
                        // Negative input throws OverflowException in ToUInt32, but values above
                        // 16777215 are cut to their low three bytes.
                        byte[] unsigned24Bytes = new byte[3];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToUInt32(data)), unsigned24Bytes, 3);
                        return unsigned24Bytes;
                    }
                case DataType.UNSIGNED40:
                    {
                        byte[] unsigned40Bytes = new byte[5];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToUInt64(data)), unsigned40Bytes, 5);
                        return unsigned40Bytes;
                    }
                case DataType.UNSIGNED48:
                    {
                        byte[] unsigned48Bytes = new byte[6];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToUInt64(data)), unsigned48Bytes, 6);
                        return unsigned48Bytes;
                    }
                case DataType.UNSIGNED56:
                    {
                        byte[] unsigned56Bytes = new byte[7];
                        Array.Copy(BitConverter.GetBytes(System.Convert.ToUInt64(data)), unsigned56Bytes, 7);
                        return unsigned56Bytes;
                    }

            }

            // Reached for the object-mapped types, as in Deserialize.
            throw new NotImplementedException(
                string.Format("SerializationHelper: DataType.{0} Serialize() not implemented", dataType));
        }
    }
}
