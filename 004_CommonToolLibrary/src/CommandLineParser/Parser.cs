namespace CommonToolLibrary.CommandLineParser
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Loggers;

    /// <summary>
    /// Fills an argument definition from a command line. Each argument is a prefixed name and
    /// the tokens up to the next prefixed name are its value, so "--name Pump" and "/name Pump"
    /// are the same argument.
    /// </summary>
    internal class Parser
    {
        private ArgumentMapManager m_argumentMapManager;

        internal Parser(ArgumentMapManager argumentMapManager)
        {
            EventLogger.Add(() => "Creating new Parser(ArgumentMapManager)", MsgType.Debug);
            m_argumentMapManager = argumentMapManager;
        }

        /// <summary>
        /// Sets every named property of the definition. A help keyword throws
        /// <see cref="HelpRequestedException"/> holding the usage text; an unknown argument, a value
        /// that does not convert or a missing required argument marks the definition invalid and
        /// throws.
        /// </summary>
        public void ParseArguments(string[] args)
        {
            IArgumentDefinition definition = m_argumentMapManager.ArgumentDefinition;
            List<ArgumentMap> maps = m_argumentMapManager.GetArgumentMap();
            HashSet<ArgumentMap> found = new HashSet<ArgumentMap>();

            foreach (string group in GroupArguments(args ?? new string[0]))
            {
                Argument argument = new Argument(group, definition);

                if (CommandLineManager.HELP_KEYWORDS.Contains(argument.Name, StringComparer.OrdinalIgnoreCase))
                {
                    definition.IsValid = false;
                    throw new HelpRequestedException(definition.GetUsage());
                }

                ArgumentMap map = maps.FirstOrDefault(m =>
                    string.Equals(m.Attributes.LongName, argument.Name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m.Attributes.ShortName, argument.Name, StringComparison.OrdinalIgnoreCase));
                if (map == null)
                {
                    definition.IsValid = false;
                    throw new ArgumentException($"Unknown argument: '{argument.Name}'");
                }

                try
                {
                    ObjectSerialiser.SetValue(map, argument, definition);
                }
                catch (Exception error)
                {
                    definition.IsValid = false;
                    throw new ArgumentException($"Invalid value '{argument.Value}' for argument '{argument.Name}': {error.Message}", error);
                }
                found.Add(map);
            }

            List<string> missing = maps.Where(m => m.Attributes.Required && !found.Contains(m)).Select(m => m.Attributes.LongName).ToList();
            if (missing.Count > 0)
            {
                definition.IsValid = false;
                throw new ArgumentException($"Missing required argument(s): {string.Join(", ", missing)}");
            }
        }

        /// <summary>
        /// Joins each prefixed token with the unprefixed tokens after it, as Argument expects.
        /// </summary>
        private static IEnumerable<string> GroupArguments(string[] args)
        {
            List<string> groups = new List<string>();
            foreach (string token in args.Where(a => !string.IsNullOrWhiteSpace(a)))
            {
                if (groups.Count == 0 || CommandLineManager.ARGUMENT_PREFIXES.Any(p => token.StartsWith(p)))
                {
                    groups.Add(token);
                }
                else
                {
                    groups[groups.Count - 1] += " " + token;
                }
            }
            return groups;
        }
    }
}
