using System;

namespace CanOpenCSharp
{
   /// <summary>
   /// An interval whose end points are open or closed as set by the boundary type. A new instance
   /// made with the parameterless constructor uses INCLUSION, since that boundary value is 0.
   /// </summary>
   public class Range<T> where T: IComparable<T>
   {
      private T m_minimum;
      private T m_maximum;
      private Boundary m_boundaryType;

      /// <summary>
      /// Leaves the limits at default(T), which is null for reference types, so comparisons on an
      /// unset range then throw.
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



      #region Accessors
      /// <summary>
      /// Gets or sets the minimum indicating whether to include it.
      /// </summary>
      public T Minimum
      {
         get { return m_minimum; }
         set { m_minimum = value; }
      }

      /// <summary>
      /// Gets or sets the maximum indicating whether to include it.
      /// </summary>
      public T Maximum
      {
         get { return m_maximum; }
         set { m_maximum = value; }
      }

      /// <summary>
      /// Gets or sets the boundary type of the interval range specified.
      /// </summary>
      public Boundary BoundaryType
      {
         get { return m_boundaryType; }
         set { m_boundaryType = value; }
      }
      #endregion

      /// <summary>
      /// Returns true of false depending if the specified range used is valid.
      /// </summary>
      public bool IsValid()
      {
         switch(m_boundaryType)
         {
            case Boundary.INCLUSION:
               // A closed range may be a single point (min == max); every half-open or open range
               // needs min < max to be non-empty.
               return m_minimum.CompareTo(m_maximum) <= 0;
            case Boundary.EXCLUSION:
            case Boundary.UPPER:
            case Boundary.LOWER:
               return m_minimum.CompareTo(m_maximum) < 0;
         }
         // Boundary values outside the enum make a range invalid.
         return false;
      }

      /// <summary>
      /// Checks if the specified value is contained within the range.
      /// </summary>
      /// <param name="value">The value to be checked.</param>
      /// <returns>True or false depending if the value is contained.</returns>
      public bool ContainsValue(T value)
      {
         switch(m_boundaryType)
         {
            case Boundary.INCLUSION:
               return (m_minimum.CompareTo(value)) <= 0 && (value.CompareTo(m_maximum) <= 0);
            case Boundary.EXCLUSION:
               return (m_minimum.CompareTo(value)) < 0 && (value.CompareTo(m_maximum) < 0);
            case Boundary.UPPER:
               // UPPER excludes the minimum: with (0, 10], 0 is rejected and 10 is accepted.
               return (m_minimum.CompareTo(value)) < 0 && (value.CompareTo(m_maximum) <= 0);
            case Boundary.LOWER:
               return (m_minimum.CompareTo(value)) <= 0 && (value.CompareTo(m_maximum) < 0);
         }
         return false;
      }

      /// <summary>
      /// Checks if this instance is contained within the specified range.
      /// </summary>
      /// <param name="range">The range to check.</param>
      /// <returns>True or false based upon the results of the comparison.</returns>
      public bool IsInsideRange(Range<T> range)
      {
         return range.ContainsRange(this);
      }

      /// <summary>
      /// Checks if this instance contains the specified range.
      /// </summary>
      /// <param name="range">The range to check.</param>
      /// <returns>True or false based upon the results of the comparison.</returns>
      public bool ContainsRange(Range<T> range)
      {
         // Each end point of the other range must lie inside this one, or fall on this range's own
         // end when the other range leaves it out: (0, 10) is inside (0, 10], and [0, 10] is not.
         return (IsValid() && range.IsValid() && 
            (ContainsValue(range.Minimum) || (m_minimum.CompareTo(range.Minimum) == 0 && !range.ContainsValue(range.Minimum))) &&
            (ContainsValue(range.Maximum) || (m_maximum.CompareTo(range.Maximum) == 0 && !range.ContainsValue(range.Maximum))));
      }

      /// <summary>
      /// Returns a string of this instance of the Range<typeparamref name="T"/>.
      /// </summary>
      /// <returns>A formatted string.</returns>
      public override string ToString()
      {
         return string.Format("[{0} - {1}] Boundary: {2}", m_minimum, m_maximum, m_boundaryType);
      }
   }
}
