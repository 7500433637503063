using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CommonToolLibrary.EndiannessAwareObjects
{
    /// <summary>
    /// Reads primitives in a chosen byte order instead of the machine's. Every numeric and char
    /// override routes through ReadForEndianness. Members not overridden here, such as ReadByte,
    /// ReadBytes and ReadBoolean, keep the base behaviour. Decimal and string reads always throw
    /// NotSupportedException.
    /// </summary>
    public class EndiannessAwareBinaryReader : BinaryReader
    {
        /// <summary>
        /// Byte order used by the overrides that take no endianness. It is fixed at construction.
        /// </summary>
        readonly Endianness m_endianness;

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        public EndiannessAwareBinaryReader(Stream input)
            : this(input, Encoding.UTF8, false, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text reading.</param>
        public EndiannessAwareBinaryReader(Stream input, Encoding encoding)
            : this(input, encoding, false, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text reading.</param>
        /// <param name="leaveOpen">true to leave the stream open after the current instance is disposed; otherwise, false.</param>
        public EndiannessAwareBinaryReader(Stream input, Encoding encoding, bool leaveOpen)
            : this(input, encoding, leaveOpen, Endianness.Little)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="endianness">The default endianness to use when reading data.</param>
        public EndiannessAwareBinaryReader(Stream input, Endianness endianness)
            : this(input, Encoding.UTF8, false, endianness)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream.</param>
        /// <param name="encoding">The encoding to use for text reading.</param>
        /// <param name="endianness">The default endianness to use when reading data.</param>
        public EndiannessAwareBinaryReader(Stream input, Encoding encoding, Endianness endianness)
            : this(input, encoding, false, endianness)
        {
        }

        /// <summary>
        /// These initial values are always replaced, because every constructor chains to the
        /// four-argument one.
        /// </summary>
        Encoding m_encoding = Encoding.UTF8;
        /// <summary>
        /// Width in bytes of one code unit in m_encoding. ReadChar consumes this many bytes per
        /// step.
        /// </summary>
        int m_characterEncodedSize = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="EndiannessAwareBinaryReader"/> class.
        /// </summary>
        /// <param name="input">A stream</param>
        /// <param name="encoding">The encoding to use for text reading.</param>
        /// <param name="leaveOpen">true to leave the stream open after the current instance is disposed; otherwise, false.</param>
        /// <param name="endianness">The default endianness to use when reading data.</param>
        public EndiannessAwareBinaryReader(Stream input, Encoding encoding, bool leaveOpen, Endianness endianness) 
            : base(input, encoding, leaveOpen)
        {
            m_endianness = endianness;
            m_encoding = encoding;
            // Encoding one ASCII letter measures the code unit width: 1 for UTF-8, 2 for UTF-16, 4
            // for UTF-32.
            m_characterEncodedSize = m_encoding.GetByteCount("a");
        }

        /// <summary>
        /// Reads the next character from the stream using the default endianness, and advances the position of the stream in accordance with the Encoding used and the specific character being read from the stream.
        /// </summary>
        /// <returns>A character read from the current stream.</returns>
        public override char ReadChar()
        {
            // The parameterless overrides only forward to the explicit-endianness overloads. Any
            // change to byte-order rules therefore belongs in ReadForEndianness.
            return this.ReadChar(m_endianness);
        }

        /// <summary>
        /// Reads a specified number of characters from the stream using the default endianness, starting from a specified point in the byte array.
        /// </summary>
        /// <param name="count">The number of characters to read.</param>
        /// <returns>A character array containing the data read from the underlying stream. This might be less than the number of characters requested if the end of the stream is reached.</returns>
        public override char[] ReadChars(int count)
        {
            return this.ReadChars(count, m_endianness);
        }

        /// <summary>
        /// Reads a two-byte signed integer from the current stream and advances the current position of the stream by two bytes using the default endianness.
        /// </summary>
        /// <returns>A two-byte signed integer read from the current stream.</returns>
        public override short ReadInt16()
        {
            return this.ReadInt16(m_endianness);
        }

        /// <summary>
        /// Reads a four-byte signed integer from the current stream and advances the current position of the stream by four bytes using the default endianness.
        /// </summary>
        /// <returns>A four-byte signed integer read from the current stream.</returns>
        public override int ReadInt32()
        {
            return this.ReadInt32(m_endianness);
        }
        
        /// <summary>
        /// Reads an eight-byte signed integer from the current stream and advances the current position of the stream by eight bytes using the default endianness.
        /// </summary>
        /// <returns>An eight-byte signed integer read from the current stream.</returns>
        public override long ReadInt64()
        {
            return this.ReadInt64(m_endianness);
        }

        /// <summary>
        /// Reads a two-byte unsigned integer from the current stream using the default endianness and advances the position of the stream by two bytes.
        /// </summary>
        /// <returns>A two-byte unsigned integer read from this stream.</returns>
        public override ushort ReadUInt16()
        {
            return this.ReadUInt16(m_endianness);
        }

        /// <summary>
        /// Reads a four-byte unsigned integer from the current stream using the default endianness and advances the position of the stream by four bytes.
        /// </summary>
        /// <returns>A four-byte unsigned integer read from this stream.</returns>
        public override uint ReadUInt32()
        {
            return this.ReadUInt32(m_endianness);
        }

        /// <summary>
        /// Reads an eight-byte unsigned integer from the current stream using the default endianness and advances the position of the stream by eight bytes.
        /// </summary>
        /// <returns>An eight-byte unsigned integer read from this stream.</returns>
        public override ulong ReadUInt64()
        {
            return this.ReadUInt64(m_endianness);
        }

        /// <summary>
        /// Reads a 4-byte floating point value from the current stream using the default endianness and advances the current position of the stream by four bytes.
        /// </summary>
        /// <returns>A 4-byte floating point value read from the current stream.</returns>
        public override float ReadSingle()
        {
            return this.ReadSingle(m_endianness);
        }

        /// <summary>
        /// Reads an 8-byte floating point value from the current stream using the default endianness and advances the current position of the stream by eight bytes.
        /// </summary>
        /// <returns>An 8-byte floating point value read from the current stream.</returns>
        public override double ReadDouble()
        {
            return this.ReadDouble(m_endianness);
        }

        /// <summary>
        /// Reads a decimal value from the current stream using the default endianness and advances the position of the stream by sixteen bytes.
        /// </summary>
        /// <returns>A decimal value read from the current stream.</returns>
        public override decimal ReadDecimal()
        {
            return this.ReadDecimal(m_endianness);
        }

        /// <summary>
        /// Reads a string from the current stream using the default endianness.
        /// </summary>
        /// <returns></returns>
        public override string ReadString()
        {
            return ReadString(m_endianness);
        }

        /// <summary>
        /// Reads the next character from the stream using a specified endianness, and advances the position of the stream in accordance with the Encoding used and the specific character being read from the stream.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A character read from the current stream.</returns>
        public char ReadChar(Endianness endianness)
        {
            // Each code unit is reversed on its own. For UTF-16 big-endian on a little-endian
            // machine, 00 41 becomes 41 00 and decodes as 'A'.
            byte[] bytes = this.ReadForEndianness(m_characterEncodedSize, endianness);
            // a character may take several code units (up to 4 bytes in UTF-8): read on until the bytes make exactly one character
            for (int i = 1; i < 4 && m_encoding.GetByteCount(m_encoding.GetChars(bytes)) != bytes.Length; i++)
            {
                // Another code unit is appended until re-encoding the decoded chars gives exactly
                // as many bytes as were read. At most four units are read in total.
                byte[] next = this.ReadForEndianness(m_characterEncodedSize, endianness);
                bytes = bytes.Concat(next).ToArray();
            }
            // Only the first decoded char is returned. For a character above U+FFFF this is its
            // high surrogate.
            return m_encoding.GetChars(bytes)[0];
        }

        /// <summary>
        /// Reads a specified number of characters from the stream using a specified endianness, starting from a specified point in the byte array.
        /// </summary>
        /// <param name="count">The number of characters to read.</param>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A character array containing the data read from the underlying stream. This might be less than the number of characters requested if the end of the stream is reached.</returns>
        public char[]ReadChars(int count, Endianness endianness)
        {
            // A negative count throws OverflowException here. Zero returns an empty array without
            // touching the stream.
            char[] result = new char[count];
            
            for (int i = 0; i < count; i++)
            {
                // Characters are read one at a time, so count is in chars, not bytes. With UTF-8
                // the stream advances a variable number of bytes per char.
                result[i] = this.ReadChar(endianness);
            }
            
            return result;
        }

        /// <summary>
        /// Reads a two-byte signed integer from the current stream using a specified endianness and advances the current position of the stream by two bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A two-byte signed integer read from the current stream.</returns>
        public short ReadInt16(Endianness endianness)
        {
            // BitConverter decodes in machine order, which is why ReadForEndianness reverses
            // first. If the stream ends early, fewer than 2 bytes come back and BitConverter
            // throws ArgumentException.
            return BitConverter.ToInt16(this.ReadForEndianness(2, endianness), 0);
        }

        /// <summary>
        /// Reads a four-byte signed integer from the current stream using a specified endianness and advances the current position of the stream by four bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A four-byte signed integer read from the current stream.</returns>
        public int ReadInt32(Endianness endianness)
        {
            return BitConverter.ToInt32(this.ReadForEndianness(4, endianness), 0);
        }

        /// <summary>
        /// Reads an eight-byte signed integer from the current stream using a specified endianness and advances the current position of the stream by eight bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>An eight-byte signed integer read from the current stream.</returns>
        public long ReadInt64(Endianness endianness)
        {
            return BitConverter.ToInt64(this.ReadForEndianness(8, endianness), 0);
        }

        /// <summary>
        /// Reads a two-byte unsigned integer from the current stream using a specified endianness and advances the position of the stream by two bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        public ushort ReadUInt16(Endianness endianness)
        {
            return BitConverter.ToUInt16(this.ReadForEndianness(2, endianness), 0);
        }

        /// <summary>
        /// Reads a four-byte unsigned integer from the current stream using a specified endianness and advances the position of the stream by four bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A four-byte unsigned integer read from this stream.</returns>
        public uint ReadUInt32(Endianness endianness)
        {
            return BitConverter.ToUInt32(this.ReadForEndianness(4, endianness), 0);
        }

        /// <summary>
        /// Reads an eight-byte unsigned integer from the current stream using a specified endianness and advances the position of the stream by eight bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>An eight-byte unsigned integer read from this stream.</returns>
        public ulong ReadUInt64(Endianness endianness)
        {
            return BitConverter.ToUInt64(this.ReadForEndianness(8, endianness), 0);
        }


        /// <summary>
        /// Reads a 4-byte floating point value from the current stream using a specified endianness and advances the current position of the stream by four bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A 4-byte floating point value read from the current stream.</returns>
        public float ReadSingle(Endianness endianness)
        {
            return BitConverter.ToSingle(this.ReadForEndianness(4, endianness), 0);
        }

        /// <summary>
        /// Reads an 8-byte floating point value from the current stream using a specified endianness and advances the current position of the stream by eight bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>An 8-byte floating point value read from the current stream.</returns>
        public double ReadDouble(Endianness endianness)
        {
            return BitConverter.ToDouble(this.ReadForEndianness(8, endianness), 0);
        }

        /// <summary>
        /// Reads a decimal value from the current stream using a specified endianness and advances the position of the stream by sixteen bytes.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns>A decimal value read from the current stream.</returns>
        public decimal ReadDecimal(Endianness endianness)
        {
            // Always throws, and ReadDecimal() reaches this too, so this type has no working
            // decimal read.
            throw new NotSupportedException("Decimal types are not support by this reader.");
        }

        /// <summary>
        /// Reads a string from the current stream using a specified endianness.
        /// </summary>
        /// <param name="endianness">The endianness to use while reading.</param>
        /// <returns></returns>
        public string ReadString(Endianness endianness)
        {
            // Always throws, including through ReadString(). Length-prefixed strings cannot be
            // read through this type.
            throw new NotSupportedException("String types are not support by this reader.");
        }

        /// <summary>
        /// Returns bytes in machine order: the array is reversed when the requested order differs
        /// from BitConverter.IsLittleEndian. Example: big-endian 00 00 01 02 on a little-endian
        /// machine becomes 02 01 00 00, which ToInt32 reads as 258.
        /// </summary>
        byte[] ReadForEndianness(int bytesToRead, Endianness endianness)
        {
            // At end of stream ReadBytes returns a shorter array instead of throwing. Reversal
            // still applies to whatever was read.
            byte[] inBytes = this.ReadBytes(bytesToRead);

            if ((endianness == Endianness.Big && BitConverter.IsLittleEndian) ||
                (endianness == Endianness.Little && !BitConverter.IsLittleEndian))
            {
                // The reversal is in place, but the array comes fresh from ReadBytes, so no other
                // holder sees the change.
                Array.Reverse(inBytes);
            }
            return inBytes;
        }
    }
}
