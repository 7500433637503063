/*
 * Declares P/Invoke entry points and the structs, enums and delegates they marshal, grouped by the
 * system DLL that exports them: library loading, file and serial port I/O, event log reporting,
 * multimedia timer resolution, and monitor and window queries. Structs use sequential layout so
 * their fields line up with the native ones, and the length fields of DCB and MonitorInfo must be
 * set to the marshalled size before the call. Functions marked SetLastError let
 * Marshal.GetLastWin32Error read the failure code right after the call; for the others it is not
 * reliable.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CommonToolLibrary.NativeMethodsInterface
{
    /// <summary>
    /// Declarations of the kernel32, advapi32, winmm and user32 functions the library calls.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Filled by timeGetDevCaps with the smallest and largest timer periods, in milliseconds,
        /// that the system supports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TIMECAPS
        {
            public uint PeriodMin;
            public uint PeriodMax;
        }

        #region kernel32

        /// <summary>
        /// With CharSet.Ansi the runtime binds to LoadLibraryA and passes the path as ANSI text; a
        /// zero return means failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// The returned pointer must be turned into a delegate with
        /// Marshal.GetDelegateForFunctionPointer and is only valid while the module stays loaded.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// Each successful LoadLibrary needs one matching FreeLibrary; the module unloads when its
        /// count reaches zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Changes the DLL search path for the whole process; passing null restores the default
        /// search order.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetDllDirectory(string pathName);

        /// <summary>
        /// FileShare and FileMode pass straight through because their values equal the Win32 share
        /// flags and creation dispositions, for example FileMode.Open is 3, OPEN_EXISTING. Failure
        /// returns INVALID_HANDLE_VALUE, which is -1 and not zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Cancels only the I/O on this handle that was started by the calling thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CancelIo(IntPtr handle);

        /// <summary>
        /// With a zero overlapped pointer the call blocks; the written count may be less than
        /// requested when a serial write timeout expires.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WriteFile(IntPtr handle, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped);

        /// <summary>
        /// [Out] copies the filled array back; the buffer must hold at least numberOfBytesToRead
        /// bytes, and a read count of zero can mean a timeout rather than an error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadFile(IntPtr handle, [Out] byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped);

        /// <summary>
        /// The ABORT flags end pending reads or writes; the CLEAR flags empty the driver's buffers.
        /// They can be combined.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PurgeComm(IntPtr handle, PurgeAction flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCommModemStatus(IntPtr handle, out ModemStatus modemStat);

        /// <summary>
        /// Besides reporting them, the call clears the port's error state, which is needed before
        /// further I/O works after an error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClearCommError(IntPtr handle, out CommError errors, out COMSTAT stat);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCommProperties(IntPtr handle, out COMMPROP commProp);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EscapeCommFunction(IntPtr handle, CommFunctionCode function);

        /// <summary>
        /// DCBlength must be the marshalled size of DCB, 28 bytes, or the call fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCommState(IntPtr handle, ref DCB dcb);

        /// <summary>
        /// Applies to later ReadFile and WriteFile calls on the handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCommTimeouts(IntPtr handle, ref COMMTIMEOUTS timeouts);

        /// <summary>
        /// Selects which CommEventMask events WaitCommEvent reports.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCommMask(IntPtr handle, CommEventMask eventMask);

        /// <summary>
        /// The mask is a pointer because with overlapped I/O the system writes it after the call
        /// returns, so that memory must stay valid until the operation completes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WaitCommEvent(IntPtr handle, IntPtr eventMask, IntPtr overlapped);

        #endregion kernel32

        #region advapi32

        /// <summary>
        /// A null server name means the local computer; the returned handle is released with
        /// DeregisterEventSource.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr RegisterEventSource(string uncServerName, string sourceName);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeregisterEventSource(IntPtr eventLog);

        /// <summary>
        /// numStrings must equal strings.Length and dataSize must equal rawData.Length;
        /// CharSet.Ansi binds to ReportEventA.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReportEvent(IntPtr eventLog, ushort type, ushort category, int eventID, IntPtr userSid, ushort numStrings, uint dataSize, string[] strings, byte[] rawData);

        #endregion advapi32

        #region winmm

        /// <summary>
        /// Returns 0 on success; sizeTimeCaps is the marshalled TIMECAPS size, 8 bytes.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeGetDevCaps")]
        public static extern uint TimeGetDevCaps(ref TIMECAPS timeCaps, int sizeTimeCaps);

        /// <summary>
        /// Raises the system timer resolution for the whole machine; each call must be matched by
        /// TimeEndPeriod with the same period.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint TimeBeginPeriod(uint period);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint TimeEndPeriod(uint period);

        #endregion winmm

        #region user32

        /// <summary>
        /// The virtual screen origin can be negative when a monitor lies left of or above the
        /// primary one.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(SystemMetric metric);

        /// <summary>
        /// The rectangle is in screen coordinates.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int flags);

        /// <summary>
        /// Zero hdc and clip enumerate every monitor on the desktop; the callback runs
        /// synchronously during this call.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumDelegate callback, IntPtr data);

        /// <summary>
        /// info.Size must be set to the marshalled MonitorInfo size, 40 bytes, before the call.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo info);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsDelegate callback, IntPtr data);

        /// <summary>
        /// Returns the thread ID and writes the owning process ID to processId.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>GW_OWNER: the window's owner.</summary>
        public const uint GW_OWNER = 4;

        /// <summary>
        /// With GW_OWNER a zero result means the window has no owner.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The string is passed as a UTF-16 pointer valid only for the duration of the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);

        #endregion user32
    }

    /// <summary>
    /// Called by EnumDisplayMonitors once per monitor; returning false stops the enumeration.
    /// </summary>
    public delegate bool MonitorEnumDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT monitorRect, IntPtr data);

    /// <summary>
    /// Called by EnumWindows once per top-level window; returning false stops the enumeration.
    /// </summary>
    public delegate bool EnumWindowsDelegate(IntPtr hWnd, IntPtr data);

    /// <summary>
    /// Indices for GetSystemMetrics that give the bounding box of all monitors.
    /// </summary>
    public enum SystemMetric
    {
        SM_XVIRTUALSCREEN = 76,
        SM_YVIRTUALSCREEN = 77,
        SM_CXVIRTUALSCREEN = 78,
        SM_CYVIRTUALSCREEN = 79,
    }

    /// <summary>
    /// Right and Bottom lie just outside the rectangle, so width is Right - Left: Left 100 and
    /// Right 740 give 640.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Flags bit 1 marks the primary monitor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        public int Size;
        public RECT Monitor;
        public RECT WorkArea;
        public uint Flags;
    }

    /// <summary>
    /// Bits returned by GetCommModemStatus; RLSD is the carrier detect line.
    /// </summary>
    [Flags]
    public enum ModemStatus : uint
    {
        MS_CTS_ON = 0x0010,
        MS_DSR_ON = 0x0020,
        MS_RING_ON = 0x0040,
        MS_RLSD_ON = 0x0080,
    }

    [Flags]
    public enum PurgeAction : uint
    {
        PURGE_TXABORT = 0x0001,
        PURGE_RXABORT = 0x0002,
        PURGE_TXCLEAR = 0x0004,
        PURGE_RXCLEAR = 0x0008,
    }

    /// <summary>
    /// Values for EscapeCommFunction that set or clear a modem line, the XON/XOFF state or a break
    /// condition.
    /// </summary>
    public enum CommFunctionCode : uint
    {
        SETXOFF = 1,
        SETXON = 2,
        SETRTS = 3,
        CLRRTS = 4,
        SETDTR = 5,
        CLRDTR = 6,
        SETBREAK = 8,
        CLRBREAK = 9,
    }

    /// <summary>
    /// Events set with SetCommMask and reported by WaitCommEvent.
    /// </summary>
    [Flags]
    public enum CommEventMask : uint
    {
        EV_RXCHAR = 0x0001,
        EV_RXFLAG = 0x0002,
        EV_TXEMPTY = 0x0004,
        EV_CTS = 0x0008,
        EV_DSR = 0x0010,
        EV_RLSD = 0x0020,
        EV_BREAK = 0x0040,
        EV_ERR = 0x0080,
        EV_RING = 0x0100,
    }

    /// <summary>
    /// Error bits returned by ClearCommError.
    /// </summary>
    [Flags]
    public enum CommError : uint
    {
        CE_RXOVER = 0x0001,
        CE_OVERRUN = 0x0002,
        CE_RXPARITY = 0x0004,
        CE_FRAME = 0x0008,
        CE_BREAK = 0x0010,
        CE_TXFULL = 0x0100,
    }

    public enum RtsControl : uint
    {
        Disable = 0,
        Enable = 1,
        Handshake = 2,
        Toggle = 3,
    }

    public enum DtrControl : uint
    {
        Disable = 0,
        Enable = 1,
        Handshake = 2,
    }

    public enum Parity : byte
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    /// <summary>
    /// The Win32 DCB. DtrControl (bits 4-5) and RtsControl (bits 12-13) are bit fields of Flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DCB
    {
        public uint DCBlength;
        public uint BaudRate;
        public uint Flags;
        public ushort Reserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public Parity Parity;
        /// <summary>
        /// Win32 stop bit codes: 0 is one stop bit, 1 is one and a half, 2 is two.
        /// </summary>
        public byte StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public ushort Reserved1;

        /// <summary>
        /// Reads or writes bits 4-5 of Flags and leaves other bits unchanged: Flags 0x0001 set to
        /// Handshake (2) becomes 0x0021, and reading 0x0021 gives (0x21 &gt;&gt; 4) &amp; 3 = 2.
        /// </summary>
        public DtrControl DtrControl
        {
            get { return (DtrControl)((Flags >> 4) & 0x3); }
            set { Flags = (Flags & ~(0x3u << 4)) | (((uint)value & 0x3) << 4); }
        }

        /// <summary>
        /// Same bit-field pattern at bits 12-13: setting Toggle (3) on Flags 0x0001 gives 0x3001.
        /// </summary>
        public RtsControl RtsControl
        {
            get { return (RtsControl)((Flags >> 12) & 0x3); }
            set { Flags = (Flags & ~(0x3u << 12)) | (((uint)value & 0x3) << 12); }
        }
    }

    /// <summary>
    /// Read timeout in ms = multiplier x bytes requested + constant: multiplier 2 and constant 100
    /// give 200 ms for 50 bytes. Zero in all fields means reads wait without a time limit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMMTIMEOUTS
    {
        public uint ReadIntervalTimeout;
        public uint ReadTotalTimeoutMultiplier;
        public uint ReadTotalTimeoutConstant;
        public uint WriteTotalTimeoutMultiplier;
        public uint WriteTotalTimeoutConstant;
    }

    /// <summary>
    /// InQue counts bytes received but not yet read, OutQue bytes not yet sent; Flags holds the
    /// native bit fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COMSTAT
    {
        public uint Flags;
        public uint InQue;
        public uint OutQue;
    }

    /// <summary>
    /// CharSet.Unicode makes ProvChar marshal as two bytes, matching the native WCHAR; with the
    /// default ANSI charset it would be one byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct COMMPROP
    {
        public ushort PacketLength;
        public ushort PacketVersion;
        public uint ServiceMask;
        public uint Reserved1;
        public uint MaxTxQueue;
        public uint MaxRxQueue;
        public uint MaxBaud;
        public uint ProvSubType;
        public uint ProvCapabilities;
        public uint SettableParams;
        public uint SettableBaud;
        public ushort SettableData;
        public ushort SettableStopParity;
        public uint CurrentTxQueue;
        public uint CurrentRxQueue;
        public uint ProvSpec1;
        public uint ProvSpec2;
        public char ProvChar;
    }
}
