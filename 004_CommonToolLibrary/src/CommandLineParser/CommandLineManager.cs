namespace CommonToolLibrary.CommandLineParser
{
    using CommonToolLibrary;
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Security.Permissions;

    using Loggers;

    /// <summary>
    /// <para>Class CommandLineManager</para>
    /// </summary>
    public static class CommandLineManager
    {
        /// <summary>
        /// Prefixes to tell the Parser that the next set of characters is a command line argument.
        /// </summary>
        internal static readonly ReadOnlyCollection<string> ARGUMENT_PREFIXES = new ReadOnlyCollection<string>(new string[] {
            "/", "--"
        });

        /// <summary>
        /// Key words that indicate the user wants to display the help text on-screen.
        /// </summary>
        internal static readonly ReadOnlyCollection<string> HELP_KEYWORDS = new ReadOnlyCollection<string>(new string[] {
            "h", "?", "help"
        });

        /// <summary>
        /// <para>The generic is really a class that inherits from <see cref="IArgumentDefinition" /> and is used to define the valid command line arguments and their default values.</para>
        /// <para>The <paramref name="args" /> parameter is the actual command line used to start the application.</para>
        /// <para> </para>
        /// </summary>
        /// <typeparam name="T">The class is defined by the developer and must specify <see cref="IArgumentDefinition"/> because its the only class allowed to be used in a CommandLineManager context.</typeparam>
        /// <param name="args">The command line arguments.</param>
        /// <returns>T</returns>
        public static T GetCommandLineArguments<T>(string args) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args.Tokenize(' '), (TextWriter) null);
        }

        /// <summary>
        /// The string overloads split on single spaces via Tokenize, so quoting and escaping depend
        /// on that helper.
        /// </summary>
        public static T GetCommandLineArguments<T>(string args, params object[] value) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args.Tokenize(' '), null, value);
        }

        public static T GetCommandLineArguments<T>(string args, TextWriter output) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args.Tokenize(' '), output);
        }

        public static T GetCommandLineArguments<T>(string args, TextWriter output, params object[] value) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args.Tokenize(' '), output, value);
        }

        /// <summary>
        /// The TextWriter cast picks the writer overload over the params overload, which would
        /// otherwise bind null as the params array.
        /// </summary>
        public static T GetCommandLineArguments<T>(string[] args) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args, (TextWriter) null);
        }

        public static T GetCommandLineArguments<T>(string[] args, params object[] value) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args, null, value);
        }

        /// <summary>
        /// An empty params array makes Activator use the parameterless constructor.
        /// </summary>
        public static T GetCommandLineArguments<T>(string[] args, TextWriter output) where T : IArgumentDefinition, new()
        {
            // Method includes logging
            return GetCommandLineArguments<T>(args, output, new object[0]);
        }

        /// <summary>
        /// All overloads end here; value is passed to the definition's constructor, so it must
        /// match one of T's constructors.
        /// </summary>
        public static T GetCommandLineArguments<T>(string[] args, TextWriter output, params object[] value) where T : IArgumentDefinition, new()
        {
            EventLogger.Add(
                () => string.Format("Entering CommandLineManager:GetCommandLineArguments({0})", string.Join(" ", args))
                , MsgType.Debug
            );
            // Activator is used instead of new T() so constructor arguments can be passed; a value
            // list matching no constructor throws before parsing starts.
            T definition = (T) Activator.CreateInstance(typeof(T), value);
            Parser parser = new Parser(new ArgumentMapManager(definition));
            try
            {
                parser.ParseArguments(args);
            }
            catch (Exception error)
            {
                EventLogger.Add(
                    string.Format("Exception caught: {0}", error.Message)
                    , MsgType.Critical
                );
                // With no writer supplied, parse failures, including help requests, reach the
                // caller as exceptions.
                if (output == null)
                {
                    throw;
                }
                // With a writer, the error text is written and the partly filled definition is
                // still returned, so the caller cannot tell success from failure by the return
                // value alone.
                output.WriteLine(error.Message);
            }
            EventLogger.Add(
                () => string.Format("Exiting CommandLineManager:GetCommandLineArguments({0})", string.Join(" ", args))
                , MsgType.Debug
            );
            return definition;
        }

        public static string GetDefinitionArgumentDescriptions<T>() where T : IArgumentDefinition, new()
        {
            EventLogger.Add(
                () => "Entering CommandLineManager:GetDefinitionArgumentDescriptions()"
                , MsgType.Debug
            );
            // A fresh default instance is built only to ask for its usage text; no command line is
            // parsed.
            string usage = new ArgumentMapManager(Activator.CreateInstance<T>()).ArgumentDefinition.GetUsage();
            EventLogger.Add(
                () => "Exiting CommandLineManager:GetDefinitionArgumentDescriptions()"
                , MsgType.Debug
            );
            return usage;
        }
    } // end of class CommandLineManager

    /// <summary>
    /// <para>Class HelpRequestedException</para>
    /// </summary>
    [Serializable]
    public class HelpRequestedException : Exception, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Initializes a new instance of the<see cref="HelpRequestedException" /> class.
        /// </summary>
        //------------------------------------------------------------------------------------
        internal HelpRequestedException()
        //------------------------------------------------------------------------------------
        {
        } // end of constructor

        /// <summary>
        /// Initializes a new instance of the<see cref="HelpRequestedException" /> class.
        /// </summary>
        /// <param name="exceptionMessage">The exception message.</param>
        //------------------------------------------------------------------------------------
        internal HelpRequestedException(string exceptionMessage)
        //------------------------------------------------------------------------------------
            : base(exceptionMessage)
        {
        } // end of constructor

        /// <summary>
        /// Initializes a new instance of the<see cref="HelpRequestedException" /> class.
        /// </summary>
        /// <param name="exceptionMessage">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        //------------------------------------------------------------------------------------
        internal HelpRequestedException(string exceptionMessage, Exception innerException)
        //------------------------------------------------------------------------------------
            : base(exceptionMessage, innerException)
        {
        } // end of constructor

        /// <summary>
        /// Initializes a new instance of the<see cref="HelpRequestedException" /> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        //------------------------------------------------------------------------------------
        protected internal HelpRequestedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        //------------------------------------------------------------------------------------
            : base(info, context)
        {
        } // end of constructor

        /// <summary>
        /// Serialising this exception's data requires the serialization formatter permission from
        /// callers.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            base.GetObjectData(info, context);
        }
    } // end of class HelpRequestedException
} // end of namespace CommonToolLibrary.CommandLineParser
