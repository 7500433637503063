using System;
using System.ComponentModel;

namespace CANOpenManager
{
    /// <summary>
    /// Use to specify an "extended description" for a field or property. This attribute provides for detailed
    /// field/property documentation to be specified as part of the member's declaration
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ExtendedDescriptionAttribute : DescriptionAttribute
    {
        /// <summary>
        /// Starts as an empty string, so AdditionalInformation is never null when the parameterless
        /// or one-argument constructor is used.
        /// </summary>
        private string m_additionalInformation = String.Empty;
        public ExtendedDescriptionAttribute() : base() { }

        /// <summary>
        /// Chains to the two-argument constructor with an empty additional text.
        /// </summary>
        public ExtendedDescriptionAttribute(string description) : this(description, string.Empty) { }

        public ExtendedDescriptionAttribute(string description, string addtionalInformation) : base(description)
        {
            m_additionalInformation = addtionalInformation;
        }

        public string AdditionalInformation
        {
            get { return m_additionalInformation; }
        }
    }   
}
