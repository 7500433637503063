/*
 * Tests the CANGeneratedDisplay program end to end. Each test starts a SimulatedDevice from an EDS
 * file and runs the program's entry point on its own STA thread through Display. It then reads and
 * sets controls, clicks buttons and answers dialogs from the test thread. Display moves every
 * control access onto the window's thread with Invoke or BeginInvoke, and polls with WaitFor for
 * whatever the program does asynchronously. Dialogs are found by caption in Application.OpenForms,
 * and results are checked in the device's object dictionary through Display.Value. Dispose closes
 * the window, cancels leftover modal dialogs, waits for the thread and clears the program's form
 * list before the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CANGeneratedDisplay;
using CANOpenManager;
using Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the display from its entry point on a UI thread of its own, against a simulated
    /// device, and works its window and dialogs from the test thread.
    /// </summary>
    public sealed class Display : IDisposable
    {
        /// <summary>
        /// The device and the display share this channel and node so both use the same bus. 0x20
        /// reaches the program as the decimal text "32".
        /// </summary>
        public const byte Channel = 1;
        public const byte Node = 0x20;

        private readonly Thread m_ui;
        /// <summary>
        /// Set by the UI thread when the entry point returns. It stays null if the entry point
        /// throws or the thread is aborted, and Exit's .Value would then throw.
        /// </summary>
        public int? ExitCode { get; private set; }

        public Display(params string[] args)
        {
            // TopForm is a static list in the program. Clearing it keeps Window from returning a
            // form left by an earlier display.
            GeneratedDisplayForm.TopForm.Clear();
            Environment.ExitCode = 0;
            m_ui = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts through one control, made on the
                // first UI thread; each display's thread needs its own, or awaits never resume.
                var control = new Control();
                control.CreateControl();
                // The null-conditional call makes this a no-op when the runtime has no such field.
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, control);
                // The entry point must return an int. Invoke blocks here until the program's
                // message loop ends.
                ExitCode = (int)typeof(GeneratedDisplayForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }) { IsBackground = true };
            // Must be set before Start, since Windows Forms needs a single-threaded apartment.
            m_ui.SetApartmentState(ApartmentState.STA);
            m_ui.Start();
        }

        /// <summary>
        /// Passes every argument the program needs to connect. The argument-error tests build their
        /// own lists with some arguments left out.
        /// </summary>
        public static Display For(byte node = Node, string device = "PCAN") =>
            new Display("--name", "Pump", "--channel", Channel.ToString(), "--bitrate", "Rate_250KB", "--remoteNode", node.ToString(), "--device", device);

        public static SimulatedDevice Device(string eds, byte node = Node)
        {
            // Path.Combine returns eds unchanged when it is already absolute, which is how the
            // last test passes a temporary file.
            var device = new SimulatedDevice(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, eds), node, Channel, BitRate.Rate_250KB);
            // The device is started before a display is launched, and the using blocks dispose it
            // after the display.
            Assert.Equal(CANOpenStatus.CANOPEN_OK, device.Start());
            return device;
        }

        /// <summary>
        /// The last form the program registered, or null before it has made one. ToArray takes a
        /// copy, since the UI thread may change the list meanwhile.
        /// </summary>
        public Form Window => GeneratedDisplayForm.TopForm.ToArray().LastOrDefault();

        /// <summary>Runs f on the window's UI thread.</summary>
        public T Ui<T>(Func<T> f) => (T)Window.Invoke(f);

        /// <summary>
        /// Invoke blocks until the work has run on the UI thread. Both overloads throw while Window
        /// is still null, so tests call them after WaitForControls.
        /// </summary>
        public void Ui(Action a) => Window.Invoke(a);

        public static void WaitFor(Func<bool> condition, string what, int timeout = 10000)
        {
            // A wall-clock deadline. The condition runs on the test thread every 20 ms, so a 3000
            // ms timeout allows about 150 checks before the TimeoutException that names what was
            // awaited.
            var until = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits until the program has ended and returns its exit code.</summary>
        public int Exit(int timeout = 10000)
        {
            // Join returns false on timeout, which fails the test rather than hanging it.
            Assert.True(m_ui.Join(timeout), "the display did not end");
            return ExitCode.Value;
        }

        private static IEnumerable<Form> OpenForms()
        {
            // Enumerating OpenForms while the UI thread opens or closes a form can throw
            // InvalidOperationException. Returning an empty list lets the caller's polling loop
            // try again.
            try { return Application.OpenForms.Cast<Form>().ToList(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        /// <summary>Waits for the dialog with this caption, answers it and returns its text.</summary>
        public string Answer(string caption, DialogResult answer = DialogResult.OK, int timeout = 10000)
        {
            Form dialog = null;
            // The match is stored from inside the condition, so dialog holds it once the wait
            // ends. The failure message is built when WaitFor is called, so it lists the forms
            // open at the start of the wait, not at the timeout.
            WaitFor(() => (dialog = OpenForms().FirstOrDefault(f => f.Text == caption && f.Visible)) != null,
                "dialog " + caption + " (open: " + string.Join(", ", OpenForms().Select(f => f.Text + "/" + MessageText(f) + "/" + f.Visible)) + ")", timeout);
            // Control texts and the message-box text are read on the dialog's own thread and
            // joined with newlines, so callers can check any part with Contains.
            string text = (string)dialog.Invoke((Func<string>)(() => string.Join("\n", Controls(dialog).Select(c => c.Text).Append(MessageText(dialog)))));
            // Setting DialogResult closes a modal form. BeginInvoke keeps the test thread from
            // blocking on it.
            dialog.BeginInvoke((Action)(() => dialog.DialogResult = answer));
            // Returning only once the dialog is gone keeps a following Answer for the same
            // caption, such as two Confirm dialogs in a row, from finding this one again.
            WaitFor(() => !OpenForms().Contains(dialog), "dialog " + caption + " to close");
            return text;
        }

        /// <summary>
        /// Forms without this private field give an empty string, so ordinary dialogs still return
        /// their control texts.
        /// </summary>
        private static string MessageText(Form dialog) =>
            dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? string.Empty;

        /// <summary>
        /// Depth-first, each parent before its children, in collection order and without parent
        /// itself. It reads Controls, so it must run on the UI thread.
        /// </summary>
        public static IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        /// <summary>
        /// The controls count as built as soon as any control implementing IDynamicControl exists.
        /// </summary>
        public void WaitForControls() => WaitFor(() => Window != null && Ui(() => Controls(Window).OfType<IDynamicControl>().Any()), "the controls");

        /// <summary>The input of the control whose label reads caption.</summary>
        public T Input<T>(string caption) where T : Control => Ui(() => Controls(Widget(caption)).OfType<T>().First());

        /// <summary>
        /// Widget picks, among the IDynamicControl controls holding a label with the caption, the
        /// one with the fewest descendants, so an enclosing frame that also holds the label is
        /// passed over; First throws when none match. The units label is the last Label inside that
        /// widget.
        /// </summary>
        public string Units(string caption) => Ui(() => Controls(Widget(caption)).OfType<Label>().Last().Text);

        /// <summary>The innermost built control that holds a label reading caption.</summary>
        private Control Widget(string caption) =>
            Controls(Window).OfType<IDynamicControl>().Cast<Control>()
                .Where(c => Controls(c).Any(l => l is Label && l.Text == caption)).OrderBy(c => Controls(c).Count()).First();

        /// <summary>Clicks the button with this text without waiting for what it opens.</summary>
        public void Click(string text)
        {
            Button button = Ui(() => Controls(Window).OfType<Button>().First(b => b.Text == text));
            // Invoking the protected OnClick raises Click as a user click would.
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            // BeginInvoke returns at once, so a modal dialog opened by the click does not block
            // the test, which then handles it with Answer.
            Window.BeginInvoke((Action)(() => onClick.Invoke(button, new object[] { EventArgs.Empty })));
        }

        /// <summary>Raises the control's Validating, as leaving it does, without waiting.</summary>
        public void Leave(Control control)
        {
            // Raising Validating directly runs the control's checks as leaving it would, without
            // moving focus.
            MethodInfo onValidating = typeof(Control).GetMethod("OnValidating", BindingFlags.NonPublic | BindingFlags.Instance);
            Window.BeginInvoke((Action)(() => onValidating.Invoke(control, new object[] { new System.ComponentModel.CancelEventArgs() })));
        }

        /// <summary>
        /// Returns null when no visible form of that type is open, which the tests poll on.
        /// </summary>
        public static T OpenForm<T>() where T : Form => (T)OpenForms().FirstOrDefault(f => f is T && f.Visible);

        /// <summary>
        /// 0x0D is the default sub-index of the value entries the tests read; the password-reset
        /// and store checks pass other sub-indexes.
        /// </summary>
        public static byte[] Value(SimulatedDevice device, ushort index, byte subIndex = 0x0D)
        {
            // Reads the device's dictionary directly, not over CAN, and ignores the status
            // Serialize returns.
            device.ObjectDictionary.RetrieveEntry(index, subIndex).Serialize(out byte[] data);
            return data;
        }

        /// <summary>
        /// Closes the window, cancelling the dialogs that closing raises (leaving the password box
        /// asks to confirm it), and waits for the program to end.
        /// </summary>
        public void Dispose()
        {
            Form window = Window;
            if (m_ui.IsAlive && window != null)
            {
                // Closing can race with the program's own shutdown, so an
                // InvalidOperationException from a window that can no longer take BeginInvoke is
                // ignored.
                try { window.BeginInvoke((Action)(() => window.Close())); } catch (InvalidOperationException) { }
            }
            var until = DateTime.Now.AddSeconds(10);
            DateTime? closed = null;
            // Joins in 50 ms steps for up to 10 s. On each pass it cancels any open modal dialog,
            // which would otherwise hold the close.
            while (!m_ui.Join(50) && DateTime.Now < until)
            {
                // Mono's message loop at times misses the quit that closing the main window posts
                // and waits on after the window is gone; left running, it takes X events meant for
                // the windows of later tests.
                if (window != null && window.IsDisposed && (closed = closed ?? DateTime.Now) < DateTime.Now.AddSeconds(-2))
                {
                    // Reached once the window has been seen disposed for over 2 s with the thread
                    // still running; closed keeps the first time it was seen. For example,
                    // disposed at t and still alive at t + 2.05 s means the thread is aborted on
                    // that pass.
                    m_ui.Abort();
                }
                foreach (Form dialog in OpenForms().Where(f => f.Modal))
                {
                    try { dialog.BeginInvoke((Action)(() => dialog.DialogResult = DialogResult.Cancel)); } catch (InvalidOperationException) { }
                }
            }
            // Cleared so the next display's Window cannot return this one's forms.
            GeneratedDisplayForm.TopForm.Clear();
        }
    }

    public class DisplayTests
    {
        [Fact]
        public void WrongArgumentsEndWithTheArgumentErrorAndExitCode1()
        {
            // The bitrate and remote node are left out, so argument parsing fails before any
            // connection is tried.
            using (var display = new Display("--name", "Pump", "--channel", "1"))
            {
                Assert.Contains("not valid", display.Answer("Invalid Command Line Arguments"));
                Assert.Equal(1, display.Exit());
            }
        }

        [Fact]
        public void AnAdapterThatCantBeOpenedEndsWithTheConnectionErrorAndExitCode2()
        {
            // Channel 4, which the connection layer refuses for PCAN in the connection tests,
            // makes connecting fail.
            using (var display = new Display("--name", "Pump", "--channel", "4", "--bitrate", "Rate_250KB", "--remoteNode", "5"))
            {
                Assert.Contains("Unable to connect", display.Answer("Connection Error"));
                Assert.Equal(2, display.Exit());
            }
        }

        [Fact]
        public void ALayout3DeviceShowsEveryControlWithItsValues()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var display = Display.For())
            {
                display.WaitForControls();
                Assert.Equal("Pump", display.Ui(() => display.Window.Text));
                Assert.True(display.Ui(() => display.Input<CheckBox>("Pump enabled").Checked));
                // 25.0 is the raw 250 that the submit test finds at 0x5003, shown in tenths.
                Assert.Equal(25.0m, display.Ui(() => display.Input<NumericUpDown>("Flow rate").Value));
                Assert.Equal("l/min", display.Units("Flow rate"));
                Assert.Equal("PU-1234", display.Ui(() => display.Input<MaskedTextBox>("Serial number").Text));
                Assert.Equal("1234", display.Ui(() => display.Input<TextBox>("PIN").Text));
                Assert.Equal("Auto", display.Ui(() => display.Input<ComboBox>("Mode").Text));
                var frame = display.Ui(() => Display.Controls(display.Window).OfType<GroupBox>().Single(g => g.Text == "Limits"));
                // Pre-order traversal yields the two labels inside Limits in the order they sit in
                // the frame's control tree.
                Assert.Equal(new[] { "High limit", "Pressure" }, display.Ui(() => Display.Controls(frame).OfType<Label>().Select(l => l.Text).Where(t => t == "High limit" || t == "Pressure").ToArray()));
                Assert.Equal(80m, display.Ui(() => display.Input<NumericUpDown>("High limit").Value));
                Assert.Equal("1.23", display.Ui(() => display.Input<TextBox>("Pressure").Text));
                Assert.Equal("bar", display.Units("Pressure"));
                Assert.All(new[] { "Start pump", "Submit", "Reset to default", "Reread Parameters" },
                    text => Assert.True(display.Ui(() => Display.Controls(display.Window).OfType<Button>().Any(b => b.Text == text))));
            }
        }

        [Fact]
        public void AFrameHiddenFromTheUserHidesItsChildren()
        {
            using (var device = Display.Device("Layout3.eds"))
            {
                // PassKey 0xFFFFFFFF hides the Limits frame, whose children are High limit and Pressure.
                device.ObjectDictionary.RetrieveEntry(0x5007, 0x11).Deserialize(BitConverter.GetBytes(uint.MaxValue));
                using (var display = Display.For())
                {
                    display.WaitForControls();
                    Assert.DoesNotContain(display.Ui(() => Display.Controls(display.Window).Select(c => c.Text).ToArray()), t => t == "Limits" || t == "High limit" || t == "Pressure");
                    Assert.True(display.Ui(() => Display.Controls(display.Window).OfType<Button>().Any(b => b.Text == "Start pump")));
                }
            }
        }

        [Fact]
        public void SubmitRefusesAnOutOfRangeValueAndWritesValidOnes()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var display = Display.For())
            {
                display.WaitForControls();
                // 200 is out of range for Flow rate. Submit then lists Flow rate in its error
                // dialog.
                display.Ui(() => display.Input<NumericUpDown>("Flow rate").Value = 200.0m);
                display.Click("Submit");
                display.Answer("Confirm", DialogResult.Yes);
                Assert.Contains("Flow rate", display.Answer("Errors in page found!"));
                // Nothing is written when the page has errors, so the device keeps 250.
                Assert.Equal(new byte[] { 250, 0 }, Display.Value(device, 0x5003));

                display.Ui(() =>
                {
                    // 30.5 is written in tenths as 305, which is 0x31 then 0x01 on the wire.
                    display.Input<NumericUpDown>("Flow rate").Value = 30.5m;
                    display.Input<CheckBox>("Pump enabled").Checked = false;
                    display.Input<ComboBox>("Mode").SelectedIndex = 2;
                    display.Input<MaskedTextBox>("Serial number").Text = "XY-9876";
                });
                display.Click("Submit");
                display.Answer("Confirm", DialogResult.Yes);
                display.Answer("Operation Status");
                Assert.Equal(new byte[] { 0x31, 0x01 }, Display.Value(device, 0x5003));
                Assert.Equal(new byte[] { 0 }, Display.Value(device, 0x5002));
                Assert.Equal(new byte[] { 2 }, Display.Value(device, 0x5006));
                Assert.Equal("XY-9876", System.Text.Encoding.ASCII.GetString(Display.Value(device, 0x5004)));
                // The usability flag is set, so the store command follows.
                Assert.Equal("save", System.Text.Encoding.ASCII.GetString(Display.Value(device, 0x1010, 1)));
            }
        }
        [Fact]
        public void ResetRereadAndDeviceButtons()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var display = Display.For())
            {
                display.WaitForControls();
                // Reset to default shows the defaults without writing them.
                display.Click("Reset to default");
                display.Answer("Confirm", DialogResult.Yes);
                // Polled, because the reset runs on the UI thread after the dialog has closed.
                Display.WaitFor(() => display.Ui(() => display.Input<NumericUpDown>("Flow rate").Value) == 20.0m, "the default flow rate");
                // The defaults are only shown, so the device still holds 250.
                Assert.Equal(new byte[] { 250, 0 }, Display.Value(device, 0x5003));

                // Reread rebuilds the controls from the device.
                display.Click("Reread Parameters");
                display.Answer("Confirm");
                Display.WaitFor(() => display.Ui(() => display.Input<NumericUpDown>("Flow rate").Value) == 25.0m, "the device's flow rate");

                // The device resets its passwords when 0x5001:03 is written; the display rereads them.
                display.Click("Reset Passwords to Factory Defaults");
                display.Answer("Confirm");
                Display.WaitFor(() => display.Ui(() => display.Input<TextBox>("PIN").Text) == "0000", "the default PIN");
                Assert.Equal(new byte[] { 1 }, Display.Value(device, 0x5001, 3));

                // A device button writes 1, waits until the device reports the action done with 3,
                // then rereads the parameters.
                display.Click("Start pump");
                Assert.Contains("unsubmitted", display.Answer("Confirm"));
                Assert.Equal(new byte[] { 3 }, Display.Value(device, 0x500A));
            }
        }

        [Fact]
        public void APasswordIsConfirmedAndAMaskedValueIsChecked()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var display = Display.For())
            {
                display.WaitForControls();
                TextBox pin = display.Input<TextBox>("PIN");
                display.Ui(() => pin.Text = "4321");
                // Validating the PIN box opens the confirmation dialog asynchronously, so the test
                // polls for it.
                display.Leave(pin);
                Display.WaitFor(() => Display.OpenForm<ConfirmPasswordDialog>() != null, "the confirmation dialog");
                var confirm = Display.OpenForm<ConfirmPasswordDialog>();
                TextBox entry = (TextBox)confirm.Invoke((Func<TextBox>)(() => Display.Controls(confirm).OfType<TextBox>().Single()));
                Button ok = (Button)confirm.Invoke((Func<Button>)(() => Display.Controls(confirm).OfType<Button>().Single(b => b.Text == "OK")));
                // A mismatched entry brings up a Confirm message saying the entries do not match.
                // The confirmation dialog stays open for the second try.
                confirm.BeginInvoke((Action)(() => { entry.Text = "9999"; ok.PerformClick(); }));
                Assert.Contains("do not match", display.Answer("Confirm"));
                confirm.BeginInvoke((Action)(() => { entry.Text = "4321"; ok.PerformClick(); }));
                Display.WaitFor(() => Display.OpenForm<ConfirmPasswordDialog>() == null, "the confirmation to close");

                // 1X-12AB does not fit the serial number mask, so Submit lists Serial number as an
                // error and writes nothing.
                display.Ui(() => display.Input<MaskedTextBox>("Serial number").Text = "1X-12AB");
                display.Click("Submit");
                display.Answer("Confirm", DialogResult.Yes);
                Assert.Contains("Serial number", display.Answer("Errors in page found!"));

                display.Ui(() => display.Input<MaskedTextBox>("Serial number").Text = "AB-0042");
                display.Click("Submit");
                display.Answer("Confirm", DialogResult.Yes);
                display.Answer("Operation Status");
                // The PIN confirmed earlier is written in the same submit as the valid serial
                // number.
                Assert.Equal("4321", System.Text.Encoding.ASCII.GetString(Display.Value(device, 0x5005)));
                Assert.Equal("AB-0042", System.Text.Encoding.ASCII.GetString(Display.Value(device, 0x5004)));
            }
        }

        [Fact]
        public void PollEditBoxesFollowTheDevice()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var display = Display.For())
            {
                display.WaitForControls();
                // 0x01C8 is 456, shown as 4.56, so Pressure is in hundredths. The display must
                // poll the new value within 3 s.
                device.ObjectDictionary.RetrieveEntry(0x5009, 0x0D).Deserialize(new byte[] { 0xC8, 0x01 });
                Display.WaitFor(() => display.Ui(() => display.Input<TextBox>("Pressure").Text) == "4.56", "the polled pressure", 3000);
            }
        }

        [Fact]
        public void HeartbeatLossRecoveryStateChangeAndReset()
        {
            using (var device = Display.Device("Layout3.eds"))
            using (var monitor = new CANOpenManager.Components.CANMonitor())
            {
                // The monitor joins the display's channel as node 1 so the test can send an NMT
                // frame as another node would.
                Assert.Equal(CANOpenStatus.CANOPEN_OK, monitor.CanHardwareConnect(new ConnectionOptions(Display.Channel, BitRate.Rate_250KB, 1, 1, CANAdapter.PCAN, new CANOpenManager.Components.ObjectDictionary())));
                using (var display = Display.For())
                {
                    display.WaitForControls();
                    // A silent device brings up the waiting dialog; its heartbeat rebuilds the controls.
                    device.Stop();
                    Display.WaitFor(() => Display.OpenForm<ActionCompletionProgressDialog>() != null, "the waiting dialog");
                    Assert.Equal(CANOpenStatus.CANOPEN_OK, device.Start());
                    Display.WaitFor(() => Display.OpenForm<ActionCompletionProgressDialog>() == null, "the waiting dialog to close");
                    display.WaitForControls();

                    // A node that leaves PreOperational brings up the question; Yes commands it back.
                    monitor.CanWrite(0, new byte[] { (byte)NMTCommandedState.Operational, Display.Node }, CANMessageType.Standard);
                    Assert.Contains("Operational", display.Answer("Communication Error", DialogResult.Yes));
                    Display.WaitFor(() => device.State == NMTNodeState.PreOperational, "the node back in PreOperational");
                }
                // Closing the window resets the node.
                Display.WaitFor(() => device.LastCommand == NMTCommandedState.Reset, "the node reset");
            }
        }

        [Theory]
        [InlineData("Layout1.eds", false)]
        [InlineData("Layout2.eds", true)]
        public void Layouts1And2BuildAndSubmit(string eds, bool storeCommand)
        {
            using (var device = Display.Device(eds))
            using (var display = Display.For())
            {
                display.WaitForControls();
                Assert.Equal("Auto", display.Ui(() => display.Input<ComboBox>("Mode").Text));
                display.Ui(() => display.Input<NumericUpDown>("Flow rate").Value = 12.3m);
                display.Click("Submit");
                display.Answer("Confirm", DialogResult.Yes);
                display.Answer("Operation Status");
                // 12.3 is written as 123 in the same tenths.
                Assert.Equal(new byte[] { 123, 0 }, Display.Value(device, 0x5003));
                // Only Layout2 is followed by the store command after a submit.
                Assert.Equal(storeCommand, System.Text.Encoding.ASCII.GetString(Display.Value(device, 0x1010, 1)) == "save");
            }
        }

        [Theory]
        [InlineData(@"(\[5001sub2\][^\[]*DefaultValue=)\d+", "${1}4", "Unrecognized specification version", 6)]
        [InlineData("VELTETRA", "VELOCITY", "SDO Read failure", 8)]
        public void AnUnsupportedVersionOrAWrongVerificationStringEndsTheProgram(string pattern, string replacement, string caption, int exitCode)
        {
            string eds = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eds");
            // Group 1 keeps the text from the [5001sub2] header up to DefaultValue= without
            // crossing into another section, and only the digits after it become 4. ${1} is braced
            // because $14 would name group 14.
            File.WriteAllText(eds, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Layout1.eds")), pattern, replacement));
            try
            {
                using (var device = Display.Device(eds))
                using (var display = Display.For())
                {
                    // Each case shows its own error dialog before the program exits with its own
                    // code.
                    display.Answer(caption);
                    Assert.Equal(exitCode, display.Exit());
                }
            }
            finally
            {
                // Runs after the device and display are disposed, because the using blocks end
                // inside the try.
                File.Delete(eds);
            }
        }
    }
}
