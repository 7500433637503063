/*
 * Pairs a reflected property with the ArgumentAttribute that describes it, so usage text can read
 * the names, required flag and description from the attribute and the type name from the property.
 */
using CommonToolLibrary.Loggers;
using System.Reflection;

namespace CommonToolLibrary.CommandLineParser
{
    internal class ArgumentMap
    {
        #region Member Variables

        /// <summary>
        /// Both are set only in the constructor and exposed read-only, so a map never changes which
        /// property or attribute it holds.
        /// </summary>
        private PropertyInfo m_propertyInfo;
        private ArgumentAttribute m_attribute;

        #endregion Member Variables

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentMap"/> class.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="attributes">The attributes.</param>
        public ArgumentMap(PropertyInfo property, ArgumentAttribute attributes)
        {
            EventLogger.Add(() => $"Creating new {nameof(ArgumentMap)}({property.PropertyType.Name}, {attributes.LongName})");

            m_attribute = attributes;
            m_propertyInfo = property;
        }

        #endregion Constructors

        #region Properties

        public ArgumentAttribute Attributes
        {
            get { return m_attribute; }
        }

        public PropertyInfo Property
        {
            get { return m_propertyInfo; }
        }

        #endregion Properties
    }
}
