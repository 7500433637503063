/*
 * Exercises NativeComPort against a pair of Linux pseudo-terminals that PtyPair links with socat,
 * so bytes written at path A arrive at path B and back. xUnit makes one PtyPair for the
 * SerialPortTests class. Each test opens the near end A through Open, which purges anything an
 * earlier test left queued, and reaches the far end B as an ordinary FileStream. Settings are
 * checked three ways: NativeComPort's own properties, GetCommState called on the port's private
 * handle read by reflection, and stty's report of the terminal. Events come from the static
 * StateChangeDetected, so each listening test filters by sender and unsubscribes in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommonToolLibrary;
using CommonToolLibrary.NativeMethodsInterface;
using CommonToolLibrary.SerialPort;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A pair of linked pseudo-terminals made by socat: what is written to one end is read at the
    /// other, like two ports joined by a cable.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process m_socat;
        private readonly string m_dir;
        /// <summary>
        /// Path of the near end, the link that NativeComPort opens.
        /// </summary>
        public string A { get; }
        /// <summary>
        /// Path of the far end, opened directly as a file by OpenB.
        /// </summary>
        public string B { get; }

        public PtyPair()
        {
            // A fresh directory named with a 32-digit hex GUID keeps these links apart from those
            // of any other run.
            m_dir = Path.Combine(Path.GetTempPath(), "ptypair-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_dir);
            A = Path.Combine(m_dir, "a");
            B = Path.Combine(m_dir, "b");
            // raw and echo=0 stop the terminals from translating or echoing bytes, so what is
            // written arrives unchanged. link= makes socat create a symbolic link at each path to
            // the pty it allocates.
            var start = new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            // A missing socat surfaces as an exception from Process.Start, rewrapped with a
            // message naming what to install.
            try { m_socat = Process.Start(start); }
            catch (Exception e) { throw new InvalidOperationException("socat is needed for the serial port tests (apt-get install socat)", e); }
            // socat creates the links some time after it starts, so the constructor waits for both
            // to exist before any test uses them.
            Display.WaitFor(() => File.Exists(A) && File.Exists(B), "socat's pseudo-terminals", 5000);
        }

        /// <summary>Opens the far end as a plain file, as a program without the stand-in would.</summary>
        public FileStream OpenB() => new FileStream(B, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

        /// <summary>
        /// Reads on a worker task until count bytes have come in, since one Read may return fewer,
        /// and fails the test if that takes longer than timeout milliseconds. With count 4 and a
        /// first Read of 3 bytes, the second Read asks for 1 byte at offset 3.
        /// </summary>
        public static byte[] ReadExactly(Stream s, int count, int timeout = 5000)
        {
            var data = new byte[count];
            var read = Task.Run(() =>
            {
                int got = 0;
                while (got < count) got += s.Read(data, got, count - got);
            });
            Assert.True(read.Wait(timeout), "no data arrived at the far end");
            return data;
        }

        /// <summary>
        /// Prints the near end's terminal settings, where the current rate appears as "speed N
        /// baud".
        /// </summary>
        public string Stty() => Run("stty", "-F " + A + " -a");

        private static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            // socat is only killed while it still runs; either way its Process object is disposed.
            if (!m_socat.HasExited)
            {
                m_socat.Kill();
                m_socat.WaitForExit(5000);
            }
            m_socat.Dispose();
            // Cleanup is best effort: an IOException while removing the links does not fail the
            // run.
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }
    }

    public class SerialPortTests : IClassFixture<PtyPair>
    {
        private readonly PtyPair m_pty;

        public SerialPortTests(PtyPair pty) { m_pty = pty; }

        /// <summary>
        /// The all-ones 32-bit value that COMMTIMEOUTS treats specially in Timeouts.
        /// </summary>
        private const uint MAXDWORD = uint.MaxValue;

        /// <summary>
        /// Defaults for every test: 8 data bits, no parity, one stop bit and binary mode, with DTR
        /// and RTS raised. The handshake test relies on those raised lines for all input lines to
        /// start high. DCBlength is the 28-byte size of the Win32 DCB.
        /// </summary>
        public static DCB Dcb(uint baud = 9600) => new DCB
        {
            DCBlength = 28,
            BaudRate = baud,
            Flags = 1,                  // fBinary
            ByteSize = 8,
            Parity = Parity.None,
            StopBits = 0,               // one stop bit
            XonChar = 0x11,
            XoffChar = 0x13,
            DtrControl = DtrControl.Enable,
            RtsControl = RtsControl.Enable,
        };

        /// <summary>Read returns what has arrived, or waits up to a second for the first byte.</summary>
        public static COMMTIMEOUTS Timeouts => new COMMTIMEOUTS
        {
            ReadIntervalTimeout = MAXDWORD,
            ReadTotalTimeoutMultiplier = MAXDWORD,
            ReadTotalTimeoutConstant = 1000,
            WriteTotalTimeoutConstant = 1000,
        };

        /// <summary>Opens the near end, with nothing left over from an earlier test.</summary>
        private NativeComPort Open(CommEventMask mask)
        {
            var port = new NativeComPort();
            // mask selects which events the port raises through StateChangeDetected; tests that
            // listen for nothing pass 0.
            Assert.Equal(SystemErrorCodes.SUCCESS, port.Open(m_pty.A, Dcb(), Timeouts, mask));
            Assert.True(port.IsOpen);
            // The fixture's terminals persist across tests, so bytes from an earlier test may
            // still be queued; Purge drops them.
            Assert.Equal(SystemErrorCodes.SUCCESS, port.Purge());
            return port;
        }

        /// <summary>The stand-in's own record of the port's settings (kernel32's GetCommState).</summary>
        [DllImport("libkernel32.so", SetLastError = true)]
        private static extern bool GetCommState(IntPtr handle, ref DCB dcb);

        private static DCB StateOf(NativeComPort port)
        {
            // NativeComPort keeps its handle in the private m_handle field. If that field is
            // renamed, GetField returns null and this line throws NullReferenceException.
            var handle = (IntPtr)typeof(NativeComPort).GetField("m_handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(port);
            var dcb = new DCB();
            // Reads the settings that libkernel32.so keeps for that handle, which can hold values
            // the pty itself does not carry, such as parity.
            Assert.True(GetCommState(handle, ref dcb));
            return dcb;
        }

        [Fact]
        public void OpeningAMissingPortReportsFileNotFoundAndLeavesItClosed()
        {
            var port = new NativeComPort();
            // A path that does not exist maps to ERROR_FILE_NOT_FOUND, and the port must not
            // report itself open afterwards.
            Assert.Equal(SystemErrorCodes.ERROR_FILE_NOT_FOUND, port.Open("/dev/no-such-port", Dcb(), Timeouts, 0));
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void APortIsOpenedForExclusiveUse()
        {
            using (var port = Open(0))
            {
                var second = new NativeComPort();
                // While the first port holds A, a second open of the same path is refused with
                // ERROR_ACCESS_DENIED.
                Assert.Equal(SystemErrorCodes.ERROR_ACCESS_DENIED, second.Open(m_pty.A, Dcb(), Timeouts, 0));
                Assert.False(second.IsOpen);
            }
            // Closed, the port opens again.
            using (var again = Open(0)) { }
        }

        [Fact]
        public void WritesReachTheFarEnd()
        {
            using (var port = Open(0))
            using (var far = m_pty.OpenB())
            {
                // Offset 1 and count 3 send only 0x41 0x42 0x43, so the 0x00 before them and the
                // 0xFF after must not reach the far end.
                port.Write(new byte[] { 0x00, 0x41, 0x42, 0x43, 0xFF }, 1, 3);
                port.WriteByte(0x0D);
                Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0x0D }, PtyPair.ReadExactly(far, 4));
            }
        }

        [Fact]
        public void TheReceiveThreadReportsArrivalsAndReadKeepsTheRestOfTheBuffer()
        {
            var events = new BlockingCollection<CommEventMask>();
            NativeComPort port = null;
            // The event is static and shared by every NativeComPort, so only this test's port is
            // recorded. The lambda captures the variable, so the later assignment to port is seen.
            NativeComPort.CommStateChangeDetected handler = (sender, e) => { if (sender == port) events.Add(e.EventValues); };
            NativeComPort.StateChangeDetected += handler;
            try
            {
                port = Open(CommEventMask.EV_RXCHAR);
                using (var far = m_pty.OpenB())
                {
                    far.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
                    far.Flush();
                    // The receive thread raises EV_RXCHAR once the five bytes arrive, and exactly
                    // that bit is expected.
                    Assert.True(events.TryTake(out CommEventMask ev, 5000), "no EV_RXCHAR from the receive thread");
                    Assert.Equal(CommEventMask.EV_RXCHAR, ev);

                    // Read places what arrived at the offset and leaves the rest of the buffer as it was.
                    byte[] data = Enumerable.Repeat((byte)0xEE, 12).ToArray();
                    int got = 0;
                    // Bytes may come in pieces, so each call continues where the last stopped, at
                    // offset 2 + got with room 10 - got. If the first Read returns 2, the next
                    // writes at offset 4 with room 8. The loop ends once five are in.
                    Display.WaitFor(() => (got += port.Read(data, 2 + got, 10 - got)) >= 5, "five bytes");
                    Assert.Equal(5, got);
                    // Bytes 0-1 and 7-11 keep the 0xEE fill, showing Read wrote only at the offset
                    // and only as many bytes as it returned.
                    Assert.Equal(new byte[] { 0xEE, 0xEE, 1, 2, 3, 4, 5, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE }, data);
                }
                port.Close();
                Assert.False(port.IsOpen);
            }
            finally
            {
                // Unsubscribing in finally keeps this handler from collecting events in later
                // tests; port is still null if Open failed.
                NativeComPort.StateChangeDetected -= handler;
                port?.Close();
            }
        }

        [Fact]
        public void ReadTimesOutWithNothingWhenNothingArrives()
        {
            using (var port = Open(0))
            {
                var clock = Stopwatch.StartNew();
                Assert.Equal(0, port.Read(new byte[4], 0, 4));
                // With nothing arriving, the 1000 ms ReadTotalTimeoutConstant in Timeouts sets the
                // wait and 0 bytes is the result. The range leaves room for scheduling delay.
                Assert.InRange(clock.ElapsedMilliseconds, 900, 4000);
            }
        }

        [Fact]
        public void BaudRateAndParityReachThePort()
        {
            using (var port = Open(0))
            {
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetBaudRate(19200));
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetParity(Parity.Even));
                // The new rate must reach the terminal itself, as stty reports it, as well as
                // DCBFile and the record GetCommState returns.
                Assert.Contains("speed 19200 baud", m_pty.Stty());
                Assert.Equal(19200u, port.DCBFile.BaudRate);
                DCB state = StateOf(port);
                Assert.Equal(19200u, state.BaudRate);
                Assert.Equal(Parity.Even, state.Parity);
                // Changing parity leaves the data size at the 8 bits that Dcb set.
                Assert.Equal(8, state.ByteSize);

                // A pseudo-terminal carries no parity (Linux keeps it 8 bits without), so only
                // the stand-in's record shows it; the data still flows.
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetParity(Parity.Odd));
                Assert.Equal(Parity.Odd, StateOf(port).Parity);

                // A rate the terminal cannot take is refused, and the last good one stays.
                Assert.Equal(SystemErrorCodes.ERROR_INVALID_PARAMETER, port.SetBaudRate(12345));
                Assert.Contains("speed 19200 baud", m_pty.Stty());
                Assert.Equal(19200u, StateOf(port).BaudRate);
            }
        }

        [Fact]
        public void HandshakeLinesShowInTheModemStatusAndRaiseEvents()
        {
            // A pseudo-terminal has no modem lines: the stand-in loops RTS back to CTS and DTR to
            // DSR and RLSD, as a loopback plug does.
            var events = new BlockingCollection<CommEventMask>();
            NativeComPort port = null;
            NativeComPort.CommStateChangeDetected handler = (sender, e) => { if (sender == port) events.Add(e.EventValues); };
            NativeComPort.StateChangeDetected += handler;
            try
            {
                // Only line-change events are requested; data arrivals are not reported here.
                port = Open(CommEventMask.EV_CTS | CommEventMask.EV_DSR | CommEventMask.EV_RLSD);
                Assert.Equal(SystemErrorCodes.SUCCESS, port.GetModemStatus(out var status));
                // Dcb raises RTS and DTR at open, so through the loopback CTS, DSR and RLSD all
                // start high; nothing drives Ring.
                Assert.True(status.Cts && status.Dsr && status.Rlsd);
                Assert.False(status.Ring);

                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetRtsState(false));
                Assert.True(events.TryTake(out CommEventMask ev, 5000), "no EV_CTS");
                // Dropping RTS changes only CTS, so the event carries EV_CTS alone and DSR stays
                // high.
                Assert.Equal(CommEventMask.EV_CTS, ev);
                port.GetModemStatus(out status);
                Assert.False(status.Cts);
                Assert.True(status.Dsr);

                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetDtrState(false));
                Assert.True(events.TryTake(out ev, 5000), "no EV_DSR");
                // DTR feeds both DSR and RLSD, so a single event carries both bits together.
                Assert.Equal(CommEventMask.EV_DSR | CommEventMask.EV_RLSD, ev);
                port.GetModemStatus(out status);
                Assert.False(status.Dsr || status.Rlsd);

                // The DCB's control modes drive the lines too.
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetRTSControlState(RtsControl.Enable));
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetRTSControlState(DtrControl.Enable));
                port.GetModemStatus(out status);
                // The Enable control modes raise the lines again, so all three inputs are high
                // once more.
                Assert.True(status.Cts && status.Dsr && status.Rlsd);

                // For break and the XON/XOFF state, only the return codes are checked, each state
                // set and then cleared.
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetBreakState(true));
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetBreakState(false));
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetXCharReceived(false));
                Assert.Equal(SystemErrorCodes.SUCCESS, port.SetXCharReceived(true));
            }
            finally
            {
                NativeComPort.StateChangeDetected -= handler;
                port?.Close();
            }
        }

        [Fact]
        public void QueueStatusCountsWaitingBytesAndPurgeClearsThem()
        {
            using (var port = Open(0))
            using (var far = m_pty.OpenB())
            {
                far.Write(new byte[] { 9, 8, 7, 6 }, 0, 4);
                far.Flush();
                QueueStatus queue = default;
                // The far end's bytes reach the input queue some time after Flush, so the count is
                // polled until all four are waiting.
                Display.WaitFor(() => port.GetQueueStatus(out _, out queue) == SystemErrorCodes.SUCCESS && queue.InQueue == 4, "four waiting bytes");
                Assert.Equal(0u, queue.OutQueue);
                // InQueueSize, the input queue's capacity, is expected to be 4096.
                Assert.Equal(4096u, queue.InQueueSize);

                Assert.Equal(SystemErrorCodes.SUCCESS, port.Purge());
                port.GetQueueStatus(out CommError error, out queue);
                Assert.Equal(0u, queue.InQueue);
                // After Purge the queue is empty and no communication error flags are set.
                Assert.Equal((CommError)0, error);
            }
        }

        [Fact]
        public void CallsOnAClosedPortReportAnInvalidHandle()
        {
            var port = Open(0);
            port.Close();
            // After Close, setters and getters return ERROR_INVALID_HANDLE rather than throwing.
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_HANDLE, port.SetBaudRate(9600));
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_HANDLE, port.GetModemStatus(out _));
            // Read reports the closed port with -1, distinct from the 0 that a timeout gives.
            Assert.Equal(-1, port.Read(new byte[1], 0, 1));
        }
    }
}
