/*
 * Checks the general-purpose extension methods against fixed inputs and exact expected outputs.
 * These cover numbers, bits, hex text, arrays, size formatting, string splitting and struct
 * marshalling. Each test feeds literal inputs and compares the results directly, without shared
 * state. The one culture-dependent test pins the invariant culture and restores the old one
 * afterwards.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using CommonToolLibrary;
using Xunit;

namespace Tests
{
    public class ExtensionsTests
    {
        /// <summary>
        /// Pack = 1 removes padding, so the struct marshals to 1 + 2 + 4 = 7 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Packet { public byte Id; public ushort Length; public int Value; }

        [Theory]
        [InlineData(-5, 0)]
        [InlineData(5, 5)]
        [InlineData(15, 10)]
        public void Clamp_LimitsToRange(int value, int expected)
        {
            Assert.Equal(expected, value.Clamp(0, 10));
        }

        [Fact]
        public void BitOps_ChangeOnlyTheIndexedBit()
        {
            // Bit 31 of an int is the sign bit, so setting it alone gives int.MinValue.
            Assert.Equal(int.MinValue, 0.BitwiseSet(31));
            Assert.Equal(0b1000, 0b1010.BitwiseUnset(1));
            Assert.Equal(0b1000, 0b1010.BitwiseModify(1, false));
            Assert.Equal(0b1110, 0b1010.BitwiseModify(2, true));
            // The byte overload keeps the byte type: toggling bit 7 of 0xFF gives 0x7F.
            Assert.Equal((byte)0x7F, ((byte)0xFF).BitwiseToggle(7));
            Assert.True((-1).BitwiseIsSet(31));
            Assert.False(0b1010.BitwiseIsSet(2));
        }

        [Fact]
        public void Hex_RoundTrips()
        {
            var bytes = new byte[] { 0x0A, 0xBC, 0xFF };
            Assert.Equal("0ABCFF", bytes.ToHexString());
            // Starting at index 1 skips the first byte, and the separator appears only between
            // bytes.
            Assert.Equal("BC-FF", bytes.ToHexString(1, "-"));
            Assert.Equal(bytes, "0A-BC-FF".ToByteArray("-"));
            Assert.Equal("", new byte[0].ToHexString("-"));
            // Three hex digits cannot form whole bytes, so the conversion throws.
            Assert.Throws<ArgumentException>(() => "ABC".ToByteArray());
        }

        [Fact]
        public void ArrayInsertRemove_ShiftElements()
        {
            var array = new[] { 1, 2, 3 };
            Assert.Equal(new[] { 1, 9, 2, 3 }, array.Insert(1, 9, resize: true));
            Assert.Equal(new[] { 1, 3 }, array.Remove(1, resize: true));
            // Every expected result here is computed from { 1, 2, 3 }, so none of these calls
            // changes the source array. Without resize the length stays 3 and the freed last slot
            // becomes 0.
            Assert.Equal(new[] { 1, 3, 0 }, array.Remove(1));
            Assert.Equal(new[] { 1, 2, 0 }, array.Remove(2));
        }

        [Fact]
        public void ToFileSize_PicksUnit()
        {
            var old = Thread.CurrentThread.CurrentCulture;
            // The invariant culture fixes the separators to "," for thousands and "." for
            // decimals.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("1,023.0 bytes", 1023L.ToFileSize());
                // 1536 / 1024 = 1.5, shown with the requested two decimals.
                Assert.Equal("1.50 KB", 1536L.ToFileSize(2));
                // The sign is kept: -2097152 bytes is -2 × 1024 × 1024, so it shows as -2.0 MB.
                Assert.Equal("-2.0 MB", (-2L * 1024 * 1024).ToFileSize());
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }

        [Fact]
        public void Tokenize_KeepsQuotedSpans()
        {
            // The quotes are dropped from a quoted span. The two spaces before c give an empty
            // token.
            Assert.Equal(new[] { "set", "a b", "", "c" }, "set \"a b\"  c".Tokenize());
            Assert.Equal(new[] { "set", "a b" }, "set \"a b\"".Tokenize());
            // A trailing separator adds no empty token at the end.
            Assert.Equal(new[] { "x", "y" }, "x,y,".Tokenize(','));
            Assert.Equal("\t\tline", "line".Indent(2));
        }

        [Fact]
        public void IsNumeric_TakesALoneZeroAsADecimal()
        {
            Assert.True("0".IsNumeric());
            Assert.True("0,10,-3".IsNumeric(','));
            Assert.False("08".IsNumeric()); // neither octal nor a decimal
        }

        [Fact]
        public void Structure_RoundTripsThroughBytes()
        {
            var packet = new Packet { Id = 1, Length = 0x0203, Value = 0x04050607 };
            var bytes = packet.StructureToByteArray();
            Assert.Equal(new byte[] { 1, 3, 2, 7, 6, 5, 4 }, bytes);
            // default(Packet) only selects the target type. The result must equal the original
            // field by field.
            Assert.Equal(packet, default(Packet).ByteArrayToStructure(bytes));
        }
    }
}
