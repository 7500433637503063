/*
 * Tests SerializationHelper's conversions between text, typed values and CANopen wire bytes for
 * each data type. It also covers the refusal of text that does not fit a type and the bit packing
 * of a PDO mapping. Hex prints bytes in wire order as uppercase pairs, so each expected string
 * reads the way the bytes go out.
 */
using System;
using System.Linq;
using CANOpenManager;
using Xunit;

namespace Tests
{
    public class DataTypeTests
    {
        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

        /// <summary>Text parses to a value whose wire form is expected; that wire form deserializes to a value with the same wire form. Null text takes the type's default.</summary>
        [Theory]
        [InlineData(DataType.BOOLEAN, "on", "01")]
        [InlineData(DataType.BOOLEAN, "0x2", "01")]
        [InlineData(DataType.INTEGER8, "-2", "FE")]
        [InlineData(DataType.INTEGER16, "-2", "FEFF")]
        [InlineData(DataType.INTEGER24, "-2", "FEFFFF")]
        [InlineData(DataType.INTEGER32, "-2", "FEFFFFFF")]
        [InlineData(DataType.INTEGER40, "-2", "FEFFFFFFFF")]
        [InlineData(DataType.INTEGER48, "-2", "FEFFFFFFFFFF")]
        [InlineData(DataType.INTEGER56, "-2", "FEFFFFFFFFFFFF")]
        [InlineData(DataType.INTEGER64, "-2", "FEFFFFFFFFFFFFFF")]
        [InlineData(DataType.UNSIGNED8, "0x80", "80")]
        [InlineData(DataType.UNSIGNED16, "0x8001", "0180")]
        [InlineData(DataType.UNSIGNED24, "0x800001", "010080")]
        [InlineData(DataType.UNSIGNED32, "0x80000001", "01000080")]
        [InlineData(DataType.UNSIGNED40, "0x8000000001", "0100000080")]
        [InlineData(DataType.UNSIGNED48, "0x800000000001", "010000000080")]
        [InlineData(DataType.UNSIGNED56, "0x80000000000001", "01000000000080")]
        [InlineData(DataType.UNSIGNED64, "0x8000000000000001", "0100000000000080")]
        [InlineData(DataType.REAL32, "1.5", "0000C03F")]
        [InlineData(DataType.REAL32, "0x3FC00000", "0000C03F")]
        [InlineData(DataType.REAL64, "10", "0000000000002440")]
        [InlineData(DataType.REAL64, "0x3FF8000000000000", "000000000000F83F")]
        [InlineData(DataType.VISIBLE_STRING, "AB", "4142")]
        [InlineData(DataType.OCTET_STRING, "\u00e9", "C3A9")]
        [InlineData(DataType.UNICODE_STRING, "AB", "41004200")]
        [InlineData(DataType.TIME_OF_DAY, "0x00020000000A", "0A0000000200")]
        [InlineData(DataType.TIME_DIFFERENCE, "0x00010000000A", "0A0000000100")]
        [InlineData(DataType.DOMAIN, "0a0B", "0A0B")]
        [InlineData(DataType.DOMAIN, null, "")]
        [InlineData(DataType.PDO_MAPPING, "0x60000108", "08010060")]
        public void ValuesParseSerializeAndDeserialize(DataType type, string text, string wire)
        {
            // Null text appears only in the DOMAIN row. It takes the type's default value, which
            // serializes to no bytes.
            object value = text == null ? SerializationHelper.GetDefaultValue(type) : SerializationHelper.Parse(text, type);
            Assert.Equal(CANOpenStatus.CANOPEN_OK, SerializationHelper.Serialize(value, type, out byte[] bytes));
            // Wire forms are little-endian: UNSIGNED16 0x8001 gives 01 then 80. -2 at every
            // integer width is FE followed by FF bytes, the two's complement cut to that width.
            Assert.Equal(wire, Hex(bytes));

            // Several texts reach one wire form. BOOLEAN "on" and "0x2" both give 01, and REAL32
            // "0x3FC00000" is read as the bit pattern of 1.5, so both REAL32 rows give 0000C03F.
            Assert.Equal(CANOpenStatus.CANOPEN_OK, SerializationHelper.Deserialize(bytes, type, out object back));
            // Serializing the value Deserialize produced must give the same bytes, so the value
            // types from both Parse and Deserialize are covered.
            Assert.Equal(CANOpenStatus.CANOPEN_OK, SerializationHelper.Serialize(back, type, out bytes));
            Assert.Equal(wire, Hex(bytes));
            Assert.Equal(CANOpenStatus.CANOPEN_OK, SerializationHelper.Serialize(back, type, out bytes)); // a value serializes more than once
            // OCTET_STRING carries the UTF-8 bytes of its text (é is C3A9), while UNICODE_STRING
            // carries UTF-16 little-endian.
            Assert.Equal(wire, Hex(bytes));
        }

        [Theory]
        [InlineData(DataType.UNSIGNED8, "256")]
        [InlineData(DataType.INTEGER16, "1A")]
        [InlineData(DataType.REAL32, "x")]
        [InlineData(DataType.DOMAIN, "ABC")]
        public void TextThatDoesNotFitIsRefused(DataType type, string text)
        {
            // Each row breaks a different rule: 256 overflows UNSIGNED8, 1A is hex without the 0x
            // prefix, x is not a number, and ABC is an odd number of hex digits for DOMAIN.
            Assert.Throws<FormatException>(() => SerializationHelper.Parse(text, type));
            // TryParse reports the same refusals by returning false instead of throwing.
            Assert.False(SerializationHelper.TryParse(text, type, out object value));
        }

        [Fact]
        public void APdoMappingPacksAtItsOffset()
        {
            object mapping = SerializationHelper.Parse("0x60000108", DataType.PDO_MAPPING);
            // BitPack shifts the mapping's 32-bit value left by the bit offset, so offset 8 gives
            // 0x6000010800 as an unsigned 64-bit number.
            Assert.Equal(0x60000108UL << 8, SerializationHelper.BitPack(DataType.PDO_MAPPING, mapping, 8));
        }
    }
}
