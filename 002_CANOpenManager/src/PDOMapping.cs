/*
 * Converts PDO mapping entries between text, raw bytes and a bit-packed word, handing callers a
 * PDOMappingStruct while treating the value on the wire as a plain 32-bit unsigned number. Parse,
 * Deserialize, Serialize and BitPack all pass through the explicit cast between PDOMappingStruct
 * and UInt32, so that struct's conversion decides how its fields map to bits.
 */
using System;
using System.Text;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    internal sealed class PDOMapping : IDataTypeConverter
    {
        public PDOMapping() : base()
        {
            // Registered under the Unsigned32 type ID, so mapping entries share that ID with
            // ordinary 32-bit values.
            SetDefaults<uint>("PDOMapping", TypeID.Unsigned32, 0, 0, UInt32.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            return sizeof(UInt32) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            // Accepts the struct or any value Convert.ToUInt32 handles; the mask keeps 32 bits
            // before the shift, so 0x60000108 at offset 32 lands in the upper half of the 64-bit
            // word.
            return ((data is PDOMappingStruct mapping ? (UInt32)mapping : Convert.ToUInt32(data)) & (UInt64)UInt32.MaxValue) << offset;
        }

        public override bool Parse(string s, out object value)
        {
            value = null;
            string str;
            int radix;

            if (!DetermineNumberStyle(s, out str, out radix))
                return false;

            try
            {
                // Bad digits or an out-of-range value make Convert.ToUInt32 throw, and the catch
                // turns that into false with value still null.
                value = (PDOMappingStruct)Convert.ToUInt32(str, radix);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // Reads four bytes in host byte order starting at startingIndex.
            result = (PDOMappingStruct)BitConverter.ToUInt32(bytes, startingIndex); 
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            // Takes a PDOMappingStruct or the raw 32-bit number.
            result = BitConverter.GetBytes(data is PDOMappingStruct mapping ? (UInt32)mapping : Convert.ToUInt32(data));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
