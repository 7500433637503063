using System;
using System.Linq;
using System.Text;

namespace CanOpenCSharp
{
    /// <summary>
    /// This class is a helper class for the CanOpen time of day object type.
    /// The CanOpen protocol defines the TimeOfDay as a structure:
    /// - ms: 28 bits, "Milliseconds" after midnight.
    /// - res: 4 bits - padding so the date is byte aligned
    /// - days: 16 bits, "Days" after 1984-Jan-1.
    /// </summary>
    public sealed class TimeOfDay
    {
        /// <summary>
        /// Number of millseconds in a Day, used for min/max in the Milliseconds property.
        /// </summary>
        private static readonly uint m_millisPerDay = 86400000;

        /// <summary>
        /// Date that is the start of the day count, represents the first day of 1984.
        /// </summary>
        private static readonly DateTime m_epoch = new DateTime(1984, 1, 1);

        /// <summary>
        /// Stores the state variable for number of milliseconds after midnight.  Initialized in constructor.
        /// </summary>
        private UInt32 m_milliseconds = 0;

        /// <summary>
        /// Stores the state variable for number of days after Jan 1st 1984.  Initialized in constructor.
        /// </summary>
        private UInt16 m_days = 0;

        /// <summary>
        /// The constructor initializes an empty time of day object.  This means it represents Jan 1st of 1984 with zero milliseconds.
        /// </summary>
        public TimeOfDay()
        {
        }

        /// <summary>
        /// Milliseconds above one day are clamped to 86400000 and never carried into Days.
        /// </summary>
        public TimeOfDay(UInt16 days, UInt32 milliseconds)
        {
            m_days = days;
            m_milliseconds = Math.Min(m_millisPerDay, milliseconds);
        }

        public UInt16 Days
        {
            get
            {
                return m_days;
            }
            set
            {
                m_days = value;
            }
        }

        public UInt32 Milliseconds
        {
            get
            {
                return m_milliseconds;
            }
            set
            {
                m_milliseconds = Math.Min(m_millisPerDay, value);
            }
        }

        /// <summary>
        /// Shared by every instance; setting Now shifts the clock for all later reads of Now across
        /// the application.
        /// </summary>
        private static TimeSpan m_offset = new TimeSpan();
        public static TimeOfDay Now
        {
            get
            {
                // Return the current time adjusted by the stored offset.
                TimeOfDay ret = new TimeOfDay();
                // Local time is used, so the offset and the day count follow the machine time
                // zone.
                DateTime now = DateTime.Now.Add(m_offset);
                // The cast truncates, dropping any sub-millisecond part.
                ret.Milliseconds = (UInt32)now.TimeOfDay.TotalMilliseconds;
                // TotalDays is fractional and the cast truncates toward zero, giving whole days
                // since the epoch; dates more than 65535 days after it do not fit in UInt16.
                ret.Days = (UInt16)(now - m_epoch).TotalDays;
                return ret;
            }
            set
            {
                // Update the offset stored by this class.
                DateTime targetTime = m_epoch;
                // Rebuilds the target moment from the epoch so the offset is the difference
                // between it and the current local time.
                targetTime = targetTime.AddDays(value.Days);
                targetTime = targetTime.AddMilliseconds(value.Milliseconds);
                // Time passing between this read of DateTime.Now and later reads is why Now keeps
                // advancing after being set.
                m_offset = targetTime - DateTime.Now;
            }
        }

        /// <summary>
        /// Convenience overload for deserializing from an array of bytes assuming starting index 0.
        /// </summary>
        /// <param name="timeOfDay">Contains the raw time of day bytes in the CanOpen serialized TimeOfDay structure format.</param>
        /// <returns>True if the buffer contained enough data to deserialize, otherwise false.</returns>
        public bool Deserialize(Byte[] timeOfDay)
        {
            return Deserialize(timeOfDay, 0);
        }

        /// <summary>
        /// Extract the TimeOfDay information from an array of bytes starting at a certain index.  The bytes must be in
        /// the CanOpen serialized TimeOfDay structure format.
        /// </summary>
        /// <param name="timeOfDay">Contains the raw time of day bytes in the CanOpen serialized TimeOfDay structure format.</param>
        /// <param name="startingIndex">The index the TimeOfDay structure starts at inside of the byte array.</param>
        /// <returns>True if the buffer contained enough data to deserialize, otherwise false.</returns>
        public bool Deserialize(Byte[] timeOfDay, int startingIndex)
        {
            // Returns false and leaves the object unchanged when fewer than 6 bytes remain after
            // startingIndex.
            if ((timeOfDay.Length - startingIndex) < 6)
            {
                return false;
            }

            // The padding bits are read as part of the 32-bit value; the clamp caps anything with
            // them set at 86400000.
            m_milliseconds = Math.Min(m_millisPerDay, BitConverter.ToUInt32(timeOfDay, startingIndex));
            m_days = BitConverter.ToUInt16(timeOfDay, startingIndex + 4);
            return true;
        }

        /// <summary>
        /// Create a byte array of this TimeOfDay object in a format equal to CanOpen serialized TimeOfDay structure.
        /// </summary>
        /// <returns>The bytes to be transmitted over CanOpen.</returns>
        public Byte[] Serialize()
        {
            Byte[] timeOfDay = new Byte[6];
            // Byte order follows the host via BitConverter: milliseconds in bytes 0-3, days in
            // bytes 4-5.
            Array.ConstrainedCopy(BitConverter.GetBytes(m_milliseconds), 0, timeOfDay, 0, 4);
            Array.ConstrainedCopy(BitConverter.GetBytes(m_days), 0, timeOfDay, 4, 2);
            return timeOfDay;
        }

        public static TimeOfDay Parse(String s)
        {
            UInt64 i;
            if (UInt64.TryParse(s, out i))
            {
                // Same packing as TimeDifference.Parse: Days in bits 32-47, Milliseconds in the
                // low 28 bits, other bits ignored.
                return new TimeOfDay()
                {
                    Milliseconds = (uint)(i & 0x0FFFFFFF),
                    Days = (ushort)((i >> 32) & 0xFFFF)
                };
            }
            // Null signals unparsable text, including negative numbers and values over
            // UInt64.MaxValue.
            return null;
        }
    }
}
