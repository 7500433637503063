using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

namespace CANGeneratedDisplay
{
    /// <summary>
    /// One item of a MaskedTextBoxEx mask: a run of positions whose characters are bounded, per
    /// position, by StartRange and EndRange in KeyCodes order.
    /// </summary>
    public abstract class MaskedTextBoxExItemDescriptor
    {
        /// <summary>
        /// The order in which characters are compared against a range.
        /// </summary>
        public const string KEY_CODES = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public object Value { get; protected set; }
        public object StartRange { get; protected set; }
        public object EndRange { get; protected set; }
        public int MaskLength { get; protected set; }
        public int MaskPosition { get; set; }
        public string ConvertedMask { get; protected set; }
        public string KeyCodes => KEY_CODES;

        /// <summary>
        /// True when every position holds a character within its range.
        /// </summary>
        public virtual bool IsFullyAssigned => true;

        public abstract void ResetToDefault();

        public abstract bool ParseModifiers(string mask, int startPosition, out int charactersConsumed);

        public abstract char InsertDefaultValue(int position);

        public abstract bool InsertValue(char character, int position, out MaskedTextResultHint hint);
    }

    /// <summary>
    /// A MaskedTextBox whose mask may also hold ranged items: ?{a-b} alphanumeric, @{a-b}
    /// letters and ${a-b} optional letters, where a and b give the lowest and highest character of
    /// each position (e.g. ?{0A-9F}). A bare ?, @ or $ is one such position with the full range.
    /// </summary>
    public class MaskedTextBoxEx : MaskedTextBox
    {
        private readonly List<MaskedTextBoxExItemDescriptor> m_descriptors = new List<MaskedTextBoxExItemDescriptor>();
        private string m_extendedMask = string.Empty;

        [DefaultValue("")]
        public new string Mask
        {
            get { return m_extendedMask; }
            set
            {
                m_extendedMask = value ?? string.Empty;
                m_descriptors.Clear();
                StringBuilder converted = new StringBuilder();
                for (int i = 0; i < m_extendedMask.Length; i++)
                {
                    MaskedTextBoxExItemDescriptor descriptor = CreateDescriptor(m_extendedMask[i]);
                    if (descriptor != null && descriptor.ParseModifiers(m_extendedMask, i, out int consumed))
                    {
                        descriptor.MaskPosition = converted.Length;
                        converted.Append(descriptor.ConvertedMask);
                        m_descriptors.Add(descriptor);
                        i += consumed;
                    }
                    else
                    {
                        converted.Append(m_extendedMask[i]);
                    }
                }
                base.Mask = converted.ToString();
            }
        }

        /// <summary>
        /// Checks each ranged item of the text against its range.
        /// </summary>
        public bool Validate(out string result)
        {
            string text = MaskedTextProvider == null ? Text : MaskedTextProvider.ToString(true, true);
            foreach (MaskedTextBoxExItemDescriptor descriptor in m_descriptors)
            {
                descriptor.ResetToDefault();
                for (int position = descriptor.MaskPosition; position < descriptor.MaskPosition + descriptor.MaskLength; position++)
                {
                    char character = position < text.Length ? text[position] : PromptChar;
                    if (character == PromptChar || character == ' ')
                    {
                        descriptor.InsertDefaultValue(position);
                    }
                    else if (!descriptor.InsertValue(character, position, out MaskedTextResultHint hint))
                    {
                        result = string.Format("'{0}' at position {1} is out of range ({2}).", character, position + 1, hint);
                        return false;
                    }
                }
                if (!descriptor.IsFullyAssigned)
                {
                    result = string.Format("Positions {0} to {1} must be between '{2}' and '{3}'.", descriptor.MaskPosition + 1, descriptor.MaskPosition + descriptor.MaskLength, descriptor.StartRange, descriptor.EndRange);
                    return false;
                }
            }
            result = string.Empty;
            return true;
        }

        /// <summary>
        /// Refuses a typed character outside the range of the position it goes to.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar))
            {
                int position = SelectionStart;
                foreach (MaskedTextBoxExItemDescriptor descriptor in m_descriptors)
                {
                    if (position >= descriptor.MaskPosition && position < descriptor.MaskPosition + descriptor.MaskLength
                        && !descriptor.InsertValue(e.KeyChar, position, out MaskedTextResultHint hint))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
            base.OnKeyPress(e);
        }

        private static MaskedTextBoxExItemDescriptor CreateDescriptor(char maskCharacter)
        {
            switch (maskCharacter)
            {
                case '?': return new AlphaNumericMaskedTextBoxItemDescriptor();
                case '@': return new AlphabetMaskedTextBoxItemDescriptor();
                case '$': return new AlphabetOptionalMaskedTextBoxItemDescriptor();
                default: return null;
            }
        }
    }
}
