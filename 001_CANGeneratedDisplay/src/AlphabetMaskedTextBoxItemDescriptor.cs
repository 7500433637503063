using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using CommonToolLibrary;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// Represents an allowable alphabetical character (A-Z, a-z, Space) when used with a 'MaskedTextBoxEx'
    /// </summary>
    public class AlphabetMaskedTextBoxItemDescriptor : MaskedTextBoxExItemDescriptor
    {
        #region Fields

        /// <summary>
        /// Cache array to reduce memory management
        /// </summary>
        char[] m_valueArray;

        /// <summary>
        /// The format this masked value expects.
        /// Example: @{A-Z}
        /// </summary>
        Regex m_modifiersParser = new Regex(@"\G@{([a-zA-Z]+-[a-zA-Z]+)}", RegexOptions.Compiled);

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Value starts as one space, but m_valueArray stays null until ParseModifiers runs.
        /// ResetToDefault and the insert methods therefore require that call first.
        /// </summary>
        public AlphabetMaskedTextBoxItemDescriptor()
        {
            Value = " ";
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

                // Each character must lie within the bounds for its own position. Bounds are
                // compared by index in KeyCodes, not by char code. A character missing from
                // KeyCodes gives -1 and fails any lower bound that is present.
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

        #region Methods

        /// <summary>
        /// Restore the default value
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

            // The \G anchor lets the modifier match only when it begins exactly at startPosition.
            Match match = m_modifiersParser.Match(mask, startPosition);
            if (match.Success)
            {
                string range = match.Groups[1].Value;
                string[] ranges = range.Split('-');

                if (ranges.Length != 2)
                    return false;

                // Both bounds must have the same length because each position gets its own pair.
                // For example, "AA-FZ" limits position 0 to 'A'..'F' and position 1 to 'A'..'Z'.
                if (ranges[0].Length != ranges[1].Length)
                    return false;

                // This counts the braces and range but not the leading '@'. "@{AB-ZZ}" gives 5 + 2
                // = 7.
                charactersConsumed = range.Length + 2;

                StartRange = ranges[0];
                EndRange = ranges[1];

                MaskLength = ranges[0].Length;
                // In a MaskedTextBox mask, '&' requires a character at each position.
                ConvertedMask = new string('&', MaskLength);

                m_valueArray = new char[MaskLength];
                m_valueArray.Fill(' ');

                Value = new string(m_valueArray);
                return true;
            }
            else
            {
                // Without a modifier the item covers one position bounded by "a" and "Z". It
                // consumes nothing and still reports success.
                m_valueArray = new char[] { ' ' }; ;
                MaskLength = 1;
                StartRange = "a";
                EndRange = "Z";
                ConvertedMask = "&";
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
            // position is absolute within the whole mask. Subtracting MaskPosition gives the index
            // inside this item, for example 6 - 4 = 2, which must be below MaskLength.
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

            // Whitespace is accepted at any position without a range check.
            if (Char.IsWhiteSpace(character))
            {
                m_valueArray[itemIndex] = character;
                Value = new string(m_valueArray);

                hint = MaskedTextResultHint.Success;
                return true;
            }
            else if (Char.IsLetter(character))
            {
                int charVal = KeyCodes.IndexOf(character);

                if (charVal < KeyCodes.IndexOf(start[itemIndex]) ||
                    charVal > KeyCodes.IndexOf(end[itemIndex]))
                {
                    hint = MaskedTextResultHint.InvalidInput;
                    return false;
                }

                m_valueArray[itemIndex] = character;
                Value = new string(m_valueArray);

                hint = MaskedTextResultHint.Success;
                return true;
            }
            else
            {
                // Digits and symbols are rejected.
                hint = MaskedTextResultHint.AsciiCharacterExpected;
                return false;
            }
        }
        //-------------------------------------------------------------

        #endregion Methods
    }
}
