using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using CommonToolLibrary;
using CommonToolLibrary.NativeMethodsInterface;

namespace CommonToolLibrary
{
    public static class Extensions
    {
        #region Private Members
        #region PInvoke Declarations

        /// <summary>
        /// Boxed as IntPtr so they can be passed straight as the wParam of SendMessage;
        /// WM_SETREDRAW reads 1 as "redraw on" and 0 as "redraw off".
        /// </summary>
        private static readonly IntPtr TRUE = new IntPtr(1);
        private static readonly IntPtr FALSE = new IntPtr(0);

        /// <summary>
        /// Base of the edit-control message range; the cue banner message is the first entry after
        /// it.
        /// </summary>
        private const uint ECM_FIRST = 0x1500;   // Edit control messages
        private const uint EM_SETCUEBANNER = ECM_FIRST + 1;
        private const int WM_SETREDRAW = 0x000B;

        #endregion

        #region Conversion Fields

        /// <summary>
        /// Upper-case digits indexed by nibble value, so every byte becomes exactly two characters.
        /// </summary>
        private const string HEX_ALPHABET = "0123456789ABCDEF";

        #endregion

        #region Numeric Fields

        /// <summary>
        /// Accepts 0x hex, 0b binary, leading-zero octal, or a decimal with optional sign, fraction
        /// and positive exponent. A sign is not allowed before the hex, binary or octal forms, and
        /// no spaces are allowed anywhere.
        /// </summary>
        private static readonly Regex m_isNumericRegex = new Regex(
            @"^(0x[0-9a-fA-F]+|0b[01]+|0[0-7]+|((?!0)|[-+]|(?=0+\.|0$))(\d*\.)?\d+(e\d+)?)$",
            RegexOptions.Compiled);

        #endregion

        #region Size Fields

        /// <summary>
        /// One row of the file-size table: values below Threshold are divided by Factor and shown
        /// with Extension.
        /// </summary>
        private struct FileSizeParameter
        {
            public double Threshold;
            public double Factor;
            public string Extension;

            public FileSizeParameter(double threshold, double factor, string extension)
            {
                Threshold = threshold;
                Factor = factor;
                Extension = extension;
            }
        }

        /// <summary>
        /// Rows must stay in ascending Threshold order because ToFileSize takes the first row that
        /// fits. The last row uses Double.MaxValue so every finite size matches a row.
        /// </summary>
        private static readonly FileSizeParameter[] m_sizeMap =
        {
            new FileSizeParameter(Math.Pow(1024, 1), 1, "bytes"),
            new FileSizeParameter(Math.Pow(1024, 2), Math.Pow(1024, 1), "KB"),
            new FileSizeParameter(Math.Pow(1024, 3), Math.Pow(1024, 2), "MB"),
            new FileSizeParameter(Math.Pow(1024, 4), Math.Pow(1024, 3), "GB"),
            new FileSizeParameter(Math.Pow(1024, 5), Math.Pow(1024, 4), "TB"),
            new FileSizeParameter(Math.Pow(1024, 6), Math.Pow(1024, 5), "PB"),
            new FileSizeParameter(Math.Pow(1024, 7), Math.Pow(1024, 6), "EB"),
            new FileSizeParameter(Math.Pow(1024, 8), Math.Pow(1024, 7), "ZB"),
            new FileSizeParameter(Double.MaxValue, Math.Pow(1024, 8), "YB"),
        };

        #endregion
        #endregion
        #region Public Extensions (SystemTypes)

        #region Generic Extensions

        /// <summary>
        /// Determines whether the specified object is a member of the provided list.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">The object to find.</param>
        /// <param name="list">An array containing multiple values of the same type to check the source against.</param>
        /// <returns></returns>
        public static bool IsAnyOf<T>(this T source, params T[] list)
        {
            // The cast to object lets a null check compile for an unconstrained T; value types
            // never take this branch.
            if (null == (object)source)
                throw new ArgumentNullException("source");
            // Throws if list is null; an empty list gives false.
            return list.Contains(source);
        }

        /// <summary>
        /// Limits the value to the range between the specified minimum and maximum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="val"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // Assumes min <= max; if they are swapped, a value below min still returns min.
            if (val.CompareTo(min) < 0)
                return min;
            if (val.CompareTo(max) > 0)
                return max;
            return val;
        }

        /// <summary>
        /// Limits the value to be no less than the specified minimum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="val"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        public static T ClampMin<T>(this T val, T min) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0)
                return min;
            return val;
        }

        /// <summary>
        /// Limits the value to be no greater than the specified maximum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="val"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static T ClampMax<T>(this T val, T max) where T : IComparable<T>
        {
            if (val.CompareTo(max) > 0)
                return max;
            return val;
        }

        #endregion

        #region Int32 Extensions

        /// <summary>
        /// Calculates the assigned value by mapping the value between the supplied ranges.
        /// </summary>
        /// <param name="value">The original value.</param>
        /// <param name="fromLow">Lower bound of the value's current range.</param>
        /// <param name="fromHigh">Upper bound of the value's current range.</param>
        /// <param name="toLow">Lower bound of the value's target range.</param>
        /// <param name="toHigh">Upper bound of the value's target range.</param>
        /// <returns></returns>
        public static int RemapBounds(this int value, int fromLow, int fromHigh, int toLow, int toHigh)
        {
            // Integer math multiplies before dividing to keep precision, so the product can
            // overflow. The result truncates toward zero: 5 mapped from 0..10 to 0..3 gives 15/10
            // + 0 = 1. Equal fromLow and fromHigh throw DivideByZeroException.
            return ((value - fromLow) * (toHigh - toLow)) / (fromHigh - fromLow) + toLow;
        }

        #endregion

        #region Double Extensions

        /// <summary>
        /// Calculates the assigned value by mapping the value between the supplied ranges.
        /// </summary>
        /// <param name="value">The original value.</param>
        /// <param name="fromLow">Lower bound of the value's current range.</param>
        /// <param name="fromHigh">Upper bound of the value's current range.</param>
        /// <param name="toLow">Lower bound of the value's target range.</param>
        /// <param name="toHigh">Upper bound of the value's target range.</param>
        /// <returns></returns>
        public static double RemapBounds(this double value, double fromLow, double fromHigh, double toLow, double toHigh)
        {
            // Equal fromLow and fromHigh divide by zero and give Infinity or NaN rather than
            // throwing. Example: 5 mapped from 0..10 to 0..3 gives 1.5.
            return ((value - fromLow) * (toHigh - toLow)) / (fromHigh - fromLow) + toLow;
        }

        #endregion

        #region Decimal Extensions

        /// <summary>
        /// Calculates the assigned value by mapping the value between the supplied ranges.
        /// </summary>
        /// <param name="value">The original value.</param>
        /// <param name="fromLow">Lower bound of the value's current range.</param>
        /// <param name="fromHigh">Upper bound of the value's current range.</param>
        /// <param name="toLow">Lower bound of the value's target range.</param>
        /// <param name="toHigh">Upper bound of the value's target range.</param>
        /// <returns></returns>
        public static decimal RemapBounds(this decimal value, decimal fromLow, decimal fromHigh, decimal toLow,
            decimal toHigh)
        {
            // Equal fromLow and fromHigh throw DivideByZeroException.
            return ((value - fromLow) * (toHigh - toLow)) / (fromHigh - fromLow) + toLow;
        }

        #endregion
        #endregion
        #region Public Extensions (Collections)

        #region Generic Extensions

        /// <summary>
        /// Determines whether the value lies between the specified minimum and maximum (inclusive).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="val"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static bool IsBetween<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // Both ends are inclusive, so IsBetween(5, 5, 5) is true.
            return val.CompareTo(min) >= 0 && val.CompareTo(max) <= 0;
        }

        #endregion

        #region ObservableCollection<T> Extensions

        /// <summary>
        /// Adds a set of items to the collection.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collection"></param>
        /// <param name="itemsToAdd"></param>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> itemsToAdd)
        {
            // Adds one item at a time, so the collection raises one CollectionChanged event per
            // item.
            foreach (var item in itemsToAdd)
                collection.Add(item);
        }

        #endregion
        #endregion
        #region Public Extensions (Systems.Maths)

        #region Double Extensions

        /// <summary>
        /// Converts an angle's parameter from radians to degrees. (360 degrees)
        /// </summary>
        /// <param name="radians"></param>
        /// <returns></returns>
        public static float RadsToDegrees(this float radians)
        {
            return (float)(radians * 180.0 / Math.PI);
        }

        /// <summary>
        /// Converts an angle's parameter from radians to degrees. (360 degrees)
        /// </summary>
        /// <param name="radians"></param>
        /// <returns></returns>
        public static double RadsToDegrees(this double radians)
        {
            return (radians * 180.0 / Math.PI);
        }

        /// <summary>
        /// Converts an angle's parameter from degrees to radians. (2PI rads)
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public static float DegreesToRads(this float degrees)
        {
            return (float)(degrees * Math.PI / 180.0);
        }

        /// <summary>
        /// Converts an angle's parameter from degrees to radians. (2PI rads)
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public static double DegreesToRads(this double degrees)
        {
            return (degrees * Math.PI / 180.0);
        }

        #endregion
        #endregion
        #region Public Extensions (BitFields)

        #region Bit Extensions

        /// <summary>
        /// Converts a BitArray to a byte.
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static byte ToByte(this BitArray bitArray)
        {
            // Resizing to one byte keeps bits 0-7 and drops the rest; an empty BitArray is padded
            // to a zero byte.
            var bytes = ToByteArray(bitArray);
            Array.Resize(ref bytes, 1);
            return bytes[0];
        }

        /// <summary>
        /// Converts a BitArray to a short.
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static short ToShort(this BitArray bitArray)
        {
            // Pads or truncates to two bytes, read in the machine's byte order, which is
            // little-endian on the platforms BitConverter normally runs on.
            var bytes = ToByteArray(bitArray);
            Array.Resize(ref bytes, 2);
            return BitConverter.ToInt16(bytes, 0);
        }

        /// <summary>
        /// Converts a BitArray to an int.
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static int ToInt(this BitArray bitArray)
        {
            var bytes = ToByteArray(bitArray);
            Array.Resize(ref bytes, 4);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Converts a BitArray to a long.
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static long ToLong(this BitArray bitArray)
        {
            var bytes = ToByteArray(bitArray);
            Array.Resize(ref bytes, 8);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Converts a BitArray to a byte[].
        /// </summary>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this BitArray bitArray)
        {
            // An empty BitArray gives an empty array, so callers that resize get zero.
            if (bitArray.Count == 0)
                return new byte[0];

            var index = 0;
            var bitCount = bitArray.Count;
            var toReturn = new List<byte>();
            var max = 0;

            // Packs the bits LSB-first: bit index*8+k goes into bit k of byte index. A final
            // partial byte keeps its high bits zero; for example 10 bits produce 2 bytes.
            while (bitCount > 0)
            {
                toReturn.Add(0);
                max = Math.Min(8, bitCount);

                for (var k = 0; k < max; k++)
                {
                    // Bits in the same byte never overlap, so += acts like OR and cannot carry.
                    toReturn[index] += (byte)(bitArray.Get(index * 8 + k) ? (1 << k) : 0);
                    bitCount--;
                }
                index++;
            }

            return toReturn.ToArray();
        }

        #endregion

        #region Long Extensions
        /// <summary>
        /// Sets a bit in an <see cref="Int64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static long BitwiseSet(this long value, int index) { return value | (1L << index); }
        /// <summary>
        /// Clears a bit in an <see cref="Int64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static long BitwiseUnset(this long value, int index) { return value & ~(1L << index); }
        /// <summary>   
        /// Toggles a bit in an <see cref="Int64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static long BitwiseToggle(this long value, int index) { return value ^ (1L << index); }
        /// <summary>
        /// Toggles a bit in an <see cref="Int64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        public static long BitwiseModify(this long value, int index, bool part)
        {
            // index is masked to its low 6 bits by C# shift rules, so 64 acts like 0. Masking with
            // bit keeps only the target position from the shifted flag.
            long bit = 1L << index;
            // true gives 1 and false gives 0.
            long modify = Convert.ToInt64(part);
            return (value & ~bit) | (((modify << index) & bit));
        }
        /// <summary>
        /// Determines if a bit in an <see cref="Int64"/> is set.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool BitwiseIsSet(this long value, int index) { return (value & (1L << index)) != 0; }

        #endregion

        #region ULong Extensions
        /// <summary>
        /// Sets a bit in an <see cref="UInt64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ulong BitwiseSet(this ulong value, int index) { return value | (1UL << index); }
        /// <summary>
        /// Clears a bit in an <see cref="UInt64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ulong BitwiseUnset(this ulong value, int index) { return value & ~(1UL << index); }
        /// <summary>   
        /// Toggles a bit in an <see cref="UInt64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ulong BitwiseToggle(this ulong value, int index) { return value ^ (1UL << index); }
        /// <summary>
        /// Toggles a bit in an <see cref="UInt64"/> to the specified value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        public static ulong BitwiseModify(this ulong value, int index, bool part)
        {
            ulong bit = 1UL << index;
            ulong modify = Convert.ToUInt64(part);
            return (value & ~bit) | (((modify << index) & bit));
        }
        /// <summary> 
        /// Determines if a bit in an <see cref="UInt64"/> is set.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool BitwiseIsSet(this ulong value, int index) { return (value & (1UL << index)) != 0; }

        #endregion

        #region Int Extensions

        public static int BitwiseSet(this int value, int index)
        {
            // Widening to Int64 sign-extends, and the cast back keeps the low 32 bits. Index 31
            // sets the sign bit; indexes 32-63 affect only the discarded bits, so the int comes
            // back unchanged.
            return (int)((Int64)value).BitwiseSet(index);
        }

        public static int BitwiseUnset(this int value, int index)
        {
            return (int)((Int64)value).BitwiseUnset(index);
        }

        public static int BitwiseToggle(this int value, int index)
        {
            return (int)((Int64)value).BitwiseToggle(index);
        }

        public static int BitwiseModify(this int value, int index, bool part)
        {
            return (int)((Int64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this int value, int index)
        {
            return ((Int64)value).BitwiseIsSet(index);
        }
        #endregion

        #region UInt Extensions

        public static uint BitwiseSet(this uint value, int index)
        {
            // Widening from uint zero-extends, so indexes 32-63 are lost when the result is cast
            // back to uint.
            return (uint)((UInt64)value).BitwiseSet(index);
        }

        public static uint BitwiseUnset(this uint value, int index)
        {
            return (uint)((UInt64)value).BitwiseUnset(index);
        }

        public static uint BitwiseToggle(this uint value, int index)
        {
            return (uint)((UInt64)value).BitwiseToggle(index);
        }

        public static uint BitwiseModify(this uint value, int index, bool part)
        {
            return (uint)((UInt64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this uint value, int index)
        {
            return ((UInt64)value).BitwiseIsSet(index);
        }
        #endregion

        #region Short Extensions

        public static short BitwiseSet(this short value, int index)
        {
            // Indexes 16 and above change only bits that the cast back to short discards.
            return (short)((Int64)value).BitwiseSet(index);
        }

        public static short BitwiseUnset(this short value, int index)
        {
            return (short)((Int64)value).BitwiseUnset(index);
        }

        public static short BitwiseToggle(this short value, int index)
        {
            return (short)((Int64)value).BitwiseToggle(index);
        }

        public static short BitwiseModify(this short value, int index, bool part)
        {
            return (short)((Int64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this short value, int index)
        {
            return ((Int64)value).BitwiseIsSet(index);
        }
        #endregion

        #region UShort Extensions

        public static ushort BitwiseSet(this ushort value, int index)
        {
            return (ushort)((UInt64)value).BitwiseSet(index);
        }

        public static ushort BitwiseUnset(this ushort value, int index)
        {
            return (ushort)((UInt64)value).BitwiseUnset(index);
        }

        public static ushort BitwiseToggle(this ushort value, int index)
        {
            return (ushort)((UInt64)value).BitwiseToggle(index);
        }

        public static ushort BitwiseModify(this ushort value, int index, bool part)
        {
            return (ushort)((UInt64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this ushort value, int index)
        {
            return ((UInt64)value).BitwiseIsSet(index);
        }
        #endregion

        #region Byte Extensions

        public static byte BitwiseSet(this byte value, int index)
        {
            // Indexes 8 and above change only bits that the cast back to byte discards.
            return (byte)((UInt64)value).BitwiseSet(index);
        }

        public static byte BitwiseUnset(this byte value, int index)
        {
            return (byte)((UInt64)value).BitwiseUnset(index);
        }

        public static byte BitwiseToggle(this byte value, int index)
        {
            return (byte)((UInt64)value).BitwiseToggle(index);
        }

        public static byte BitwiseModify(this byte value, int index, bool part)
        {
            return (byte)((UInt64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this byte value, int index)
        {
            return ((UInt64)value).BitwiseIsSet(index);
        }

        #endregion

        #region SByte Extensions

        public static sbyte BitwiseSet(this sbyte value, int index)
        {
            // sbyte is sign-extended, so bit 7 maps to the sign of the result after the cast back.
            return (sbyte)((Int64)value).BitwiseSet(index);
        }

        public static sbyte BitwiseUnset(this sbyte value, int index)
        {
            return (sbyte)((Int64)value).BitwiseUnset(index);
        }

        public static sbyte BitwiseToggle(this sbyte value, int index)
        {
            return (sbyte)((Int64)value).BitwiseToggle(index);
        }

        public static sbyte BitwiseModify(this sbyte value, int index, bool part)
        {
            return (sbyte)((Int64)value).BitwiseModify(index, part);
        }

        public static bool BitwiseIsSet(this sbyte value, int index)
        {
            return ((Int64)value).BitwiseIsSet(index);
        }
        #endregion

        #endregion
        #region Public Extensions (Enums)

        #region Generic Extensions

        /// <summary>
        /// Determines whether all bits of the specified value are set in the enum.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool Has<T>(this Enum type, T value)
            where T : IConvertible
        {
            // Convert.ToUInt64 throws OverflowException for negative underlying values. A value of
            // 0 always returns true.
            return (Convert.ToUInt64(type) & Convert.ToUInt64(value)) == Convert.ToUInt64(value);
        }

        /// <summary>
        /// Determines whether the enum equals the specified value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool Is<T>(this Enum type, T value)
            where T : IConvertible
        {
            return (Convert.ToUInt64(type) == Convert.ToUInt64(value));
        }

        /// <summary>
        /// Returns the enum with the bits of the specified value set.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TEnum Add<TEnum, T>(this TEnum type, T value)
            where TEnum : struct, IConvertible
            where T : IConvertible
        {
            // Any combination of bits is accepted, even one that matches no named member.
            return (TEnum)Enum.ToObject(typeof(TEnum),
                                       Convert.ToUInt64(type) | Convert.ToUInt64(value));
        }

        /// <summary>
        /// Returns the enum with the bits of the specified value cleared.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TEnum Remove<TEnum, T>(this TEnum type, T value)
            where TEnum : struct, IConvertible
            where T : IConvertible
        {
            // Clears every bit that is set in value and keeps the rest.
            return (TEnum)Enum.ToObject(typeof(TEnum),
                                       Convert.ToUInt64(type) & ~Convert.ToUInt64(value));
        }

        #endregion

        #endregion
        #region Public Extensions (Arrays)

        #region Generic Extensions

        /// <summary>
        /// Inserts an item into the specified position within the array, then returns a new array with such items.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="item"></param>
        /// <param name="index"></param>
        /// <param name="resize"></param>
        /// <returns>
        /// Copy of the array with the item inserted in the specified position.
        /// </returns>
        public static T[] Insert<T>(this T[] array, int index, T item, bool resize = false)
        {
            // Without resize the length is unchanged, so the last element drops off the end. An
            // index outside the new length never matches, and with resize the loop then reads one
            // element past the source and throws.
            var length = array.Length + (resize ? 1 : 0);
            var toReturn = new T[length];
            var ndx = 0;

            for (var k = 0; k < length; k++)
            {
                if (k == index)
                {
                    toReturn.SetValue(item, k);
                    continue;
                }

                // ndx only moves past source elements that were copied, so the inserted item
                // shifts later elements right by one.
                toReturn.SetValue(array.GetValue(ndx++), k);
            }

            return toReturn;
        }

        /// <summary>
        /// Removes the item at the specified position within the array, then returns a new array with such items.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <param name="resize"></param>
        /// <returns>
        /// Copy of the array with the item removed from the specified position.
        /// </returns>
        public static T[] Remove<T>(this T[] array, int index, bool resize = false)
        {
            // Without resize the length is unchanged, and the freed last slot keeps default(T).
            var length = array.Length + (resize ? -1 : 0);
            var toReturn = new T[length];
            var ndx = 0;

            for (var k = 0; k < length && ndx + (k == index ? 1 : 0) < array.Length; k++)
            {
                if (k != index)
                {
                    toReturn.SetValue(array.GetValue(ndx++), k);
                    continue;
                }

                // Skips the removed element by taking the next one into this slot; two source
                // elements are consumed here.
                toReturn.SetValue(array.GetValue(++ndx), k);
                ndx++;
            }

            return toReturn;
        }

        /// <summary>
        /// Sets all elements of the array to the specified values.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="defaultValue"></param>
        public static void Fill<T>(this T[] array, T defaultValue)
        {
            if (array == null)
                throw new ArgumentNullException("array", "Array reference cannot be null.");

            for (var k = 0; k < array.Length; k++)
                array[k] = defaultValue;
        }

        #endregion

        #region Byte[] Extensions

        /// <summary>
        /// Turns a byte to a hex string value.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes)
        {
            // A null array throws NullReferenceException here.
            return ToHexString(bytes, 0, bytes.Length, string.Empty);
        }

        /// <summary>
        /// Turns a byte to a hex string value.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes, string delimiter)
        {
            return ToHexString(bytes, 0, bytes.Length, delimiter);
        }

        /// <summary>
        /// Turns a byte to a hex string value.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes, int startingIndex, string delimiter)
        {
            return ToHexString(bytes, startingIndex, bytes.Length - startingIndex, delimiter);
        }

        /// <summary>
        /// Turns a byte to a hex string value.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes, int startingIndex, int length, string delimiter)
        {
            var toReturn = new StringBuilder();
            for (var k = startingIndex; k < startingIndex + length; k++)
            {
                // High nibble first, so 0xAB becomes "AB".
                toReturn.Append(HEX_ALPHABET[bytes[k] >> 4]);
                toReturn.Append(HEX_ALPHABET[bytes[k] & 0xf]);
                toReturn.Append(delimiter);
            }
            // Cuts off the trailing delimiter; a zero length leaves nothing to cut.
            return toReturn.ToString(0, Math.Max(0, toReturn.Length - delimiter.Length));
        }

        #endregion

        #region String[] Extensions

        /// <summary>
        /// Turns a hexidecimal value to a byte.
        /// </summary>
        /// <param name="hexString"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static byte[] ToByteArray(this string hexString, string delimiter = "")
        {
            var buffer = hexString;
            // Every occurrence of the delimiter is removed before the digits are paired. Example:
            // "AB-CD" with "-" becomes "ABCD" and gives {0xAB, 0xCD}.
            if (!string.IsNullOrEmpty(delimiter))
                buffer = hexString.Replace(delimiter, string.Empty);
            // An empty string passes this check and gives an empty array.
            if (buffer.Length % 2 != 0)
                throw new ArgumentException(String.Format("The binary key cannot have an odd number of digits: {0}",
                                                          hexString));

            var result = new byte[buffer.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                string s = buffer.Substring(i * 2, 2);
                // Byte.Parse with HexNumber throws FormatException on a non-hex pair.
                result[i] = Byte.Parse(s, System.Globalization.NumberStyles.HexNumber,
                                       System.Globalization.CultureInfo.InvariantCulture);
            }
            return result;
        }

        #endregion
        #endregion
        #region Public Extensions (Reflection)

        #region Object Extensions

        public static IEnumerable<Type> GetInheritanceHierarchy(this object obj)
        {
            // The first type yielded is the object's runtime type, and the last is always
            // System.Object.
            var objType = obj.GetType();
            for (var current = objType; current != null; current = current.BaseType)
                yield return current;
        }

        #endregion
        #endregion
        #region Public Extensions (Enums)

        #region Enum Extensions

        /// <summary>
        /// Retrieves an attribute associated with an <see cref="Enum"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T GetAttribute<T>(this object value)
            where T : Attribute
        {
            // Looks up the member named by ToString; for an enum this is the field name. Combined
            // flags or undefined values give no member, so default(T) is returned.
            var memberInfo = value.GetType().GetMember(value.ToString());
            if (memberInfo.Length > 0)
            {
                var attribs = memberInfo[0].GetCustomAttributes(typeof(T), false);
                if (attribs.Length > 0)
                    return (T)attribs[0];
            }
            return default(T);
        }

        /// <summary>
        /// Retrieves attributes associated with an <see cref="Enum"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T[] GetAttributes<T>(this object value)
            where T : Attribute
        {
            var memberInfo = value.GetType().GetMember(value.ToString());
            if (memberInfo.Length > 0)
            {
                var attribs = memberInfo[0].GetCustomAttributes(typeof(T), false);
                if (attribs.Length > 0)
                    return (T[])attribs;
            }
            return new T[] { };
        }
        #endregion

        #endregion
        #region Public Extensions (strings)

        #region StringBuilder Extensions

        /// <summary>
        /// Clears the reference object and returns the result.
        /// </summary>
        /// <returns></returns>
        public static string Flush(this StringBuilder builder)
        {
            var toReturn = builder.ToString();
            builder.Clear();
            return toReturn;
        }

        #endregion

        #region Long Extensions

        /// <summary>
        /// Converts a file size to a string representing the file size.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="decimalPlaces"></param>
        /// <returns></returns>
        public static string ToFileSize(this long size, int decimalPlaces = 1)
        {
            // A negative precision would produce an invalid format specifier.
            if (decimalPlaces < 0)
                throw new ArgumentOutOfRangeException("decimalPlaces");
            // long.MinValue cannot be negated; -size stays negative and the recursion never ends.
            if (size < 0)
                return "-" + ToFileSize(-size, decimalPlaces);

            foreach (var map in m_sizeMap)
            {
                if (size < map.Threshold)
                    return string.Format(string.Format("{{0:n{0}}} {1}", decimalPlaces, map.Extension), (size / map.Factor));
            }
            // Only reached if the table's last threshold fails to match, which no long value can
            // cause.
            return "Length exceeded Double.MaxValue";
        }

        #endregion

        #region String Extensions

        /// <summary>
        /// Breaks a long line of text into a list of text pieces that are limited by the specified length.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="maxLineLength"></param>
        /// <returns></returns>
        public static Collection<string> WordWrap(this string text, int maxLineLength)
        {
            var stringBuilder = new StringBuilder();
            var toReturn = new Collection<string>();
            // Only spaces separate words; tabs and newlines stay inside words.
            var words = text.Split(new[] { '\x20' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var word in words)
            {
                // The +1 counts the trailing space added after each word. A word longer than
                // maxLineLength still goes on its own line unbroken, and when it is first an empty
                // line is added before it.
                if (stringBuilder.Length + word.Length + 1 > maxLineLength)
                {
                    toReturn.Add(stringBuilder.ToString());
                    stringBuilder.Clear();
                }
                // Each line keeps a trailing space.
                stringBuilder.Append(word + "\x20");
            }

            // The last line is always added, so empty text gives one empty string.
            toReturn.Add(stringBuilder.ToString());
            return toReturn;
        }

        /// <summary>
        /// Indents a block of text by the specified number of tabs.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="indent"></param>
        /// <returns></returns>
        public static string Indent(this string text, int indent)
        {
            var stringBuilder = new StringBuilder();
            // Zero or a negative count adds no tabs.
            for (var k = 0; k < indent; k++)
                stringBuilder.Append("\t");
            stringBuilder.Append(text);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Converts this string to a list of values using the specified separators.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="str"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static IEnumerable<T> SplitTo<T>(this string str, params char[] separator)
            where T : IConvertible
        {
            // Conversion is deferred until the caller enumerates the result and uses the current
            // culture; a bad item throws during iteration.
            var splitText = str.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in splitText)
                yield return (T)Convert.ChangeType(item, typeof(T));
        }

        #endregion
        #endregion
        #region Public Extensions (Types.Numeric)

        #region Extensions

        /// <summary>
        /// Retrieves whether a string is numeric.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNumeric(this string value)
        {
            // A null value throws ArgumentNullException from Regex.IsMatch.
            return m_isNumericRegex.IsMatch(value);
        }

        /// <summary>
        /// Retrieves whether all parts of a delimited string are numeric.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="delimiters"></param>
        /// <returns></returns>
        public static bool IsNumeric(this string value, params char[] delimiters)
        {
            // An empty or whitespace-only string is not numeric, although after splitting only
            // delimiters would leave no parts to test.
            if (string.IsNullOrWhiteSpace(value))
                return false;
            var values = value.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            foreach (var val in values)
                if (!val.IsNumeric())
                    return false;

            return true;
        }

        #endregion
        #endregion
        #region Public Extensions (Types.Uri)

        /// <summary>
        /// Combines the <see cref="Uri"/> with the supplied path parts.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="parts"></param>
        /// <returns></returns>
        public static Uri Append(this Uri basePath, params string[] parts)
        {
            // The parts are added to the base's path; its scheme and host are kept and its query
            // is dropped.
            var toAppend = new StringBuilder(basePath.AbsolutePath.TrimEnd('/', '\\'));
            foreach (var part in parts)
            {
                toAppend.Append("/");
                toAppend.Append(part.TrimStart('/', '\\'));
            }
            return new Uri(basePath, toAppend.ToString());
        }

        #endregion
        #region Public Extensions (Types.Strings)

        /// <summary>
        /// Retrieves whether a string contains spaces.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ContainsSpaces(this string value)
        {
            if (value == null)
                return false;
            return value.Contains(" ");
        }

        /// <summary>
        /// Joins a set of values with an ordered format string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="separator"></param>
        /// <param name="formatString"></param>
        /// <returns></returns>
        public static string JoinFormat<T>(this IEnumerable<T> list, string separator, string formatString)
        {
            // A blank format falls back to "{0}", the item's plain ToString.
            formatString = string.IsNullOrWhiteSpace(formatString) ? "{0}" : formatString;
            return string.Join(separator,
                               list.Select(item => string.Format(formatString, item)));
        }


        static public string[] Tokenize(this string value, char delimiter = '\x20')
        {
            List<string> tokens = new List<string>();
            int start = -1;
            bool in_quote = false;
            for (int index = 0; index < value.Length; ++index)
            {
                // Each quote character toggles quoting, so delimiters inside a quoted span do not
                // split. The quotes are removed only at token edges.
                if (value[index] == '"')
                    in_quote = !in_quote;
                else if (value[index] == delimiter && !in_quote)
                {
                    // start points at the previous delimiter (or -1 at the start). The substring
                    // includes the current delimiter, which Trim then removes along with spaces
                    // and quotes. Two delimiters in a row give an empty token.
                    tokens.Add(value.Substring(start + 1, index - start).Trim(' ', '"', delimiter));
                    start = index;
                }
            }
            // A value ending in a delimiter adds no trailing token. Otherwise the rest is added,
            // with its whitespace and, as for the others, its edge quotes removed.
            if (start != value.Length - 1)
                tokens.Add(value.Substring(start + 1).Trim().Trim(' ', '"'));

            return tokens.ToArray();
        }
        
        #endregion
        #region Public Extensions (Plugins.XML)

        public static string SerializeXML(this object obj)
        {
            using (var strw = new StringWriter())
            {
                // Uses the runtime type, so a derived object serializes as itself; a null obj
                // throws NullReferenceException.
                var serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(strw, obj);
                return strw.ToString();
            }
        }

        public static T DeserializeXML<T>(this string obj)
        {
            using (var strw = new StringReader(obj))
            {
                // The root element must match what XmlSerializer expects for T.
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(strw);
            }
        }

        #endregion
        #region Public Extensions (Plugins.JSON)

        public static string SerializeJSON(this object obj)
        {
            // JavaScriptSerializer has a default maximum JSON length; larger output throws.
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        public static T DeserializeJSON<T>(this string obj)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(obj);
        }

        #endregion
        #region Public Extensions (Pinvoke)

        /// <summary>
        /// The structure argument is used only to infer T; its value is ignored. bytes must hold at
        /// least Marshal.SizeOf(T) bytes.
        /// </summary>
        public static T ByteArrayToStructure<T>(this T structure, byte[] bytes)
             where T : struct
        {
            // Pinning keeps the array from moving while its address is passed to the marshaller;
            // the finally block always releases the handle.
            GCHandle pinnedPacket = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                pinnedPacket.Free();
            }
        }

        public static byte[] StructureToByteArray<T>(this T structure)
            where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf(structure)];
            GCHandle pinnedPacket = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // false: the buffer is newly allocated, so there is no old unmanaged data to free.
                Marshal.StructureToPtr(structure,
                                       pinnedPacket.AddrOfPinnedObject(),
                                       false);
            }
            finally
            {
                pinnedPacket.Free();
            }
            return buffer;
        }

        #endregion
        #region Public Extensions (UI.WinForms)

        /*!
        * Allows access to the "DoubleBuffered" property that is protected.
        */
        public static void DoubleBuffered(this Control control, bool enable)
        {
            // DoubleBuffered is a protected property of Control, so it can only be reached by
            // reflection.
            var doubleBufferPropertyInfo = control.GetType()
                .GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            doubleBufferPropertyInfo.SetValue(control, enable, null);
        }

        /// <summary>
        /// Stops drawing the specified control.
        /// </summary>
        /// <param name="control"></param>
        public static void BeginDrawLock(this Control control)
        {
            // Must be paired with EndDrawLock; until then the control does not repaint. Reading
            // Handle creates the window if it does not exist yet.
            NativeMethods.SendMessage(control.Handle, WM_SETREDRAW, FALSE, IntPtr.Zero);
        }

        /// <summary>
        /// Resumes drawing the specified control.
        /// </summary>
        /// <param name="control"></param>
        public static void EndDrawLock(this Control control)
        {
            NativeMethods.SendMessage(control.Handle, WM_SETREDRAW, TRUE, IntPtr.Zero);
            // Turning redraw back on does not repaint what changed during the lock, so an explicit
            // Refresh is needed.
            control.Refresh();
        }

        /*!
        * Allows access to the "EM_SETCUEBANNER" property that is protected.
        */
        public static void SetWatermark(this TextBoxBase textBox, string watermarkText)
        {
            // wParam 0 means the cue text is hidden while the box has focus.
            NativeMethods.SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, watermarkText);
        }

        /*!
        * Allows binding for easy retrieval of enum items and descriptions.
        */
        public static void BindEnumToCombobox<T>(this ComboBox comboBox, T defaultSelection)
        {
            // DisplayMember and ValueMember refer to the Key and Value properties of KeyValuePair,
            // so they must be set to these names.
            var dictionary = new List<KeyValuePair<T, string>>();
            comboBox.DisplayMember = "Value";
            comboBox.ValueMember = "Key";
            // T must be an enum type; otherwise Enum.GetValues throws ArgumentException.
            foreach (T enumItem in Enum.GetValues(typeof(T)))
            {
                var fi = enumItem.GetType().GetField(enumItem.ToString());
                // Uses the DescriptionAttribute text when present, otherwise the member name.
                var attr = (Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)));

                if (attr != null)
                {
                    dictionary.Add(new KeyValuePair<T, String>(enumItem, ((DescriptionAttribute)attr).Description));
                    continue;
                }
                dictionary.Add(new KeyValuePair<T, string>(enumItem, enumItem.ToString()));
            }

            comboBox.DataSource = dictionary;
            // Set after DataSource so the value is matched against the bound items.
            comboBox.SelectedValue = defaultSelection;
        }

        #endregion
    }
}
