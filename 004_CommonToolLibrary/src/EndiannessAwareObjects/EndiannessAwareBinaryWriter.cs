using System;
using System.IO;
using System.Text;

namespace CommonToolLibrary.EndiannessAwareObjects
{
    /// <summary>
    /// Writes primitives in a chosen byte order. Numeric and char overrides route through
    /// WriteForEndianness. Byte, byte[] and bool writes keep the base behaviour. Decimal and string
    /// writes always throw NotSupportedException.
    /// </summary>
    public class EndiannessAwareBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Byte order used by the overrides that take no endianness. It is fixed at construction.
        /// </summary>
        readonly Endianness m_endianness;

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        public EndiannessAwareBinaryWriter(Stream input)
            : this(input, Encoding.UTF8, false, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text writing.</param>
        public EndiannessAwareBinaryWriter(Stream input, Encoding encoding)
            : this(input, encoding, false, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text writing.</param>
        /// <param name="leaveOpen">true to leave the stream open after the current instance is disposed; otherwise, false.</param>
        public EndiannessAwareBinaryWriter(Stream input, Encoding encoding, bool leaveOpen)
            : this(input, encoding, leaveOpen, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="endianness">The default endianness to use when writing data.</param>
        public EndiannessAwareBinaryWriter(Stream input, Endianness endianness)
            : this(input, Encoding.UTF8, false, endianness)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text writing.</param>
        /// <param name="endianness">The default endianness to use when writing data.</param>
        public EndiannessAwareBinaryWriter(Stream input, Encoding encoding, Endianness endianness)
            : this(input, encoding, false, endianness)
        {
        }

        /// <summary>
        /// Always replaced by the constructor, since every overload chains to the four-argument
        /// one.
        /// </summary>
        Encoding m_encoding = Encoding.UTF8;

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryWriter"/> class.
        /// </summary>
        /// <param name="input">A stream</param>
        /// <param name="encoding">The encoding to use for text writing.</param>
        /// <param name="leaveOpen">true to leave the stream open after the current instance is disposed; otherwise, false.</param>
        /// <param name="endianness">The default endianness to use when writing data.</param>
        public EndiannessAwareBinaryWriter(Stream input, Encoding encoding, bool leaveOpen, Endianness endianness)
            : base(input, encoding, leaveOpen)
        {
            m_endianness = endianness;
            // Kept so the char methods encode with the same encoding that was passed to the base
            // writer.
            m_encoding = encoding;
        }

        /// <summary>
        /// Writes a character to the current stream using the default endianness and advances the current position of the stream in accordance with the Encoding used and the specific characters being written to the stream.
        /// </summary>
        /// <param name="value">The character to write to the stream.</param>
        public override void Write(char value)
        {
            // Routed through WriteChar, so char output uses per-code-unit byte order rather than
            // the base writer's encoder.
            this.WriteChar(value, m_endianness);
        }

        /// <summary>
        /// Writes a character array to the current stream using the default endianness and advances the current position of the stream in accordance with the Encoding used and the specific characters being written to the stream.
        /// </summary>
        /// <param name="chars">A character array containing the data to write.</param>
        public override void Write(char[] chars)
        {
            // A null array is passed on to Encoding.GetBytes, which throws ArgumentNullException.
            this.WriteChars(chars, m_endianness);
        }

        /// <summary>
        /// Writes a two-byte signed integer to the current stream using the default endianness and advances the stream position by two bytes.
        /// </summary>
        /// <param name="value">The two-byte signed integer to write.</param>
        public override void Write(short value)
        {
            this.WriteInt16(value, m_endianness);
        }

        /// <summary>
        /// Writes a four-byte signed integer to the current stream using the default endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value">The four-byte signed integer to write.</param>
        public override void Write(int value)
        {
            this.WriteInt32(value, m_endianness);
        }

        /// <summary>
        /// Writes an eight-byte signed integer to the current stream using the default endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">The eight-byte signed integer to write.</param>
        public override void Write(long value)
        {
            this.WriteInt64(value, m_endianness);
        }

        /// <summary>
        /// Writes a two-byte unsigned integer to the current stream using the default endianness and advances the stream position by two bytes.
        /// </summary>
        /// <param name="value"></param>
        public override void Write(ushort value)
        {
            this.WriteUInt16(value, m_endianness);
        }

        /// <summary>
        /// Writes a four-byte unsigned integer to the current stream using the default endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value"></param>
        public override void Write(uint value)
        {
            this.WriteUInt32(value, m_endianness);
        }

        /// <summary>
        /// Writes an eight-byte unsigned integer to the current stream using the default endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">The eight-byte unsigned integer to write.</param>
        public override void Write(ulong value)
        {
            this.WriteUInt64(value, m_endianness);
        }

        /// <summary>
        /// Writes a four-byte floating-point value to the current stream using the default endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value">A four-byte floating-point value to write.</param>
        public override void Write(float value)
        {
            this.WriteSingle(value, m_endianness);
        }

        /// <summary>
        /// Writes an eight-byte floating-point value to the current stream using the default endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">An eight-byte floating-point value to write.</param>
        public override void Write(double value)
        {
            this.WriteDouble(value, m_endianness);
        }

        /// <summary>
        /// Writes a decimal value to the current stream using the default endianness and advances the stream position by sixteen bytes.
        /// </summary>
        /// <param name="value">A decimal value to write.</param>
        public override void Write(decimal value)
        {
            this.WriteDecimal(value, m_endianness);
        }

        /// <summary>
        /// Writes a string to the current stream using the default endianness in a length-prefixed format. The string is prefixed with the length, encoded as an integer seven bits at a time. 
        /// </summary>
        /// <param name="value">The value to write.</param>
        public override void Write(string value)
        {
            // Write(string) always ends in NotSupportedException via WriteString. Callers that
            // need text must write chars instead.
            this.WriteString(value, m_endianness);
        }

        /// <summary>
        /// Writes a character to the current stream using a specified endianness and advances the current position of the stream in accordance with the Encoding used and the specific characters being written to the stream.
        /// </summary>
        /// <param name="value">The character to write to the stream.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteChar(char value, Endianness endianness)
        {
            // GetBytes emits no byte order mark, so only the code units themselves are written.
            // Example: 'A' in Encoding.Unicode is 41 00, which is written big-endian as 00 41.
            this.WriteTextForEndianness(m_encoding.GetBytes(new []{ value }), endianness);
        }

        /// <summary>
        /// Writes a character array to the current stream using a specified endianness and advances the current position of the stream in accordance with the Encoding used and the specific characters being written to the stream.
        /// </summary>
        /// <param name="value">A character array containing the data to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteChars(char[] value, Endianness endianness)
        {
            this.WriteTextForEndianness(m_encoding.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a two-byte signed integer to the current stream using a specified endianness and advances the stream position by two bytes.
        /// </summary>
        /// <param name="value">The two-byte signed integer to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteInt16(short value, Endianness endianness)
        {
            // BitConverter.GetBytes returns a new array in machine order. The in-place reversal in
            // WriteForEndianness therefore touches no caller data.
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a four-byte signed integer to the current stream using a specified endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value">The four-byte signed integer to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteInt32(int value, Endianness endianness)
        {
            WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes an eight-byte signed integer to the current stream using a specified endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">The eight-byte signed integer to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteInt64(long value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a two-byte unsigned integer to the current stream using using a specified endianness and advances the stream position by two bytes.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteUInt16(ushort value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a four-byte unsigned integer to the current stream using using a specified endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteUInt32(uint value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes an eight-byte unsigned integer to the current stream using using a specified endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">The eight-byte unsigned integer to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteUInt64(ulong value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a four-byte floating-point value to the current stream using using a specified endianness and advances the stream position by four bytes.
        /// </summary>
        /// <param name="value">A four-byte floating-point value to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteSingle(float value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes an eight-byte floating-point value to the current stream using using a specified endianness and advances the stream position by eight bytes.
        /// </summary>
        /// <param name="value">An eight-byte floating-point value to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteDouble(double value, Endianness endianness)
        {
            this.WriteForEndianness(BitConverter.GetBytes(value), endianness);
        }

        /// <summary>
        /// Writes a decimal value to the current stream using using a specified endianness and advances the stream position by sixteen bytes.
        /// </summary>
        /// <param name="value">A decimal value to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteDecimal(decimal value, Endianness endianness)
        {
            // Always throws, and Write(decimal) reaches this too.
            throw new NotSupportedException("Decimal types are not support by this writer.");
        }

        /// <summary>
        /// Writes a string to the current stream using a specified endianness in a length-prefixed format. The string is prefixed with the length, encoded as an integer seven bits at a time. 
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="endianness">The endianness to use while writing.</param>
        public void WriteString(string value, Endianness endianness)
        {
            throw new NotSupportedException("String types are not support by this reader.");
        }

        void WriteTextForEndianness(byte[] bytesToWrite, Endianness endianness)
        {
            // Byte order applies to each code unit (one byte in UTF-8, two in UTF-16), not to the
            // whole encoded sequence.
            var unit = m_encoding.GetByteCount(new[] { '\0' });
            // Example: "AB" in Encoding.Unicode is 41 00 42 00. Written big-endian it becomes 00
            // 41 00 42. Reversing the whole array would give 00 42 00 41 and swap the characters.
            for (var i = 0; i < bytesToWrite.Length; i += unit)
            {
                // Math.Min keeps the last chunk inside the array when the byte count is not a
                // multiple of the unit width.
                var codeUnit = new byte[Math.Min(unit, bytesToWrite.Length - i)];
                Array.Copy(bytesToWrite, i, codeUnit, 0, codeUnit.Length);
                // Each chunk is a fresh copy, so the reversal never alters bytesToWrite.
                this.WriteForEndianness(codeUnit, endianness);
            }
        }

        /// <summary>
        /// Reverses in place when the requested order differs from the machine's, then writes the
        /// raw bytes. Example: 258 as Int32 big-endian on a little-endian machine turns 02 01 00 00
        /// into 00 00 01 02.
        /// </summary>
        void WriteForEndianness(byte[] bytesToWrite, Endianness endianness)
        {
            if ((endianness == Endianness.Big && BitConverter.IsLittleEndian) ||
                (endianness == Endianness.Little && !BitConverter.IsLittleEndian))
            {
                Array.Reverse(bytesToWrite);
            }
            // base.Write(byte[]) is not overridden here, so this call cannot recurse into the char
            // or numeric overrides.
            base.Write(bytesToWrite);
        }
    }
}
