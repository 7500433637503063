using System;
using System.Linq;
using System.Text;

namespace CanOpenCSharp
{
    /// <summary>
    /// This class is a helper class for the CanOpen time difference object type.
    /// The CanOpen protocol defines the TimeDifference as a structure:
    /// - ms: 28 bits, "Milliseconds".
    /// - res: 4 bits - padding so the date is byte aligned
    /// - days: 16 bits, "Days".
    /// </summary>
    public sealed class TimeDifference
    {
        /// <summary>
        /// One day in milliseconds (24 * 60 * 60 * 1000); every millisecond value is clamped to
        /// this ceiling.
        /// </summary>
        private static readonly uint m_millisPerDay = 86400000;

        private UInt32 m_milliseconds = 0;
        private UInt16 m_days = 0;

        public TimeDifference()
        {
        }

        public TimeDifference(UInt16 days, UInt32 milliseconds)
        {
            m_days = days;
            // Values above one day are clamped rather than rolled into Days, so 90000000 ms
            // becomes exactly 86400000.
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

        /// <summary>
        /// Number of milliseconds, limited to one day.
        /// </summary>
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

        public bool Deserialize(Byte[] timeDifference)
        {
            return Deserialize(timeDifference, 0);
        }

        /// <summary>
        /// Returns false without touching the fields when fewer than 6 bytes remain after
        /// startingIndex.
        /// </summary>
        public bool Deserialize(Byte[] timeDifference, int startingIndex)
        {
            if ((timeDifference.Length - startingIndex) < 6)
            {
                return false;
            }

            // Reads all 4 bytes and clamps, so the 4 padding bits are not masked off; any value
            // with them set lands on the one-day ceiling.
            m_milliseconds = Math.Min(m_millisPerDay, BitConverter.ToUInt32(timeDifference, startingIndex));
            m_days = BitConverter.ToUInt16(timeDifference, startingIndex + 4);

            return true;
        }

        public Byte[] Serialize()
        {
            Byte[] timeDifference = new Byte[6];
            // BitConverter uses the machine byte order, so the wire layout is little-endian only
            // on little-endian hosts.
            Array.ConstrainedCopy(BitConverter.GetBytes(m_milliseconds), 0, timeDifference, 0, 4);
            Array.ConstrainedCopy(BitConverter.GetBytes(m_days), 0, timeDifference, 4, 2);
            return timeDifference;
        }

        public static TimeDifference Parse(String s)
        {
            UInt64 i;
            if (UInt64.TryParse(s, out i))
            {
                // The integer packs Days in bits 32-47 and Milliseconds in the low 28 bits;
                // 4294967396 gives Days 1, Milliseconds 100.
                return new TimeDifference()
                {
                    Milliseconds = (uint)(i & 0x0FFFFFFF),
                    Days = (ushort)((i >> 32) & 0xFFFF)
                };
            }
            // Returns null for non-numeric, negative or out-of-range text, so callers must check.
            return null;
        }
    }
}
