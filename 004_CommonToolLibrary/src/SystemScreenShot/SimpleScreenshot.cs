/*
 * Captures screen images as bitmaps in three ways: the whole virtual desktop sized from system
 * metrics, one monitor's work area chosen by index, or one process's window drawn through
 * PrintWindow. Monitor capture relies on GetDisplays, which builds a DisplayInfoCollection by
 * calling GetMonitorInfo for each monitor that EnumDisplayMonitors reports. Window capture uses
 * FindMainWindow when the process gives no main window handle. The index and process-name
 * overloads return null, not an exception, for a bad index, no matching process or a window with
 * no area.
 */
using CommonToolLibrary.NativeMethodsInterface;

using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Drawing;

namespace CommonToolLibrary.SystemScreenShot
{
    #region Private Classes
    /// <summary>
    /// Holds one monitor's full bounds and work area as Rectangles built from edge coordinates,
    /// plus the monitor info flags in Availability.
    /// </summary>
    internal class DisplayInfo
    {
        public UInt32 Availability { get; set; }
        public Rectangle MonitorArea { get; set; }
        public Rectangle WorkArea { get; set; }
    }

    internal class DisplayInfoCollection : List<DisplayInfo>
    {
        #region Constructor
        public DisplayInfoCollection()
        { }
        #endregion
    }
    #endregion

    public static class SimpleScreenshot
    {
        /// <summary>
        /// Takes the screenshot of all displays
        /// </summary>
        public static Bitmap TakeScreenshot()
        {
            // The virtual screen origin can be negative, for example -1920,0 when a monitor sits
            // left of the primary, so it is used as the copy source while drawing starts at 0,0 of
            // the bitmap.
            int xCoord = NativeMethods.GetSystemMetrics(SystemMetric.SM_XVIRTUALSCREEN);
            int yCoord = NativeMethods.GetSystemMetrics(SystemMetric.SM_YVIRTUALSCREEN);
            int xSize = NativeMethods.GetSystemMetrics(SystemMetric.SM_CXVIRTUALSCREEN);
            int ySize = NativeMethods.GetSystemMetrics(SystemMetric.SM_CYVIRTUALSCREEN);
            
            Bitmap img = new Bitmap(xSize, ySize, PixelFormat.Format24bppRgb);
            using (Graphics gfx = Graphics.FromImage(img))
                gfx.CopyFromScreen(xCoord, yCoord, 0, 0, img.Size, CopyPixelOperation.SourceCopy);

            return img;
        }

        /// <summary>
        /// Takes the screenshot of the monitor selected.
        /// </summary>
        /// <param name="monitorIndex">Zero based index of the monitor.</param>
        public static Bitmap TakeScreenshot(int monitorIndex)
        {
            Bitmap img = null;

            //Let us try to access the monitor. 
            DisplayInfoCollection displays = GetDisplays();
            // A negative or too large index leaves img null; indexes follow the order in which
            // monitors were enumerated.
            if(monitorIndex >= 0 && monitorIndex < displays.Count)
            {
                DisplayInfo info = displays[monitorIndex];
                // The work area leaves out the taskbar and docked bars, so this image can be
                // smaller than MonitorArea.
                img = new Bitmap(info.WorkArea.Width, info.WorkArea.Height, PixelFormat.Format24bppRgb);

                using(Graphics gfx = Graphics.FromImage(img))
                    gfx.CopyFromScreen(info.WorkArea.Left, info.WorkArea.Top, 0, 0, img.Size, CopyPixelOperation.SourceCopy);
            }
            return img;
        }

        public static Bitmap TakeScreenshot(string procName)
        {
            Bitmap img = null;
            // Only the first process found with this name is captured; an empty array skips the
            // block and yields null.
            Process[] procs = Process.GetProcessesByName(procName);

            if(procs.Length > 0)
            {
                IntPtr window = procs[0].MainWindowHandle;
                // Mono reports no main window for any process, so it is looked up as .NET
                // Framework does: the first visible top-level window of the process without owner.
                if (window == IntPtr.Zero)
                    window = FindMainWindow(procs[0].Id);

                RECT rect = new RECT();
                NativeMethods.GetWindowRect(window, ref rect);

                // A failed lookup leaves a zero or inverted size, which returns null here before
                // the Bitmap constructor would throw on a zero dimension.
                if (rect.Right - rect.Left <= 0 || rect.Bottom - rect.Top <= 0)
                    return null;
                img = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top, PixelFormat.Format32bppArgb);
                using (Graphics gfx = Graphics.FromImage(img))
                {
                    IntPtr hdcBitmap = gfx.GetHdc();
                    NativeMethods.PrintWindow(window, hdcBitmap, 0);
                    // GetHdc and ReleaseHdc go in pairs; Mono's Graphics refuses to be disposed
                    // while its HDC is still held.
                    gfx.ReleaseHdc(hdcBitmap);
                }
            }
            return img;
        }
        #region Private Methods
        /// <summary>
        /// Returning false from the callback stops EnumWindows at the first match; IntPtr.Zero
        /// comes back when no window qualifies.
        /// </summary>
        private static IntPtr FindMainWindow(int processId)
        {
            IntPtr found = IntPtr.Zero;
            NativeMethods.EnumWindows(delegate (IntPtr hWnd, IntPtr data)
            {
                NativeMethods.GetWindowThreadProcessId(hWnd, out uint windowProcessId);
                if (windowProcessId == processId && NativeMethods.IsWindowVisible(hWnd)
                    && NativeMethods.GetWindow(hWnd, NativeMethods.GW_OWNER) == IntPtr.Zero)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private static DisplayInfoCollection GetDisplays()
        {
            DisplayInfoCollection col = new DisplayInfoCollection();

            NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
            {
                MonitorInfo mi = new MonitorInfo();
                // GetMonitorInfo reads Size to know how much of the structure to fill, so it must
                // be set first.
                mi.Size = Marshal.SizeOf(mi);
                bool success = NativeMethods.GetMonitorInfo(hMonitor, ref mi);
                if (success)
                {
                    DisplayInfo di = new DisplayInfo();
                    di.MonitorArea = new Rectangle(mi.Monitor.Left, mi.Monitor.Top, mi.Monitor.Right - mi.Monitor.Left, mi.Monitor.Bottom - mi.Monitor.Top);
                    di.WorkArea = new Rectangle(mi.WorkArea.Left, mi.WorkArea.Top, mi.WorkArea.Right - mi.WorkArea.Left, mi.WorkArea.Bottom - mi.WorkArea.Top);
                    di.Availability = mi.Flags;
                    col.Add(di);
                }
                // Returning true continues enumeration even after a failed lookup, so such a
                // monitor is skipped and later indexes shift down by one.
                return true;
            }, IntPtr.Zero);

            return col;
        }
        #endregion
    }
}
