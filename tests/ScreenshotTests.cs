/*
 * Runs screen-capture and window-helper tests against a real borderless window that ColouredWindow
 * owns on its own STA thread, which runs the window's message loop. xUnit builds one
 * ColouredWindow for the whole ScreenshotTests class and disposes it after the last test, so every
 * test shares the window and calls Front first when it needs the window on top. Work that touches
 * the form or its controls goes through Ui, which marshals onto the window's thread and blocks
 * until done. Native calls such as GetWindowRect and SendMessage then use the handles fetched that
 * way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CommonToolLibrary;
using CommonToolLibrary.NativeMethodsInterface;
using CommonToolLibrary.SystemScreenShot;
using Xunit;

namespace Tests
{
    /// <summary>A borderless window of one colour, with a text box, on a UI thread of its own.</summary>
    public sealed class ColouredWindow : IDisposable
    {
        public static readonly Color Colour = Color.FromArgb(0x12, 0x9A, 0xE4);
        /// <summary>
        /// Screen coordinates of the window. With no border and a manual start position, the form's
        /// outer rectangle is exactly this, which the capture and GetWindowRect tests rely on.
        /// </summary>
        public static readonly Rectangle Bounds = new Rectangle(40, 50, 160, 120);

        private readonly Thread m_ui;
        /// <summary>
        /// Set on the UI thread before Application.Run. The constructor only returns after Shown
        /// fires, so the property is assigned by then.
        /// </summary>
        public Form Form { get; private set; }
        public TextBox TextBox { get; private set; }

        public ColouredWindow()
        {
            // Signalled from the Shown event, so the constructor waits until the window is
            // actually on screen and not only created.
            var shown = new ManualResetEventSlim();
            // The background flag set on this thread keeps a message loop that never ends from
            // holding the test process open.
            m_ui = new Thread(() =>
            {
                Form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = Bounds,
                    BackColor = Colour,
                    ShowInTaskbar = false,
                };
                TextBox = new TextBox { Location = new Point(10, 90), Width = 100 };
                Form.Controls.Add(TextBox);
                Form.Shown += (s, e) => shown.Set();
                // Runs the message loop on this thread until the form closes; every later access
                // to Form or TextBox must come back here through Ui.
                Application.Run(Form);
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment, and the apartment must be set before
            // Start.
            m_ui.SetApartmentState(ApartmentState.STA);
            m_ui.Start();
            // If Shown does not fire within ten seconds, the fixture fails, and with it every test
            // in the class.
            Assert.True(shown.Wait(10000), "the window did not show");
            Thread.Sleep(300);    // let it paint
        }

        /// <summary>
        /// Form.Invoke runs f on the UI thread and blocks until it returns; its object result is
        /// cast back to T.
        /// </summary>
        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);

        public void Ui(Action a) => Form.Invoke(a);

        /// <summary>Raises the window above any other and waits for it to paint.</summary>
        public void Front()
        {
            Ui(() => { Form.BringToFront(); Form.Refresh(); });
            // The pause gives the screen time to show the raised, repainted window before a
            // capture reads its pixels.
            Thread.Sleep(200);
        }

        public void Dispose()
        {
            // Closing the form ends Application.Run on the UI thread, which lets that thread
            // finish.
            Ui(() => Form.Close());
            // As in Display.Dispose: a message loop that misses its quit is ended.
            if (!m_ui.Join(2000))
                m_ui.Abort();
            m_ui.Join(10000);
        }
    }

    public class ScreenshotTests : IClassFixture<ColouredWindow>
    {
        private readonly ColouredWindow m_window;

        public ScreenshotTests(ColouredWindow window) { m_window = window; }

        /// <summary>
        /// Passes when each of R, G and B is within 2 of the expected value. For an expected red of
        /// 0x12 (18), any red from 16 to 20 is accepted. Alpha is not compared.
        /// </summary>
        private static void AssertColour(Color expected, Color actual)
        {
            Assert.True(Math.Abs(expected.R - actual.R) <= 2 && Math.Abs(expected.G - actual.G) <= 2 && Math.Abs(expected.B - actual.B) <= 2,
                "expected " + expected + ", found " + actual);
        }

        [Fact]
        public void TheVirtualScreenIsCaptured()
        {
            m_window.Front();
            // The overload without arguments is expected to return the whole virtual screen,
            // spanning all monitors.
            using (Bitmap shot = SimpleScreenshot.TakeScreenshot())
            {
                // Mono's WinForms reads the screen from the X root window itself.
                Assert.Equal(SystemInformation.VirtualScreen.Size, shot.Size);
                Rectangle b = ColouredWindow.Bounds;
                // The window's screen coordinates are used directly as bitmap coordinates, so
                // these checks take the virtual screen's origin to be (0,0). The points lie 5
                // pixels in from the top-left corner and 5 pixels in from the right edge.
                AssertColour(ColouredWindow.Colour, shot.GetPixel(b.Left + 5, b.Top + 5));
                AssertColour(ColouredWindow.Colour, shot.GetPixel(b.Right - 5, b.Top + 40));
            }
        }

        [Fact]
        public void EachMonitorIsCapturedAndNoMore()
        {
            m_window.Front();
            // Checks that WinForms and the native monitor count agree before monitors are indexed
            // by number.
            Assert.Equal(Screen.AllScreens.Length, NativeMethods.GetSystemMetrics((SystemMetric)80));   // SM_CMONITORS
            using (Bitmap shot = SimpleScreenshot.TakeScreenshot(0))
            {
                // Monitor 0 is expected to be captured at the size of the primary screen's working
                // area.
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Size, shot.Size);
                AssertColour(ColouredWindow.Colour, shot.GetPixel(ColouredWindow.Bounds.Left + 5, ColouredWindow.Bounds.Top + 5));
            }
            // Indexes run from 0 to AllScreens.Length - 1. One past the end and -1 both give null
            // instead of a bitmap.
            Assert.Null(SimpleScreenshot.TakeScreenshot(Screen.AllScreens.Length));
            Assert.Null(SimpleScreenshot.TakeScreenshot(-1));
        }

        [Fact]
        public void AProcessWindowIsCapturedOnItsOwn()
        {
            m_window.Front();
            // Mono reports no MainWindowHandle; the window is found among the top-level windows.
            using (Bitmap shot = SimpleScreenshot.TakeScreenshot(Process.GetCurrentProcess().ProcessName))
            {
                Assert.Equal(ColouredWindow.Bounds.Size, shot.Size);
                AssertColour(ColouredWindow.Colour, shot.GetPixel(5, 5));
                // (150,60) lies inside the 160 by 120 window, to the right of and above the text
                // box at (10,90), which is 100 wide.
                AssertColour(ColouredWindow.Colour, shot.GetPixel(150, 60));
                // The text box inside the window is in the picture too.
                Point box = m_window.Ui(() => m_window.TextBox.Location);
                // Masking with 0xFFFFFF drops alpha and compares RGB only. The fill colour gives
                // 0x129AE4, and the pixel 20 right and 5 down inside the text box must differ from
                // it.
                Assert.NotEqual(ColouredWindow.Colour.ToArgb() & 0xFFFFFF, shot.GetPixel(box.X + 20, box.Y + 5).ToArgb() & 0xFFFFFF);
            }
        }

        [Fact]
        public void TheWindowRectangleIsOnTheScreen()
        {
            // Handle is read on the UI thread, where the control lives; the value can then be
            // passed to native calls from the test thread.
            IntPtr handle = m_window.Ui(() => m_window.Form.Handle);
            var rect = new RECT();
            Assert.True(NativeMethods.GetWindowRect(handle, ref rect));
            // GetWindowRect gives right and bottom as the far edges, so FromLTRB turns them back
            // into the same position and size as Bounds.
            Assert.Equal(ColouredWindow.Bounds, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom));
            // A handle value that names no window makes GetWindowRect return false.
            Assert.False(NativeMethods.GetWindowRect(new IntPtr(0x7FFFFFF), ref rect));
        }

        private const int EM_GETCUEBANNER = 0x1502;

        private static string CueBanner(IntPtr handle)
        {
            // Room for 64 UTF-16 characters at two bytes each, terminating NUL included.
            IntPtr buffer = Marshal.AllocHGlobal(2 * 64);
            try
            {
                // EM_GETCUEBANNER takes the buffer as wParam and its size in characters as lParam.
                // A zero result means no cue banner and is reported as null.
                if (NativeMethods.SendMessage(handle, EM_GETCUEBANNER, buffer, new IntPtr(64)) == IntPtr.Zero) return null;
                // Reads UTF-16 characters up to the first NUL in the buffer.
                return Marshal.PtrToStringUni(buffer);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void TheWatermarkIsKeptForTheTextBox()
        {
            IntPtr handle = m_window.Ui(() => m_window.TextBox.Handle);
            // A fresh text box has no cue banner, so the helper's null path is checked first.
            Assert.Null(CueBanner(handle));
            m_window.Ui(() => m_window.TextBox.SetWatermark("Serial number"));
            Assert.Equal("Serial number", CueBanner(handle));
            // A second call replaces the first text, and the non-ASCII characters check that the
            // banner is kept as UTF-16.
            m_window.Ui(() => m_window.TextBox.SetWatermark("Seriennummer – ä"));
            Assert.Equal("Seriennummer – ä", CueBanner(handle));
        }

        [Fact]
        public void TheDrawLockHidesTheControlFromUser32UntilItEnds()
        {
            IntPtr handle = m_window.Ui(() => m_window.TextBox.Handle);
            Assert.True(NativeMethods.IsWindowVisible(handle));
            m_window.Ui(() => m_window.TextBox.BeginDrawLock());
            // While the lock is held, user32 reports the text box as not visible; ending the lock
            // makes it visible again.
            Assert.False(NativeMethods.IsWindowVisible(handle));
            m_window.Ui(() => m_window.TextBox.EndDrawLock());
            Assert.True(NativeMethods.IsWindowVisible(handle));
        }
    }
}
