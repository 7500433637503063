/*
 * Gives the CiA 301 index values names, so code can compare a data type field against a constant
 * instead of a bare number.
 */
namespace CommonToolLibrary.Components
{
    /// <summary>
    /// CiA 301 data type indices of the types that have a converter of their own.
    /// </summary>
    public static class TypeID
    {
        /// <summary>
        /// Being const, each value is copied into calling assemblies when they compile, so changing
        /// one here needs those assemblies rebuilt.
        /// </summary>
        public const ushort Unsigned8 = 0x0005;
        public const ushort Unsigned16 = 0x0006;
        public const ushort Unsigned32 = 0x0007;
        public const ushort Real32 = 0x0008;
        public const ushort VisibleString = 0x0009;
        public const ushort UnicodeString = 0x000B;
        public const ushort TimeOfDay = 0x000C;
        public const ushort TimeDifference = 0x000D;
        public const ushort Real64 = 0x0011;
        public const ushort Unsigned24 = 0x0016;
        public const ushort Unsigned40 = 0x0018;
        public const ushort Unsigned48 = 0x0019;
        public const ushort Unsigned56 = 0x001A;
        public const ushort Unsigned64 = 0x001B;
    }
}
