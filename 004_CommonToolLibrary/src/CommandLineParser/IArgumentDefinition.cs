namespace CommonToolLibrary.CommandLineParser
{
    /// <summary>
    /// A class whose attributed properties define an application's command line.
    /// </summary>
    public interface IArgumentDefinition
    {
        /// <summary>
        /// False once the command line failed to fill this definition.
        /// </summary>
        bool IsValid { get; set; }

        /// <summary>
        /// The help text describing the arguments.
        /// </summary>
        string GetUsage();
    }
}
