/*
 * Wraps one argument-definition object and reads, through reflection, the metadata the parser
 * needs from it. GetArgumentMap pairs each property that carries an ArgumentAttribute with that
 * attribute. ApplicationTitle, ApplicationDescription and IsInherited read the class-level
 * ApplicationDescriptionAttribute and fall back to fixed defaults when it is missing.
 * ArgumentDefinition hands back the very instance passed to the constructor. Nothing is cached, so
 * every call repeats its reflection lookup.
 */
namespace CommonToolLibrary.CommandLineParser
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using Loggers;

    /// <summary>
    /// Class ArgumentMapManager
    /// </summary>
    internal class ArgumentMapManager
    {
        /// <summary>
        /// This is the base object used to drive the command line processing
        /// </summary>
        private IArgumentDefinition m_argumentDefinition;

        /// <summary>
        /// Initializes a new instance of the ArgumentMapManager class.
        /// </summary>
        /// <param name="argumentDefinition">The argument map.</param>
        //------------------------------------------------------------------------------------
        internal ArgumentMapManager(IArgumentDefinition argumentDefinition)
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => "Creating new ArgumentMapManager(IArgumentDefinition)"
                , MsgType.Debug
            );
            // There is no null check, so a null definition is accepted here and only fails with
            // NullReferenceException when a member below calls GetType on it.
            m_argumentDefinition = argumentDefinition;
        } // end of constructor

        /// <summary>
        /// Gets the ArgumentDefinition object.
        /// </summary>
        /// <value>The ArgumentDefinition object.</value>
        //------------------------------------------------------------------------------------
        public IArgumentDefinition ArgumentDefinition
        //------------------------------------------------------------------------------------
        {
            get { return m_argumentDefinition; }
        } // end of property ArgumentDefinition

        /// <summary>
        /// Returns a list of all the ArgumentMap objects decorating the ArgumentDifinitions object.
        /// </summary>
        /// <returns>Returns a list of decorated <see cref="ArgumentMap"/>.</returns>
        //------------------------------------------------------------------------------------
        public List<ArgumentMap> GetArgumentMap()
        //------------------------------------------------------------------------------------
        {
            EventLogger.Add(
                () => "Entering ArgumentMapManager:GetArgumentMap()"
                , MsgType.Debug
            );
            List<ArgumentMap> map = new List<ArgumentMap>();

            // GetType() gives the runtime type, so properties declared on a subclass are included.
            // GetProperties() with no flags returns only public properties, and reflection does
            // not promise declaration order, so the map's order should not be relied on.
            PropertyInfo[] properties = m_argumentDefinition.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // With inherit false, the attribute is seen only where it is applied to the
                // property as declared on this type, so an override that does not repeat it is
                // skipped. AllowMultiple is false on the attribute, so at most one can be found.
                ArgumentAttribute argumentAttribute = (ArgumentAttribute)Attribute.GetCustomAttribute(property, typeof(ArgumentAttribute), false);

                // A property without the attribute is not an argument and is left out of the map
                // entirely.
                if (argumentAttribute == null)
                {
                    continue;
                }

                map.Add(new ArgumentMap(property, argumentAttribute));
            }
            EventLogger.Add(
                () => "Exiting ArgumentMapManager:GetArgumentMap()"
                , MsgType.Debug
            );
            // A new list is built on each call, so a caller may change it without affecting later
            // calls.
            return map;
        } // end of method GetArgumentMap

        /// <summary>
        /// Applications the title.
        /// </summary>
        //------------------------------------------------------------------------------------
        public string ApplicationTitle
        //------------------------------------------------------------------------------------
        {
            get
            {
                EventLogger.Add(
                    () => "Entering ArgumentMapManager:ApplicationTitle()"
                    , MsgType.Debug
                );

                // Here inherit is true, unlike the property lookup, so the attribute may sit on a
                // base class of the definition type.
                ApplicationDescriptionAttribute applicationDescription = Attribute.GetCustomAttribute(m_argumentDefinition.GetType(), typeof(ApplicationDescriptionAttribute), true) as ApplicationDescriptionAttribute;

                // Whitespace-only text counts as missing. The attribute's own constructor already
                // fills Title, so this fallback is reached only when the attribute is absent or
                // Title was set to null or blank; for example, Title = " " returns "Title not
                // available".
                if (applicationDescription == null || String.IsNullOrWhiteSpace(applicationDescription.Title))
                {
                    EventLogger.Add(
                        () => ("ApplicationDescriptionAttribute not found on property. Return default Title")
                        , MsgType.Warn
                    );
                    EventLogger.Add(
                        () => "Exiting ArgumentMapManager:ApplicationTitle()"
                        , MsgType.Debug
                    );
                    return "Title not available";
                }
                EventLogger.Add(
                    () => "Exiting ArgumentMapManager:ApplicationTitle()"
                    , MsgType.Debug
                );
                return applicationDescription.Title;
            }
        } // end of method ApplicationTitle

        /// <summary>
        /// Applications the description.
        /// </summary>
        //------------------------------------------------------------------------------------
        public string ApplicationDescription
        //------------------------------------------------------------------------------------
        {
            get
            {
                EventLogger.Add(
                    () => "Entering ArgumentMapManager:ApplicationDescription()"
                    , MsgType.Debug
                );

                // This uses the same lookup and fallback rule as ApplicationTitle, applied to
                // Description, and the attribute is read again on every access.
                ApplicationDescriptionAttribute applicationDescription = Attribute.GetCustomAttribute(m_argumentDefinition.GetType(), typeof(ApplicationDescriptionAttribute), true) as ApplicationDescriptionAttribute;

                if (applicationDescription == null || String.IsNullOrWhiteSpace(applicationDescription.Description))
                {
                    EventLogger.Add(
                        () => ("ApplicationDescriptionAttribute not found on property. Return default Description")
                        , MsgType.Warn
                    );
                    EventLogger.Add(
                        () => "Exiting ArgumentMapManager:ApplicationDescription()"
                        , MsgType.Debug
                    );
                    return "Description not available.";
                }
                EventLogger.Add(
                    () => "Exiting ArgumentMapManager:ApplicationDescription()"
                    , MsgType.Debug
                );
                return applicationDescription.Description;
            }
        } // end of method ApplicationDescription

        /// <summary>
        /// Gets a value indicating whether this instance is inherited.
        /// </summary>
        /// <value><c>true</c> if this instance is inherited; otherwise, <c>false</c>.</value>
        //------------------------------------------------------------------------------------
        public bool IsInherited
        //------------------------------------------------------------------------------------
        {
            get
            {
                EventLogger.Add(
                    () => "Entering ArgumentMapManager:IsInherited()"
                    , MsgType.Debug
                );
                ApplicationDescriptionAttribute applicationDescription = Attribute.GetCustomAttribute(m_argumentDefinition.GetType(), typeof(ApplicationDescriptionAttribute), true) as ApplicationDescriptionAttribute;
                // Only a missing attribute gives the default here. A present attribute returns its
                // Inherited flag, which its constructor sets to false unless it is assigned.
                if (applicationDescription == null)
                {
                    EventLogger.Add(
                        () => ("ApplicationDescriptionAttribute not found on property. Return Inherited=False")
                        , MsgType.Warn
                    );
                    EventLogger.Add(
                        () => "Exiting ArgumentMapManager:IsInherited()"
                        , MsgType.Debug
                    );
                    return false;
                }
                EventLogger.Add(
                    () => "Exiting ArgumentMapManager:IsInherited()"
                    , MsgType.Debug
                );
                return applicationDescription.Inherited;
            }
        } // end of property IsInherited
    } // end of class ArgumentMapManager
} // end of namespace CommonToolLibrary.CommandLineParser
