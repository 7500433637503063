/*
 * Tests a set of utility types. Deck is a bounded queue that drops its oldest item.
 * ObservableConcurrentDictionary raises its change events through the synchronization context that
 * was current when it was created. Range compares values under four boundary modes, HSVColor
 * converts to and from RGB, and HResult splits an HRESULT into its fields. AppSettings is checked
 * by compiling a small probe program and running it in its own application domain. CheckedGroupBox
 * is checked for enabling its children, toggling from its caption check box and releasing its old
 * background when resized.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CommonToolLibrary;
using CommonToolLibrary.CustomCollections;
using CommonToolLibrary.CustomGroupBoxes;
using CommonToolLibrary.WinSystem;
using Microsoft.CSharp;
using Xunit;

namespace Tests
{
    public class DeckTests
    {
        [Fact]
        public void Enqueue_WhenFull_DropsOldest()
        {
            // Four items with capacity 3: the result shows the constructor keeps a, b, c and
            // ignores x, and enqueueing d then pushes out a.
            var deck = new Deck<string>(new[] { "a", "b", "c", "x" }, 3);
            deck.Enqueue("d");
            Assert.Equal(new[] { "b", "c", "d" }, deck.ToArray());
            Assert.Equal("b", deck.Dequeue());
            // A capacity of zero is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Deck<int>(0));
        }

        [Fact]
        public void ToString_ListsContents()
        {
            var deck = new Deck<string>(new[] { "alpha", "beta" }, 2);
            Assert.Contains("alpha", deck.ToString());
            Assert.Contains("beta", deck.ToString());
        }
    }

    public class ObservableConcurrentDictionaryTests
    {
        /// <summary>
        /// Counts calls to Send; the base implementation runs the callback at once on the calling
        /// thread.
        /// </summary>
        sealed class CountingContext : SynchronizationContext
        {
            public int Sends;
            public override void Send(SendOrPostCallback d, object state) { Sends++; base.Send(d, state); }
        }

        /// <summary>
        /// Installs the context only while the object is built, and the finally block restores the
        /// previous one even if construction throws.
        /// </summary>
        static T WithContext<T>(SynchronizationContext ctx, Func<T> make)
        {
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ctx);
            try { return make(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }

        [Fact]
        public void AddRemoveClear_NotifyThroughCapturedContext()
        {
            var ctx = new CountingContext();
            // The dictionary captures ctx here; later operations run with the previous context
            // current, so any Send on ctx shows that the captured one was used.
            var dict = WithContext(ctx, () => new ObservableConcurrentDictionary<string, int>());
            var changes = new List<NotifyCollectionChangedEventArgs>();
            var props = new List<string>();
            dict.CollectionChanged += (s, e) => changes.Add(e);
            dict.PropertyChanged += (s, e) => props.Add(e.PropertyName);

            dict.Add("a", 1);
            dict.Add("a", 2);
            Assert.True(dict.Remove("a"));
            Assert.False(dict.Remove("a"));
            dict.Add("b", 3);
            dict.Clear();

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove,
                                 NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Reset },
                         changes.ConvertAll(e => e.Action).ToArray());
            // The Remove event carries the removed value, 1.
            Assert.Equal(1, changes[1].OldItems[0]);
            // One Send for each of the four collection notifications.
            Assert.Equal(4, ctx.Sends);
            Assert.Empty(dict.Keys);
            // bindings resolve the announced names as public properties
            foreach (var name in props)
                Assert.NotNull(dict.GetType().GetProperty(name));
        }

        [Fact]
        public void IndexerOverwrite_RaisesReplace()
        {
            var dict = new ObservableConcurrentDictionary<string, int>();
            // Set before subscribing, so only the overwrite is observed.
            dict["a"] = 1;
            NotifyCollectionChangedEventArgs seen = null;
            dict.CollectionChanged += (s, e) => seen = e;

            // Overwriting an existing key is reported as Replace, with 2 as the new item and 1 as
            // the old.
            dict["a"] = 2;

            Assert.Equal(2, dict["a"]);
            Assert.Equal(NotifyCollectionChangedAction.Replace, seen.Action);
            Assert.Equal(2, seen.NewItems[0]);
            Assert.Equal(1, seen.OldItems[0]);
        }
    }

    public class RangeTests
    {
        [Theory]
        [InlineData(Range<int>.Boundary.INCLUSION, true, true)]
        [InlineData(Range<int>.Boundary.EXCLUSION, false, false)]
        [InlineData(Range<int>.Boundary.UPPER, false, true)]
        [InlineData(Range<int>.Boundary.LOWER, true, false)]
        public void Contains_HonoursBoundaryMode(Range<int>.Boundary mode, bool atMin, bool atMax)
        {
            // Per the data rows, INCLUSION includes both ends, EXCLUSION neither, UPPER only 5 and
            // LOWER only 1.
            var range = new Range<int>(1, 5, mode);
            Assert.Equal(atMin, range.Contains(1));
            Assert.Equal(atMax, range.Contains(5));
            Assert.True(range.Contains(3));
            Assert.False(range.Contains(6));
            // A range from 2 to 2 is valid only when both ends are included; any excluded end
            // leaves it empty.
            Assert.Equal(mode == Range<int>.Boundary.INCLUSION, new Range<int>(2, 2, mode).IsValid());
        }

        [Fact]
        public void RangeOperations_RequireValidRanges()
        {
            var range = new Range<int>(0, 10);
            Assert.True(range.Contains(new Range<int>(2, 8)));
            // A reversed range is not contained even though its ends lie inside.
            Assert.False(range.Contains(new Range<int>(8, 2)));
            Assert.True(range.Intersects(new Range<int>(8, 20)));
            Assert.False(range.Intersects(new Range<int>(11, 20)));
            Assert.True(new Range<int>(2, 8).IsInside(range));

            var open = new Range<int>(1, 5, Range<int>.Boundary.EXCLUSION);
            // An open range contains an equal open range but not the closed one with the same
            // ends, whose endpoints it excludes.
            Assert.True(open.Contains(new Range<int>(1, 5, Range<int>.Boundary.EXCLUSION)));
            Assert.False(open.Contains(new Range<int>(1, 5)));
            Assert.True(open.Intersects(new Range<int>(1, 7, Range<int>.Boundary.EXCLUSION)));
        }
    }

    public class HSVColorTests
    {
        [Theory]
        [InlineData(255, 0, 0, 0.0)]      // red max
        [InlineData(0, 255, 0, 120.0)]    // green max
        [InlineData(0, 0, 255, 240.0)]    // blue max
        [InlineData(255, 0, 128, 329.9)]  // negative hue wraps
        [InlineData(128, 128, 128, 0.0)]  // grey has no hue
        public void RgbRoundTrip(byte r, byte g, byte b, double hue)
        {
            var hsv = new HSVColor(r, g, b);
            // The last argument compares to one decimal place. For 255, 0, 128 the hue comes out
            // as 60 × (0 − 128) / 255 ≈ −30.1, and adding 360 gives 329.9.
            Assert.Equal(hue, hsv.Hue, 1);
            var rgb = hsv.ToColor();
            // A tolerance of ±1 allows for rounding in the round trip.
            Assert.InRange(rgb[0], r - 1, r + 1);
            Assert.InRange(rgb[1], g - 1, g + 1);
            Assert.InRange(rgb[2], b - 1, b + 1);
        }

        [Fact]
        public void NegativeHue_RotatesAroundCircle()
        {
            // -90 degrees is 270 degrees: violet, not chartreuse
            Assert.Equal(new byte[] { 127, 0, 255 }, new HSVColor(-90.0, 1.0, 1.0).ToColor());
            // Hue 720 is two full turns, so it gives the same red as 0.
            Assert.Equal(new byte[] { 255, 0, 0 }, new HSVColor(720.0, 1.0, 1.0).ToColor());
        }
    }

    public class HResultTests
    {
        [Fact]
        public void DecodesFields()
        {
            // 0x80070005 sets only the severity bit, with facility 7 (WIN32) and code 5 (access
            // denied).
            var accessDenied = new HResult(unchecked((int)0x80070005));
            Assert.Equal(new[] { 1, 0, 0, 0, 0 }, new[] { accessDenied.S, accessDenied.R, accessDenied.C, accessDenied.N, accessDenied.X });
            Assert.Equal(MicrosoftFacilityCode.FACILITY_WIN32, accessDenied.FacilityCode);
            Assert.Equal(SystemErrorCodes.ERROR_ACCESS_DENIED, accessDenied.ErrorCode);

            // 0xF8 sets all five top flag bits; the facility is still 7, and the code 0x57 is 87
            // (invalid parameter).
            var allBits = new HResult(unchecked((int)0xF8070057));
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { allBits.S, allBits.R, allBits.C, allBits.N, allBits.X });
            Assert.Equal(MicrosoftFacilityCode.FACILITY_WIN32, allBits.FacilityCode);
            Assert.Equal(SystemErrorCodes.ERROR_INVALID_PARAMETER, allBits.ErrorCode);
        }
    }

    public class AppSettingsTests
    {
        // AppSettings describes the entry program, so a small program is built and run
        const string Probe = @"using System; using System.Reflection; using CommonToolLibrary;
[assembly: AssemblyProduct(""Probe Product"")] [assembly: AssemblyVersion(""1.2.3.4"")]
static class P { static void Main() { var d = AppDomain.CurrentDomain;
d.SetData(""Product"", AppSettings.AppProduct); d.SetData(""Company"", AppSettings.AppCompany);
d.SetData(""Version"", AppSettings.AppVersion); d.SetData(""Base"", AppSettings.AppBase);
d.SetData(""User"", AppSettings.UserName); d.SetData(""Machine"", AppSettings.MachineName); } }";

        [Fact]
        public void DescribesEntryProgramAndUser()
        {
            // A unique temporary directory keeps repeated runs apart.
            var dir = Path.Combine(Path.GetTempPath(), "appsettings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var library = typeof(AppSettings).Assembly.Location;
            // The library is copied beside the probe so the new domain, whose base is this
            // directory, can load it.
            File.Copy(library, Path.Combine(dir, Path.GetFileName(library)));
            var options = new CompilerParameters(new[] { "System.dll", library }, Path.Combine(dir, "probe.exe")) { GenerateExecutable = true };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, Probe);
            // The compiler output becomes the failure message.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Output.Cast<string>()));

            // In a separate domain the probe is the entry program, which is what AppSettings
            // describes.
            var domain = AppDomain.CreateDomain("probe", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // The probe stores each value with SetData on its own domain, and the test reads
                // them back here.
                domain.ExecuteAssembly(options.OutputAssembly);
                Assert.Equal("Probe Product", domain.GetData("Product"));
                // The probe declares no company attribute, so the expected fallback is
                // "unspecified".
                Assert.Equal("unspecified", domain.GetData("Company"));
                Assert.Equal("1.2.3.4", domain.GetData("Version"));
                Assert.Equal(Environment.UserName, domain.GetData("User"));
                Assert.Equal(Environment.MachineName, domain.GetData("Machine"));
                Assert.Equal(Path.GetFullPath(dir), domain.GetData("Base"));
            }
            finally { AppDomain.Unload(domain); Directory.Delete(dir, true); }
        }
    }

    public class CheckedGroupBoxTests
    {
        /// <summary>
        /// Exposes the protected paint and click handlers so a test can drive them without a
        /// window.
        /// </summary>
        sealed class ClickableBox : CheckedGroupBox
        {
            public void PaintAndClick(Point p)
            {
                // Each click is preceded by painting into an off-screen bitmap of the box's size,
                // the order both clicks in ClickOnCaptionCheckBox_Toggles use.
                using (var bmp = new Bitmap(Width, Height))
                using (var g = Graphics.FromImage(bmp))
                    OnPaint(new PaintEventArgs(g, ClientRectangle));
                OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            }
        }

        [Fact]
        public void Checked_EnablesChildren()
        {
            using (var box = new CheckedGroupBox())
            {
                var child = new TextBox();
                box.Controls.Add(child);
                int changed = 0;
                box.CheckedChanged += (s, e) => changed++;

                box.Checked = false;
                Assert.False(child.Enabled);
                var late = new TextBox();
                box.Controls.Add(late);
                // A child added while unchecked is disabled too.
                Assert.False(late.Enabled);
                box.Checked = true;
                Assert.True(child.Enabled);
                // Each of the two changes raised the event once.
                Assert.Equal(2, changed);
            }
        }

        [Fact]
        public void ClickOnCaptionCheckBox_Toggles()
        {
            using (var box = new ClickableBox { Size = new Size(200, 100), Text = "Caption" })
            {
                var child = new Button();
                box.Controls.Add(child);
                // A click in the body, well below the caption, leaves the box checked.
                box.PaintAndClick(new Point(100, 60));
                Assert.True(box.Checked);
                // A click near the caption's left end unchecks the box and disables its child.
                box.PaintAndClick(new Point(12, 4));
                Assert.False(box.Checked);
                Assert.False(child.Enabled);
            }
        }

        [Fact]
        public void Resizing_ReleasesTheOldBackground()
        {
            // The background image lives in a private field, so it is read by reflection.
            FieldInfo background = typeof(CheckedGroupBox).GetField("m_backgroundImage", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var box = new CheckedGroupBox { Size = new Size(200, 100) })
            {
                var old = (Image)background.GetValue(box);
                box.Size = new Size(300, 150);
                Assert.NotSame(old, background.GetValue(box));
                // A disposed Image throws ArgumentException on access, which shows the old
                // background was released.
                Assert.Throws<ArgumentException>(() => old.Width);
            }
        }
    }
}
