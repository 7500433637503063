using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using CommonToolLibrary;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// Represents an alpha-numeric character (0-9, A-Z, a-z, Space) when used with a 'MaskedTextBoxEx'
    /// </summary>
    public class AlphaNumericMaskedTextBoxItemDescriptor : MaskedTextBoxExItemDescriptor
    {
        #region Fields

        /// <summary>
        /// Cache array to reduce memory management
        /// </summary>
        char[] m_valueArray;


        /// <summary>
        /// The format this masked value expects.
        /// Example: ?{A-F}
        /// </summary>
        Regex m_modifiersParser = new Regex(@"\G\?{([a-zA-Z0-9]+-[a-zA-Z0-9]+)}", RegexOptions.Compiled);

        #endregion Fields

        #region Constructors

        public AlphaNumericMaskedTextBoxItemDescriptor()
        {
            // Value starts empty rather than as a space. An empty Value passes IsFullyAssigned
            // because the loop has nothing to check. m_valueArray stays null until ParseModifiers
            // runs.
            Value = string.Empty;
        }
        //-------------------------------------------------------------
        #endregion Constructors

        //================================================================================

        #region Properties

        public override bool IsFullyAssigned
        {
            get
            {
                string value = Value as string;
                string startRange = StartRange as string;
                string endRange = EndRange as string;

                // Each character must lie within its own position's bounds by KeyCodes index. This
                // includes spaces left by ResetToDefault or InsertDefaultValue.
                for (int i = 0; i < value.Length; ++i)
                {
                    int charVal = KeyCodes.IndexOf(value[i]);

                    if (charVal < KeyCodes.IndexOf(startRange[i]) ||
                        charVal > KeyCodes.IndexOf(endRange[i]))
                        return false;
                }

                return true;
            }
        }
        //---------------------------------------

        #endregion Properties

        //================================================================================

        #region Methods

        /// <summary>
        /// Restore the value to its initialized value.
        /// </summary>
        public override void ResetToDefault()
        {
            // Requires ParseModifiers to have allocated m_valueArray.
            m_valueArray.Fill(' ');
            Value = new string(m_valueArray);
        }
        //-------------------------------------------------------------

        /// <summary>
        /// Gets any mask specific modifiers during parse time and sets the appropriate member values.
        /// </summary>
        /// <param name="mask">The actual mask</param>
        /// <param name="startPosition">At which position the current match begins</param>
        /// <param name="charactersConsumed">How far ahead of the start position we went, to not confuse the parser with modifier characters</param>
        /// <returns>true if the period was parsed success, false otherwise </returns>
        public override bool ParseModifiers(string mask, int startPosition, out int charactersConsumed)
        {
            charactersConsumed = 0;

            // \G lets the "?{...}" modifier match only when it starts exactly at startPosition.
            Match match = m_modifiersParser.Match(mask, startPosition);
            if (match.Success)
            {
                string range = match.Groups[1].Value;
                string[] ranges = range.Split('-');

                if (ranges.Length != 2)
                    return false;

                // Bounds are per position and may mix letters and digits. For example, "0A-9F"
                // limits position 0 to '0'..'9' and position 1 to 'A'..'F'.
                if (ranges[0].Length != ranges[1].Length)
                    return false;

                // The leading '?' is not counted, so "?{0A-9F}" gives 5 + 2 = 7.
                charactersConsumed = range.Length + 2;

                StartRange = ranges[0];
                EndRange = ranges[1];

                MaskLength = ranges[0].Length;
                // In a MaskedTextBox mask, 'A' requires an alphanumeric character at each
                // position.
                ConvertedMask = new string('A', MaskLength);

                m_valueArray = new char[MaskLength];
                m_valueArray.Fill(' ');

                Value = new string(m_valueArray); 
                return true;
            }
            else
            {
                // Without a modifier the item covers one position bounded by "a" and "9" in
                // KeyCodes order. It consumes nothing and still reports success.
                m_valueArray = new char[] { ' ' }; ;
                MaskLength = 1;
                StartRange = "a";
                EndRange = "9";

                m_valueArray = new char[1];
                ConvertedMask = "A";
                Value = " ";
                return true;
            }
        }
        //-------------------------------------------------------------

        /// <summary>
        /// Insert rendered hidden or missing prompt characters in place of what the user has typed as default values .
        /// </summary>
        /// <param name="position">The position the method will populate</param>
        /// <returns>The value of the default character to use</returns>
        public override char InsertDefaultValue(int position)
        {
            // Converts the absolute mask position to an index in this item. With MaskPosition 4,
            // position 6 maps to 2.
            int itemIndex = position - MaskPosition;
            m_valueArray[itemIndex] = ' ';

            Value = new string(m_valueArray);
            return ' ';
        }
        //-------------------------------------------------------------

        /// <summary>
        /// Insert masked value and applies any modifiers if they exist.
        /// </summary>
        /// <param name="character">The character to assign the the combo box's value</param>
        /// <param name="position">The position the method will populate</param>
        /// <param name="hint">Result hint test describing the insert operation</param>
        /// <returns>Indicates whether if the value was successfully assigned or not to the combo box</returns>
        public override bool InsertValue(char character, int position, out MaskedTextResultHint hint)
        {
            int itemIndex = position - MaskPosition;
            string start = StartRange as string;
            string end = EndRange as string;


            // Only letters and digits are accepted here, so whitespace is rejected, unlike in the
            // alphabet descriptors. Spaces are written only by InsertDefaultValue and
            // ResetToDefault.
            if (Char.IsLetterOrDigit(character))
            {
                int charVal = KeyCodes.IndexOf(character);

                // The bounds come from the same index of StartRange and EndRange, compared by
                // KeyCodes index.
                if (charVal < KeyCodes.IndexOf(start[itemIndex]) ||
                    charVal > KeyCodes.IndexOf(end[itemIndex]))
                {
                    hint = MaskedTextResultHint.InvalidInput;
                    return false;
                }


                m_valueArray[itemIndex] = character;
                Value = new string(m_valueArray); ;

                hint = MaskedTextResultHint.Success;
                return true;
            }
            else
            {
                hint = MaskedTextResultHint.AlphanumericCharacterExpected;
                return false;
            }
        }
        //-------------------------------------------------------------

        #endregion Methods
    }
}
