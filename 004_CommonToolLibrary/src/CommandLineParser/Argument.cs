/*
 * Parses one command-line token into a name and an optional value, splitting at the first space
 * and stripping the recognized prefixes from the name. A token that starts with none of the
 * prefixes marks the supplied definition invalid and throws.
 */
using CommonToolLibrary.Loggers;
using System;
using System.Linq;

namespace CommonToolLibrary.CommandLineParser
{
    internal class Argument
    {
        #region Member Variables

        private string m_name = string.Empty;
        private string m_value = string.Empty;

        #endregion Member Variables

        #region Constructors

        public Argument(string arg, IArgumentDefinition definition)
        {
            EventLogger.Add(() => $"Creating new {nameof(Argument)}({arg},{nameof(IArgumentDefinition)})");
            if (!CommandLineManager.ARGUMENT_PREFIXES.Any(x => arg.StartsWith(x)))
            {
                definition.IsValid = false;
                EventLogger.Add(() => $"Argument does not start with a recognized prefix :'{arg}'", MsgType.Error);
                throw new ArgumentException($"Argument does not start with a recognized prefix :'{arg}'");
            }

            // Preset to two empty strings so a token with no space yields an empty Value instead
            // of an index error; the split limit of 2 keeps later spaces inside the value, so
            // "-out a b" gives a value of "a b".
            string[] split = new string[] { string.Empty, string.Empty };
            arg.Split(new char[] { ' ' }, 2).CopyTo(split, 0);
            m_name = TrimStartPrefixes(split[0]);
            m_value = split[1];
        }

        #endregion Constructors

        #region Properties

        public string Name
        {
            get { return m_name; }
        }

        public string Value
        {
            get { return m_value; }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Removes the start prefixes from the source string.
        /// </summary>
        /// <param name="source">The source.</param>
        private string TrimStartPrefixes(string source)
        {
            // Each prefix is stripped repeatedly in list order, and a prefix earlier in the list
            // is not checked again after a later one is removed.
            foreach (string p in CommandLineManager.ARGUMENT_PREFIXES)
            {
                while (source.StartsWith(p))
                {
                    source = source.Substring(p.Length);
                }
            }

            return source;
        }

        #endregion Functions
    }
}
