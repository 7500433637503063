/*
 * Models an interval of comparable values whose ends are each included or left out according to a
 * Boundary kind. Contains(T) holds the boundary rule and IsValid checks that the ends are ordered.
 * The range overloads of Contains, Intersects and IsInside combine those two checks on both
 * ranges. Bounds and kind stay settable, so order is checked at each query rather than kept.
 */
using System;

namespace CommonToolLibrary
{
    public sealed class Range<T>
        where T : IComparable<T>
    {
        /// <summary>
        /// INCLUSION keeps both ends and EXCLUSION keeps neither; UPPER keeps only the maximum and
        /// LOWER only the minimum, as Contains(T) shows.
        /// </summary>
        public enum Boundary
        {
            INCLUSION,
            EXCLUSION,
            UPPER,
            LOWER,
        }

        #region Members (Fields)

        T m_minimum;
        T m_maximum;

        #endregion
        #region Members (Properties)

        public T Minimum
        {
            get { return m_minimum; }
            set { m_minimum = value; }
        }

        public T Maximum
        {
            get { return m_maximum; }
            set { m_maximum = value; }
        }

        Boundary m_boundaryType;
        public Boundary BoundaryType
        {
            get { return m_boundaryType; }
            set { m_boundaryType = value; }
        }

        #endregion
        #region Constructors 

        /// <summary>
        /// Leaves both bounds at default(T) and the boundary at INCLUSION, the enum's zero value.
        /// </summary>
        public Range()
        {
        }

        public Range(T min, T max, Boundary boundary = Boundary.INCLUSION)
        {
            m_minimum = min;
            m_maximum = max;
            m_boundaryType = boundary;
        }

        #endregion
        #region Methods (Public)

        /// <summary>
        /// An INCLUSION range may be a single point with min equal to max. Every other kind needs
        /// min strictly below max, since otherwise it would hold no value.
        /// </summary>
        public bool IsValid()
        {
            switch (m_boundaryType)
            {
                case Boundary.INCLUSION:
                    return m_minimum.CompareTo(m_maximum) <= 0;
                case Boundary.EXCLUSION:
                case Boundary.UPPER:
                case Boundary.LOWER:
                    return m_minimum.CompareTo(m_maximum) < 0;
                default:
                    return false;
            }
        }

        public bool Contains(T value)
        {
            switch (m_boundaryType)
            {
                case Boundary.INCLUSION:
                    return m_minimum.CompareTo(value) <= 0 &&
                           value.CompareTo(m_maximum) <= 0;
                case Boundary.EXCLUSION:
                    return m_minimum.CompareTo(value) < 0 &&
                           value.CompareTo(m_maximum) < 0;
                case Boundary.UPPER:
                    return m_minimum.CompareTo(value) < 0 &&
                           value.CompareTo(m_maximum) <= 0;
                case Boundary.LOWER:
                    return m_minimum.CompareTo(value) <= 0 &&
                           value.CompareTo(m_maximum) < 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// For example, 0 to 10 as LOWER holds 5 to 10 as EXCLUSION. 5 lies inside, and 10 does
        /// not, but it matches this maximum and the other range leaves it out.
        /// </summary>
        public bool Contains(Range<T> range)
        {
            // Each end of the other range must lie inside this one, or fall on this range's own
            // end when the other range leaves it out.
            return (IsValid() && range.IsValid()) &&
                    (Contains(range.Minimum) || (m_minimum.CompareTo(range.Minimum) == 0 && !range.Contains(range.Minimum))) &&
                    (Contains(range.Maximum) || (m_maximum.CompareTo(range.Maximum) == 0 && !range.Contains(range.Maximum)));
        }

        /// <summary>
        /// The equal-start test catches a case the others miss: two EXCLUSION ranges 0 to 5 contain
        /// neither 0 nor 5, yet they intersect through the shared minimum.
        /// </summary>
        public bool Intersects(Range<T> range)
        {
            // Tests whether the other range's ends fall inside this one, or this range's
            // minimum falls inside the other one, or both start at the same point.
            return (IsValid() && range.IsValid()) &&
                    (Contains(range.Minimum) || Contains(range.Maximum) ||
                     range.Contains(m_minimum) || m_minimum.CompareTo(range.Minimum) == 0);
        }

        public bool IsInside(Range<T> range)
        {
            return range.Contains(this);
        }

        /// <summary>
        /// The same square brackets are written whatever BoundaryType is.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0},{1}]", m_minimum, m_maximum);
        }

        #endregion
    }
}
