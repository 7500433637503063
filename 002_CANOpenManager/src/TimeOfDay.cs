/*
 * Converts TIME_OF_DAY values to and from DateTime, measuring each value as a span from m_epoch.
 * The six-byte form is a 32-bit millisecond-within-day count followed by a 16-bit day count.
 * BitPack and Serialize subtract the epoch and split the span into those fields; Parse and
 * Deserialize decode the fields and add the span back onto the epoch.
 */
using System;

using CommonToolLibrary;
using CommonToolLibrary.Components;

using CANOpenManager.Components;

namespace CANOpenManager
{
    /// <summary>
    /// Converter to deal with a CANOpen TimeOfDay dataobject.
    /// 
    /// TimeOfDay is defined as a 32bit counter representing milliseconds and a 16bit counter
    ///     counting days. Start epoch is 01 January 1984 00:00:00.000
    /// </summary>
    public sealed class TimeOfDay : IDataTypeConverter
    {
        /// <summary>
        /// Built with no DateTimeKind; Subtract ignores Kind, so a UTC or local input is measured
        /// from this same wall-clock instant.
        /// </summary>
        static readonly DateTime m_epoch = new DateTime(1984, 01, 01);
        const uint MILLISECONDS_PER_DAY = 86400000; // milliseconds per day

        public TimeOfDay() : base()
        {
            this.SetDefaults<DateTime>("TimeOfDay", TypeID.TimeOfDay, DateTime.MinValue, DateTime.MinValue, DateTime.MaxValue);
        }

        #region IDataTypeConverter Members

        public override int GetObjectSize(object data)
        {
            // 32 bits of milliseconds plus 16 bits of days gives 48 bits, six bytes.
            return sizeof(UInt32) * 8 + sizeof(UInt16) * 8;
        }

        public override UInt64 BitPack(object data, int offset)
        {
            if (data is DateTime)
            {
                TimeSpan ts = ((DateTime)data).Subtract(m_epoch);
                // Example: a time 1.5 days after the epoch is 129,600,000 ms; the day count 1 goes
                // into bits 32–47 and 129,600,000 % 86,400,000 = 43,200,000 into bits 0–31.
                data = ((UInt64)(UInt16)(uint)ts.TotalDays << 32) | (UInt32)(ts.TotalMilliseconds % MILLISECONDS_PER_DAY);
            }
            // The 48-bit mask also applies when data is already a packed number.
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
                // Bits 32–47 hold the days since the epoch, where BitPack puts them.
                UInt16 daysfrom1984 = (UInt16)((val >> 32) & 0xffff);

                // The day count is scaled as a double, because 65,535 days of milliseconds exceeds
                // the 32-bit range.
                value = m_epoch.Add(TimeSpan.FromMilliseconds(mscofday + (double)daysfrom1984 * MILLISECONDS_PER_DAY));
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

            // The millisecond field is capped at one day, so an oversized stored value reads as
            // the start of the next day.
            UInt32 val1 = Math.Min(MILLISECONDS_PER_DAY, BitConverter.ToUInt32(bytes, startingIndex));
            UInt16 val2 = BitConverter.ToUInt16(bytes, startingIndex + 4);
            // Example: 43,200,000 ms with day 1 rebuilds the time 1.5 days after the epoch.
            result = m_epoch.Add(TimeSpan.FromMilliseconds(val1 + (double)val2 * MILLISECONDS_PER_DAY));
            return CANOpenStatus.CANOPEN_OK;
        }

        public override CANOpenStatus Serialize(object data, out byte[] result)
        {
            result = new byte[6];
            DateTime dt = (DateTime)data;
            TimeSpan ts = dt.Subtract(m_epoch);
            UInt32 daysfrom1984 = (uint)ts.TotalDays;
            Array.ConstrainedCopy(BitConverter.GetBytes((UInt32)((ts.TotalMilliseconds % (MILLISECONDS_PER_DAY)))), 0, result, 0, 4);
            // Only the low 16 bits of the day count are written, so a date 65,536 days after the
            // epoch is stored as day 0.
            Array.ConstrainedCopy(BitConverter.GetBytes((UInt16)(daysfrom1984)), 0, result, 4, 2);
            return CANOpenStatus.CANOPEN_OK;
        }

        public override String ToString()
        {
            return UnderlyingType.ToString();
        }
        #endregion
    }
}
