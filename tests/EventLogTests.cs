using System;
using System.IO;
using System.Linq;
using CommonToolLibrary.Loggers;
using Xunit;

namespace Tests
{
    public class EventLogTests
    {
        /// <summary>
        /// The Windows event destination: advapi32's stand-in appends each reported event to the
        /// file named by ADVAPI32_EVENTLOG as a tab-separated line (time, source, type, category,
        /// event id, data, strings).
        /// </summary>
        [Fact]
        public void MessagesReachTheEventLogWithTheirEventType()
        {
            string file = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N") + ".txt");
            string before = Environment.GetEnvironmentVariable("ADVAPI32_EVENTLOG");
            Environment.SetEnvironmentVariable("ADVAPI32_EVENTLOG", file);
            EventLogger.OutputDestinations = MsgDestination.WindowsEvent;
            EventLogger.ReportingLevel = MsgType.Robust;
            try
            {
                EventLogger.Add("pump stalled", MsgType.Error, 0x2A);
                EventLogger.Add(() => "valve slow", MsgType.Warning);
                EventLogger.Add("line one\nline\ttwo", MsgType.Debug, 7);
                EventLogger.Add("overheated", MsgType.Critical, 3);
                EventLogger.Add("not for the event log", MsgType.Robust);
                EventLogger.Close();
            }
            finally
            {
                EventLogger.ReportingLevel = MsgType.Error;
                EventLogger.OutputDestinations = MsgDestination.Console | MsgDestination.File;
                Environment.SetEnvironmentVariable("ADVAPI32_EVENTLOG", before);
            }

            string[][] events = File.ReadAllLines(file).Select(l => l.Split('\t')).ToArray();
            File.Delete(file);
            Assert.Equal(4, events.Length);
            Assert.All(events, e =>
            {
                Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}$", e[0]);
                Assert.Equal("Tests", e[1]);      // the calling assembly is the source
                Assert.Equal("0", e[3]);          // category
                Assert.Equal("-", e[5]);          // no raw data
                Assert.Equal(7, e.Length);        // one string: the logged line
            });

            // Each level shows as the event type an administrator filters on.
            Assert.Equal(new[] { "ERROR", "WARNING", "INFORMATION", "ERROR" }, events.Select(e => e[2]));
            Assert.Equal(new[] { "42", "0", "7", "3" }, events.Select(e => e[4]));
            // The stand-in writes a backslash as \\.
            Assert.Matches(@"(?i)^error *: .*: EventLogTests.cs\\\\MessagesReachTheEventLogWithTheirEventType: 0000002A: pump stalled$", events[0][6]);
            Assert.EndsWith(": valve slow", events[1][6]);
            Assert.EndsWith(@": line one\nline\ttwo", events[2][6]);
            Assert.EndsWith(": overheated", events[3][6]);
        }
    }
}
