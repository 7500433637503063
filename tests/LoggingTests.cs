/*
 * Checks that EventLogger, with Console and File destinations at Warning level, writes Error and
 * Warn messages to stderr and to a file named after the test assembly plus ".log", drops lower
 * levels, and deletes the file on Clear. The settings are static, so the level is restored in
 * finally.
 */
using System;
using System.IO;
using System.Reflection;
using CommonToolLibrary.Loggers;
using Xunit;

namespace Tests
{
    public class LoggingTests
    {
        [Fact]
        public void MessagesAtOrAboveTheLevelReachTheConsoleAndTheFile()
        {
            string logFile = Assembly.GetExecutingAssembly().Location + ".log";
            TextWriter stdout = Console.Out, stderr = Console.Error;
            StringWriter outWriter = new StringWriter(), errWriter = new StringWriter();
            // Start with no earlier log file, so the content checks see only this test's output.
            EventLogger.Clear();
            EventLogger.OutputDestinations = MsgDestination.Console | MsgDestination.File;
            EventLogger.ReportingLevel = MsgType.Warning;
            try
            {
                Console.SetOut(outWriter);
                Console.SetError(errWriter);
                EventLogger.Add("pump stalled", MsgType.Error, 0x2A);
                EventLogger.Add(() => "valve slow", MsgType.Warn);
                EventLogger.Add(() => "trace only", MsgType.Debug);
                // The overload with no level must be dropped too.
                EventLogger.Add(() => "trace only");
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                EventLogger.ReportingLevel = MsgType.Error;
            }

            // Errors and warnings, under any of their names, go to stderr; lower levels are dropped.
            Assert.Equal("pump stalled" + Environment.NewLine + "valve slow" + Environment.NewLine, errWriter.ToString());
            // Nothing at these levels may reach stdout.
            Assert.Equal(string.Empty, outWriter.ToString());

            string log = File.ReadAllText(logFile);
            // The file's header records its own path.
            Assert.Contains("* File name:    " + logFile, log);
            // A level's names are one value, so the label may show any of them.
            Assert.Matches(@"(?i)error   : .*: LoggingTests.cs\\MessagesAtOrAboveTheLevelReachTheConsoleAndTheFile: 0000002A: pump stalled", log);
            Assert.Matches(@"(?i)warn(ing)? *: .*valve slow", log);
            Assert.DoesNotContain("trace only", log);

            EventLogger.Clear();
            // Clear deletes the log file.
            Assert.False(File.Exists(logFile));
        }
    }
}
