/*
 * Converts TIME_DIFFERENCE values to and from TimeSpan. The packed form is 48 bits: milliseconds
 * within the day in the low 32 bits and a day count in the next 16. BitPack and Serialize split a
 * TimeSpan into those two parts; Parse and Deserialize rebuild a TimeSpan by adding the day count
 * times MILLISECONDS_PER_DAY to the milliseconds.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    public sealed class TimeDifference : IDataTypeConverter
    {
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86,400,000.
        /// </summary>
        const uint MILLISECONDS_PER_DAY = 86400000; // milliseconds per day

        public TimeDifference() : base()
        {
            this.SetDefaults<TimeSpan>("TimeDifference", TypeID.TimeDifference, TimeSpan.MinValue, TimeSpan.MinValue, TimeSpan.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            // 32 bits of milliseconds plus 16 bits of days gives 48 bits, six bytes.
            return sizeof(UInt32) * 8 + sizeof(UInt16) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            if (data is TimeSpan)
            {
                TimeSpan ts = (TimeSpan)data;
                // Example: 1 day and 1 second has TotalDays 1.0000115, truncated to 1, and
                // 86,401,000 % 86,400,000 = 1000, so the packed value is 0x1000003E8.
                data = ((UInt64)(ushort)(uint)ts.TotalDays << 32) | (UInt32)(ts.TotalMilliseconds % MILLISECONDS_PER_DAY);
            }
            // The 48-bit mask also applies when data arrives as a number instead of a TimeSpan.
            return (Convert.ToUInt64(data) & 0xffffffffffff) << offset;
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
                UInt64 val = Convert.ToUInt64(str, radix);
                UInt32 mscofday = (UInt32)(val & 0xfffffff);
                // Bits 32–47 hold the day count, the same place BitPack puts it.
                UInt16 days = (UInt16)((val >> 32) & 0xffff);
                // The day count is scaled as a double, because 65,535 days times 86,400,000
                // exceeds the 32-bit range.
                value = TimeSpan.FromMilliseconds(mscofday + (double)days * MILLISECONDS_PER_DAY);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result)
        {
            // With fewer than six bytes left it reports CANOPEN_OBJECT_MISSMATCH and a null result
            // instead of reading past the buffer.
            if ((bytes.Length - startingIndex) < 6)
            {
                result = null;
                return CANOpenStatus.CANOPEN_OBJECT_MISSMATCH;
            }

            // The millisecond field is capped at one day, so any stored value above 86,400,000
            // counts as exactly one full day.
            UInt32 val1 = Math.Min(MILLISECONDS_PER_DAY, BitConverter.ToUInt32(bytes, startingIndex));
            UInt16 val2 = BitConverter.ToUInt16(bytes, startingIndex + 4);
            result = TimeSpan.FromMilliseconds((val1 + ((double)val2 * MILLISECONDS_PER_DAY)));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[6];
            TimeSpan ts = (TimeSpan)data;
            UInt32 days = (uint)ts.TotalDays;
            Array.ConstrainedCopy(BitConverter.GetBytes((UInt32)(ts.TotalMilliseconds % (MILLISECONDS_PER_DAY))), 0, result, 0, 4);
            // The day count is cut to 16 bits, so a span of 65,536 days is written as day 0.
            Array.ConstrainedCopy(BitConverter.GetBytes((ushort)days), 0, result, 4, 2);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
