/*
 * Drives CommandLineManager with PumpArguments, whose Argument-attributed properties define the
 * options it accepts. Parse gives the manager a StringWriter and returns what was written, so
 * tests can assert on error and usage text. The wrong command lines tried here leave the result
 * invalid rather than throwing.
 */
using System;
using System.IO;
using CommonToolLibrary.CommandLineParser;
using Xunit;

namespace Tests
{
    [ApplicationDescription(Title = "Pump Tool", Description = "Drives a pump.")]
    public class PumpArguments : ArgumentDefinitionBase
    {
        public PumpArguments() { Mode = ConsoleColor.Red; }

        [Argument(ShortName = "n", LongName = "name", Description = "Display name", Required = true)]
        public string Name { get; set; }

        [Argument(ShortName = "c", LongName = "count", Description = "Pump count", Required = true)]
        public byte Count { get; set; }

        [Argument(ShortName = "m", LongName = "mode", Description = "Colour")]
        public ConsoleColor Mode { get; set; }

        [Argument(LongName = "ids", ShortName = "i", Description = "Node ids")]
        public int[] Ids { get; set; }

        [Argument(LongName = "verbose", ShortName = "v", Description = "More output")]
        public bool Verbose { get; set; }
    }

    public class CommandLineTests
    {
        private static PumpArguments Parse(out string output, params string[] args)
        {
            StringWriter writer = new StringWriter();
            PumpArguments result = CommandLineManager.GetCommandLineArguments<PumpArguments>(args, writer);
            output = writer.ToString();
            return result;
        }

        [Fact]
        public void ValuesFillTheAttributedProperties()
        {
            // Both the -- and / prefixes work, with long and short names alike. 1-3,7 expands to
            // 1, 2, 3, 7, and --verbose with no value sets the bool.
            PumpArguments a = Parse(out string output, "--name", "Pump", "/c", "5", "--ids", "1-3,7", "--verbose");

            Assert.True(a.IsValid, output);
            Assert.Equal("Pump", a.Name);
            Assert.Equal(5, a.Count);
            Assert.Equal(new[] { 1, 2, 3, 7 }, a.Ids);
            Assert.True(a.Verbose);
            Assert.Equal(ConsoleColor.Red, a.Mode); // optional and not given: keeps its default
        }

        [Fact]
        public void StringCommandLineKeepsQuotedValues()
        {
            // The single-string overload splits on spaces but keeps a quoted value whole, without
            // its quotes. It matches blue to ConsoleColor.Blue regardless of case.
            PumpArguments a = CommandLineManager.GetCommandLineArguments<PumpArguments>("--name \"Big Pump\" --count 2 --mode blue");

            Assert.True(a.IsValid);
            Assert.Equal("Big Pump", a.Name);
            Assert.Equal(ConsoleColor.Blue, a.Mode);
        }

        [Theory]
        [InlineData("--name", "P")]             // a required argument is missing
        [InlineData("--name", "P", "--count", "300")] // the value does not fit the property
        [InlineData("--name", "P", "--count", "1", "--speed", "3")] // unknown argument
        [InlineData("name", "P")]               // no argument prefix
        public void WrongArgumentsMakeTheDefinitionInvalid(params string[] args)
        {
            PumpArguments a = Parse(out string output, args);

            Assert.False(a.IsValid);
            Assert.NotEmpty(output);
        }

        [Fact]
        public void HelpWritesTheUsageAndThrowsWithoutAWriter()
        {
            // /? asks for help. With a writer, the usage goes to the writer and the result is
            // invalid; the overload without a writer throws instead.
            PumpArguments a = Parse(out string output, "/?");

            Assert.False(a.IsValid);
            Assert.Contains("Pump Tool", output);
            // Required options print bare, and optional ones print inside brackets.
            Assert.Contains("<name | n> (String) Display name", output);
            Assert.Contains("[<mode | m>] (ConsoleColor)", output);
            Assert.Throws<HelpRequestedException>(() => CommandLineManager.GetCommandLineArguments<PumpArguments>(new[] { "--help" }));
        }
    }
}
