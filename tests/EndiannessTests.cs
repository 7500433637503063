/*
 * Checks that the endianness-aware writer and reader put primitives in the byte order set at
 * construction or given per call, and that chars follow both the encoding and that order. Each
 * writer is flushed before its bytes are compared. Each reader runs over a new MemoryStream copied
 * from those bytes, so reading starts at position zero and does not share the writer's position.
 */
using System;
using System.IO;
using System.Text;
using CommonToolLibrary;
using CommonToolLibrary.EndiannessAwareObjects;
using Xunit;

namespace Tests
{
    public class EndiannessTests
    {
        [Fact]
        public void DefaultEndiannessAndPerCallOverride()
        {
            var ms = new MemoryStream();
            // Big is this writer's default; the override on the next call applies to that call
            // only, so the eight bytes show both orders: 01 02 03 04 then 04 03 02 01.
            using (var w = new EndiannessAwareBinaryWriter(ms, Endianness.Big))
            {
                w.Write(0x01020304);
                w.WriteInt32(0x01020304, Endianness.Little);
                // Flush so any buffered bytes reach the MemoryStream before ToArray copies it.
                w.Flush();
                Assert.Equal(new byte[] { 1, 2, 3, 4, 4, 3, 2, 1 }, ms.ToArray());
            }
            // The first read uses the Big default on 01 02 03 04; the second overrides to Little
            // for 04 03 02 01; both must give 0x01020304.
            using (var r = new EndiannessAwareBinaryReader(new MemoryStream(ms.ToArray()), Endianness.Big))
            {
                Assert.Equal(0x01020304, r.ReadInt32());
                Assert.Equal(0x01020304, r.ReadInt32(Endianness.Little));
            }
            var le = new MemoryStream();
            // No order given: the bytes 4, 3, 2, 1 show that the default is little-endian.
            using (var w = new EndiannessAwareBinaryWriter(le))
                w.Write(0x01020304);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, le.ToArray());
        }

        [Fact]
        public void EveryTypeWritesBigEndianBytesAndReadsBack()
        {
            var ms = new MemoryStream();
            var w = new EndiannessAwareBinaryWriter(ms, Endianness.Big);
            w.Write((short)-2); w.Write((ushort)0x0102); w.Write(0xA1B2C3D4u);
            w.Write(-2L); w.Write(0x0102030405060708UL); w.Write(1.0f); w.Write(-2.0);
            w.Flush();
            // In these 36 bytes, short -2 is FF FE, each multi-byte value puts its most
            // significant byte first, 1.0f is the IEEE 754 pattern 3F 80 00 00, and -2.0 is C0
            // followed by seven zero bytes.
            Assert.Equal(new byte[] {
                0xFF, 0xFE, 1, 2, 0xA1, 0xB2, 0xC3, 0xD4,
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE, 1, 2, 3, 4, 5, 6, 7, 8,
                0x3F, 0x80, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0 }, ms.ToArray());
            // Reads must follow the write order exactly, since a wrong size shifts every later
            // value.
            var r = new EndiannessAwareBinaryReader(new MemoryStream(ms.ToArray()), Endianness.Big);
            Assert.Equal((short)-2, r.ReadInt16());
            Assert.Equal((ushort)0x0102, r.ReadUInt16());
            Assert.Equal(0xA1B2C3D4u, r.ReadUInt32());
            Assert.Equal(-2L, r.ReadInt64());
            Assert.Equal(0x0102030405060708UL, r.ReadUInt64());
            Assert.Equal(1.0f, r.ReadSingle());
            Assert.Equal(-2.0, r.ReadDouble());
        }

        [Theory]
        [InlineData("utf-8", Endianness.Little)]
        [InlineData("utf-8", Endianness.Big)]
        [InlineData("utf-16", Endianness.Big)]
        public void CharsRoundTrip(string encodingName, Endianness endianness)
        {
            Encoding enc = Encoding.GetEncoding(encodingName);
            // In UTF-8, é takes two bytes and € three, so ReadChars must count chars rather than
            // bytes to return exactly text.Length chars.
            char[] text = "Aé€z".ToCharArray();
            var ms = new MemoryStream();
            var w = new EndiannessAwareBinaryWriter(ms, enc, endianness);
            w.Write(text);
            w.Flush();
            var r = new EndiannessAwareBinaryReader(new MemoryStream(ms.ToArray()), enc, endianness);
            Assert.Equal(text, r.ReadChars(text.Length));
        }

        [Fact]
        public void Utf16BigEndianCharIsHighByteFirst()
        {
            var ms = new MemoryStream();
            // Encoding.Unicode is little-endian UTF-16, yet Big makes 'A' (U+0041) come out as 00
            // 41, so the writer's order decides the byte order of chars.
            var w = new EndiannessAwareBinaryWriter(ms, Encoding.Unicode, Endianness.Big);
            w.Write('A');
            w.Flush();
            Assert.Equal(new byte[] { 0, 0x41 }, ms.ToArray());
        }
    }
}
