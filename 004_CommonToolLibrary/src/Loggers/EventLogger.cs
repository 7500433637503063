using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommonToolLibrary.NativeMethodsInterface;

namespace CommonToolLibrary.Loggers
{
    /// <summary>
    /// Provides one place for centralized logging. The methods defined are the ONLY addition methods which should be used.
    /// The reasoning behind this is the decision to capture/locate the calling assembly is made (i.e. what is the name of the executable using this logger?"
    /// </summary>
    public static class EventLogger
    {
        #region Public Properties

        /// <summary>
        /// Options are kept per calling assembly location, so each executable or library using this
        /// logger has its own level, destinations and log file. The getter creates an entry on
        /// first access.
        /// </summary>
        public static MsgType ReportingLevel
        {
            get
            {
                lock(m_lockObj)
                {
                    // GetCallingAssembly must run inside this public member. Moving it into a
                    // helper would key every entry on this library instead of the caller.
                    string callingAssembly = Assembly.GetCallingAssembly().Location;
                    GetOrCreateAssemblyOptions(callingAssembly);

                    AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];
                    return options.ReportingLevel;
                }
            }
            set
            {
                lock (m_lockObj)
                {
                    string callingAssembly = Assembly.GetCallingAssembly().Location;
                    GetOrCreateAssemblyOptions(callingAssembly);

                    AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];
                    options.ReportingLevel = value;
                    // The options are stored back after the change, so the update is kept in the
                    // map.
                    m_logFileMap[callingAssembly] = options;
                }
            }
        }

        /// <summary>
        /// Specify what destinations you would like to capture. Multiple destinations are treated as flags and messages will be written to multiple locations as configured.
        /// </summary>
        public static MsgDestination OutputDestinations
        {
            get
            {
                lock (m_lockObj)
                {
                    string callingAssembly = Assembly.GetCallingAssembly().Location;
                    GetOrCreateAssemblyOptions(callingAssembly);

                    AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];
                    return options.OutputDestinations;
                }
            }
            // Destinations are flags. Console | File writes every accepted message to both places.
            set
            {
                lock (m_lockObj)
                {
                    string callingAssembly = Assembly.GetCallingAssembly().Location;
                    GetOrCreateAssemblyOptions(callingAssembly);

                    AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];
                    options.OutputDestinations = value;
                    m_logFileMap[callingAssembly] = options;
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Deletes this caller's log file and releases its event source handle. The options entry
        /// stays, so later messages go to the same file name.
        /// </summary>
        public static void Clear()
        {
            lock (m_lockObj)
            {
                string callingAssembly = Assembly.GetCallingAssembly().Location;
                if (m_logFileMap.ContainsKey(callingAssembly) == false)
                    return;

                AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];

                // The File.Exists check skips the delete when nothing has been written yet or the
                // file was rotated away.
                if (File.Exists(options.LogFileName))
                    File.Delete(options.LogFileName);

                if (options.EventLogPointer != IntPtr.Zero)
                {
                    // The handle is zeroed after release, so the next event write registers a
                    // fresh source instead of reusing a released one.
                    NativeMethods.DeregisterEventSource(options.EventLogPointer);
                    options.EventLogPointer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Call when you are completely done using the logger and wish to close. The event log handle will be dangling if this is not called.
        /// </summary>
        public static void Close()
        {
            // Only the calling assembly's handle is released. Other assemblies sharing this class
            // keep theirs.
            lock (m_lockObj)
            {
                string callingAssembly = Assembly.GetCallingAssembly().Location;
                if (m_logFileMap.ContainsKey(callingAssembly) == false)
                    return;

                AssemblySpecificLoggingOptions options = m_logFileMap[callingAssembly];
                if (options.EventLogPointer != IntPtr.Zero)
                {
                    NativeMethods.DeregisterEventSource(options.EventLogPointer);
                    options.EventLogPointer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Adds a message to the log.
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(string message, MsgType type, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            // Location (the full path) is the dictionary key, so two copies of one assembly at
            // different paths log separately.
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            InternalAdd(callingAssemblyName, message, type, 0, caller, sourceFilePath);
        }

        /// <summary>
        /// Adds a message to the log.
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="eventCode">The error or event code you wish to send along. Indicates a specific event/error that was thrown</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(string message, MsgType type, Enum eventCode, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            // Convert.ToInt32 takes the enum's numeric value. An enum whose value does not fit in
            // an int throws here.
            InternalAdd(callingAssemblyName, message, type, Convert.ToInt32(eventCode), caller, sourceFilePath);
        }

        /// <summary>
        /// Adds a message to the log
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="eventCode">The error or event code you wish to send along. Indicates a specific event/error that was thrown</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(string message, MsgType type, int eventCode, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            InternalAdd(callingAssemblyName, message, type, eventCode, caller, sourceFilePath);
        }

        /// <summary>
        /// Adds a message to the log.
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(Func<string> message, MsgType type = MsgType.Debug, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            // This lambda overload builds the text only when the level passes. Expensive
            // formatting is skipped for filtered messages.
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            // Call and evaluate the lambda's contents if we pass our reporting level
            if (type >= m_logFileMap[callingAssemblyName].ReportingLevel)
            {
                InternalAdd(callingAssemblyName, message(), type, 0, caller, sourceFilePath);
            }
        }

        /// <summary>
        /// Adds a message to the log.
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="eventCode">The error or event code you wish to send along. Indicates a specific event/error that was thrown</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(Func<string> message, MsgType type, Enum eventCode, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            // Call and evaluate the lambda's contents if we pass our reporting level
            if (type >= m_logFileMap[callingAssemblyName].ReportingLevel)
            {
                InternalAdd(callingAssemblyName, message(), type, Convert.ToInt32(eventCode), caller, sourceFilePath);
            }
        }

        /// <summary>
        /// Adds a message to the log.
        /// </summary>
        /// <param name="message">The message to add</param>
        /// <param name="type">Specifies the type of message we are adding i.e. Error, Warning, Debug, Info</param>
        /// <param name="eventCode">The error or event code you wish to send along. Indicates a specific event/error that was thrown</param>
        /// <param name="caller">You should NEVER pass this manually. It will be defaulted to the proper value by the compiler.</param>
        public static void Add(Func<string> message, MsgType type, int eventCode, [CallerMemberName]string caller = null, [CallerFilePath]string sourceFilePath = null)
        {
            string callingAssemblyName = Assembly.GetCallingAssembly().Location;
            GetOrCreateAssemblyOptions(callingAssemblyName);

            // Call and evaluate the lambda's contents if we pass our reporting level
            if (type >= m_logFileMap[callingAssemblyName].ReportingLevel)
            {
                InternalAdd(callingAssemblyName, message(), type, eventCode, caller, sourceFilePath);
            }
        }

        #endregion

        #region Private Helpers
        /// <summary>
        /// Internalized/standardized add processing method. Writes the 3 ways we can catch errors: Console, Log, Event Log
        /// </summary>
        private static void InternalAdd(string callingAssemblyName, string message, MsgType type, int eventCode, string caller, string sourceFilePath)
        {
            lock (m_lockObj)
            {
                AssemblySpecificLoggingOptions options = m_logFileMap[callingAssemblyName];

                // The level is checked again under the lock, because the level may have changed
                // since an earlier check.
                if (type >= options.ReportingLevel)
                {
                    // Negative codes become 0, so the hex field never shows a sign-extended value
                    // such as FFFFFFFF.
                    eventCode = Math.Max(0, eventCode);
                    string sourceFileName = Path.GetFileName(sourceFilePath);

                    // Example line: "Error   : <time padded to 24>: Foo.cs\Run: 000000FF: text"
                    // for code 255. {4:X8} always gives 8 hex digits.
                    string adjustedMsg = string.Format("{0}: {1}: {2}\\{3}: {4:X8}: {5}", type.ToString().PadRight(8), DateTime.Now.ToString("G").PadRight(24), sourceFileName, caller, eventCode, message);

                    // The console gets only the raw message. The event log and the file get the
                    // formatted line with its time, source and code.
                    if (options.OutputDestinations.HasFlag(MsgDestination.Console))
                        WriteConsoleMessage(type, message);

                    if (options.OutputDestinations.HasFlag(MsgDestination.WindowsEvent))
                        WriteEventLog(options, Path.GetFileNameWithoutExtension(callingAssemblyName), adjustedMsg, type, eventCode);

                    if (options.OutputDestinations.HasFlag(MsgDestination.File))
                        WriteTextFile(options, adjustedMsg);
                }                
            }
        }

        /// <summary>
        /// Attempts to retrieve the options info for the assembly passed in. If it does not exist, then create it and add it to the dictionary.
        /// </summary>
        private static void GetOrCreateAssemblyOptions(string callingAssembly)
        {
            // This takes the lock itself, so it is safe from the Add overloads and from the properties.
            lock (m_lockObj)
            {
                if (m_logFileMap.ContainsKey(callingAssembly) == false)
                {
                    // The log file sits beside the caller with ".log" appended to its full name, e.g.
                    // "C:\App\Tool.exe.log".
                    m_logFileMap.Add(callingAssembly, new AssemblySpecificLoggingOptions(callingAssembly + LOG_EXTENSION));
                }
            }
        }

        private static void WriteTextFile(AssemblySpecificLoggingOptions options, string text)
        {
            // Opened in append mode and reopened for each message. FileShare.Read lets other
            // processes view the file while it is written.
            using (FileStream fs = new FileStream(options.LogFileName, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                // Checks first entry, If its null then this is the first time writing to the file, and we need to write the file header.
                if (options.FileInfo == null)
                {
                    writer.WriteLine("******************************************");
                    writer.WriteLine("* ");
                    writer.WriteLine("* File name:    " + options.LogFileName);
                    writer.WriteLine("* Date created: " + DateTime.Now.ToString("G"));
                    writer.WriteLine("* Active User:  " + Environment.UserName);
                    writer.WriteLine("* Machine Name: " + Environment.MachineName);
                    writer.WriteLine("* ");
                    writer.WriteLine("******************************************");
                    writer.WriteLine();

                    options.FileInfo = new FileInfo(options.LogFileName);
                }

                writer.WriteLine(text);
            }

            // We should do and actual log file size check at least once every 100 writes.
            if (++options.WriteTimes >= 100)
            {
                options.WriteTimes = 0;
                options.FileInfo.Refresh();
                if(options.FileInfo.Length > MAX_FILE_SIZE)
                {
                    // Rotation renames "Tool.exe.log" to "Tool.exe_yy-MM-dd-hh-mm.bak". Two
                    // rotations in the same minute use the same target name, and File.Move throws
                    // if it exists.
                    File.Move(options.LogFileName, options.LogFileName.Replace(LOG_EXTENSION, string.Format("_{0}.bak", DateTime.Now.ToString("yy-MM-dd-hh-mm"))));
                    // Clearing FileInfo makes the next write create a new file and write its
                    // header.
                    options.FileInfo = null;
                }
            }
        }

        private static void WriteEventLog(AssemblySpecificLoggingOptions options, string assemblyFileName, string text, MsgType logType, int errorID)
        {
            // The event source is registered on the first event write and kept until Clear or
            // Close.
            if (options.EventLogPointer == IntPtr.Zero)
            {
                options.EventLogPointer = NativeMethods.RegisterEventSource(null, assemblyFileName);
            }

            // Robust messages go to the console and the file but are never sent to the event log.
            if (logType != MsgType.Robust)
            {
                // MsgType is ordered by severity, the event log's types are not (error 1,
                // warning 2, information 4), so the level is translated.
                NativeMethods.ReportEvent(options.EventLogPointer, EventType(logType), 0, errorID, IntPtr.Zero, 1, 0,
                    new[] { text }, null);
            }
        }

        /// <summary>
        /// The event log type of a level: EVENTLOG_ERROR_TYPE for errors and worse,
        /// EVENTLOG_WARNING_TYPE for warnings, EVENTLOG_INFORMATION_TYPE below.
        /// </summary>
        private static ushort EventType(MsgType type)
        {
            if (type >= MsgType.Error)
                return 0x0001;
            if (type >= MsgType.Warning)
                return 0x0002;
            return 0x0004;
        }

        private static void WriteConsoleMessage(MsgType type, string text)
        {
            switch (type)
            {
                // Errors and warnings go to stderr, so they can be redirected apart from normal
                // output.
                case MsgType.Error:
                case MsgType.Warning:
                    Console.Error.WriteLine(text);
                    break;

                default:
                    Console.Out.WriteLine(text);
                    break;
            }
        }
        #endregion
        private static Dictionary<string, AssemblySpecificLoggingOptions> m_logFileMap = new Dictionary<string, AssemblySpecificLoggingOptions>();
        /// <summary>
        /// 100 * 10^6 = 100,000,000 bytes, a decimal limit and not 100 * 2^20.
        /// </summary>
        private static readonly long MAX_FILE_SIZE = 100 * (Int64)Math.Pow(10, 6);
        private const string LOG_EXTENSION = ".log";

        /// <summary>
        /// One lock covers all assemblies, so writes from different callers are serialized as well.
        /// </summary>
        private static object m_lockObj = new object();
    }
}
