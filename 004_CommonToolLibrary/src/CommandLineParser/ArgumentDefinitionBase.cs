using CommonToolLibrary.Loggers;
using System.Linq;
using System.Text;

namespace CommonToolLibrary.CommandLineParser
{
    /// <summary>
    /// Defines parameter usages for command line usage.
    /// </summary>
    /// <remarks>
    /// This class is designed to have a derived child associated with a
    /// {System.Windows.Forms.Form} child, and map it to GUI objects if needed.
    /// </remarks>
    public abstract class ArgumentDefinitionBase : IArgumentDefinition
    {
        #region Member Variables

        /// <summary>
        /// Starts valid; Argument sets it false when an argument has no recognized prefix.
        /// </summary>
        private bool m_isValid = true;

        #endregion Member Variables

        #region Properties

        /// <summary>
        /// Gets the flag indicating if the invocation is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid
        {
            get { return m_isValid; }
            set { m_isValid = value; }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Gets the string representing the usage of the parser.
        /// </summary>
        /// <returns>The string representing the usage of the parser.</returns>
        public virtual string GetUsage()
        {
            EventLogger.Add(() => $"Entering {nameof(ArgumentDefinitionBase)}:{nameof(GetUsage)}()");

            // The map is rebuilt from this instance on each call, so usage reflects the derived
            // class's attributed properties.
            ArgumentMapManager argMapMgr = new ArgumentMapManager(this);

            StringBuilder b = new StringBuilder();
            b.AppendLine("**********************HELP*************************");
            b.AppendLine(string.Format("* Title: {0}", argMapMgr.ApplicationTitle));
            b.AppendLine(string.Format("* Description: {0}", argMapMgr.ApplicationDescription));
            b.AppendLine(string.Format("* Available Argument Prefixes: '{0}'", string.Join("', '", CommandLineManager.ARGUMENT_PREFIXES)));
            b.AppendLine("*");
            b.AppendLine("* Usage:");
            foreach (ArgumentMap m in argMapMgr.GetArgumentMap())
            {
                b.Append("*    ");
                // Required arguments are shown in angle brackets and optional ones inside square
                // brackets.
                b.Append(m.Attributes.Required ? "<" : "[<");
                b.Append(m.Attributes.LongName);
                b.Append(" | ");
                b.Append(m.Attributes.ShortName);
                b.Append(m.Attributes.Required ? ">" : ">]");
                b.Append(" (");
                // Shows the CLR type name of the bound property, for example Int32 or String.
                b.Append(m.Property.PropertyType.Name);
                b.Append(") ");
                b.AppendLine(m.Attributes.Description);
            }
            b.AppendLine("**********************HELP*************************");
            EventLogger.Add(() => $"Exiting {nameof(ArgumentDefinitionBase)}:{nameof(GetUsage)}()");

            return b.ToString();
        }

        #endregion Functions
    }
}
