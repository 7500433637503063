using System;
using System.Linq;

namespace CANOpenManager
{
    #region System Datatypes

    /// <summary>
    /// This class defines the base class interface for defining a CANopen Datatype Conversion Class.
    /// </summary>
    public abstract class IDataTypeConverter
    {
        #region Public Properties

        /// <summary>
        /// Gets a NULL character.
        /// </summary>
        protected char[] NullChar => nullChar;

        /// <summary>
        /// Gets the type name.
        /// </summary>
        public string TypeName => m_typeName;

        /// <summary>
        /// Gets the type index.
        /// </summary>
        public ushort TypeIndex => m_typeIndex;

        /// <summary>
        /// Gets the underlying type.
        /// </summary>
        public Type UnderlyingType => m_underlyingType;

        /// <summary>
        /// Gets the default value.
        /// </summary>
        public object DefaultValue => m_defaultValue;

        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        public object MinValue => m_minValue;

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        public object MaxValue => m_maxValue;

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Gets the object size.
        /// </summary>
        /// <param name="data"> The data. </param>
        /// <returns>
        /// The object size.
        /// </returns>
        public abstract int GetObjectSize(object data);

        /// <summary>
        /// Packs the value into bits at the given offset.
        /// </summary>
        /// <param name="data"> The data. </param>
        /// <param name="offset"> The offset. </param>
        /// <returns>
        /// The packed bits.
        /// </returns>
        public abstract ulong BitPack(object data, int offset);

        /// <summary>
        /// Deserializes a byte array into the object.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="startingIndex"> The starting index. </param>
        /// <param name="result"> The result. </param>
        /// <returns>
        /// CAN Status results
        /// </returns>
        public abstract CANOpenStatus Deserialize(byte[] bytes, int startingIndex, out object result);

        /// <summary>
        /// Converts the object into a byte array.
        /// </summary>
        /// <param name="data"> This object. </param>
        /// <param name="result"> A byte array from this object. </param>
        /// <returns>
        /// CAN Status results
        /// </returns>
        public abstract CANOpenStatus Serialize(object data, out byte[] result);

        /// <summary>
        /// Parses the specified source.
        /// </summary>
        /// <param name="s"> The source. </param>
        /// <param name="value"> The value. </param>
        /// <returns>
        /// True if completed successfully, otherwise False.
        /// </returns>
        public abstract bool Parse(string s, out object value);

        #endregion // Public Methods

        #region Protected Methods

        /// <summary>
        /// Determines the number style format.
        /// </summary>
        /// <param name="value"> The source value. </param>
        /// <param name="valueBase"> The value without its base prefix or suffix. </param>
        /// <param name="numberBase">The number base.</param>
        /// <returns> True if completed successfully, otherwise False </returns>
        protected bool DetermineNumberStyle(string value, out string valueBase, out int numberBase)
        {
            // The out values start as null and 0, so callers can see them on every path that
            // returns false.
            valueBase = null;
            numberBase = 0;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string parseValue = value.Trim().ToUpperInvariant();
            // The prefix checks use the trimmed, upper-cased copy, but the substrings are cut from
            // the original value. Input with leading whitespace therefore keeps the prefix
            // characters: " 0x1F" gives "x1F".
            if (parseValue.StartsWith("0X") || parseValue.StartsWith("&H"))
            {
                // Canonical declaration - Hex
                valueBase = value.Substring(2);
                numberBase = 16;
                return true;
            }

            if (parseValue.StartsWith("#"))
            {
                // SDO Communication Report - Hex
                valueBase = value.Substring(1);
                numberBase = 16;
                return true;
            }

            // The H suffix is tested before any binary check. The suffix is removed in either
            // case from the trimmed value, so "1Fh" gives "1F".
            if (parseValue.EndsWith("H"))
            {
                // SDO Communication Report with Suffix - Hex
                valueBase = value.Trim().TrimEnd('H', 'h');
                numberBase = 16;
                return true;
            }

            if (parseValue.StartsWith("0B"))
            {
                // Canonical declaration - Binary
                valueBase = value.Substring(2);
                numberBase = 2;
                return true;
            }

            // This runs after the "0B" prefix check, so "0b101" is read as prefixed binary.
            // Something like "1011B" reaches this suffix case.
            if (parseValue.EndsWith("B"))
            {
                // SDO Communication Report Suffix - Binary
                valueBase = value.Trim().TrimEnd('B', 'b');
                numberBase = 2;
                return true;
            }

            // SDO Communication Report - Decimal
            decimal decimalValue;
            // Anything with no recognised prefix or suffix must parse as a decimal to be accepted,
            // so a plain "1A" returns false.
            bool successful = decimal.TryParse(value, out decimalValue);
            if (successful)
            {
                valueBase = value;
                numberBase = 10;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the defaults.
        /// </summary>
        /// <param name="typeName"> Name of the type. </param>
        /// <param name="typeIndex"> Index of the type. </param>
        /// <param name="defaultValue"> The default value. </param>
        /// <param name="minValue"> The minimum value. </param>
        /// <param name="maxValue"> The maximum value. </param>
        protected void SetDefaults<T>(string typeName, ushort typeIndex, T defaultValue, T minValue, T maxValue)
        {
            // The underlying type is taken from T, so the type argument used here is what
            // GetValueType reports for this converter.
            m_typeName = typeName;
            m_typeIndex = typeIndex;
            m_underlyingType = typeof(T);
            m_defaultValue = defaultValue;
            m_minValue = minValue;
            m_maxValue = maxValue;
        }
        #endregion

        #region Private Fields

        // PRIVATE VARIABLES //
        private string m_typeName;
        private ushort m_typeIndex;
        private Type m_underlyingType;
        private object m_defaultValue;
        private object m_minValue;
        private object m_maxValue;
        /// <summary>
        /// This holds one char with the default value '\0'. It is static, so every converter shares
        /// the same array.
        /// </summary>
        private static char[] nullChar = new char[1];
        #endregion // Private Fields
    }
    #endregion
}
