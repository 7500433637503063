namespace CanOpenCSharp
{
   /// <summary>
   /// A list of boundary types that can be defined for a certain range.
   /// </summary>
   public enum Boundary : int
   {
      /// <summary>
      /// A Range with an inclusive minimum and an inclusive maximum [a, b].
      /// </summary>
      INCLUSION = 0,

      /// <summary>
      /// A Range with an exclusive minimum and an exclusive maximum (a, b).
      /// </summary>
      EXCLUSION = 1,

      /// <summary>
      /// A Range with an exclusive minimum and an inclusive maximum (a, b].
      /// </summary>
      UPPER = 2,

      /// <summary>
      /// A Range with an inclusive minimum and an exclusive maximum [a, b).
      /// </summary>
      LOWER = 3,
   }
}
