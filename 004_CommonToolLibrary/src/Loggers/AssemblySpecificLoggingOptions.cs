/*
 * Holds the logging settings for one assembly. The log file name is fixed at construction, and the
 * reporting level, output destinations, event log handle, file info and write count can each be
 * changed through plain properties with no checks.
 */
using System;
using System.IO;

namespace CommonToolLibrary.Loggers
{
    class AssemblySpecificLoggingOptions
    {
        private FileInfo m_fileInfo;
        private String m_logFileName = String.Empty;
        /// <summary>
        /// Until changed, the level is Error, output goes to both File and Console, there is no
        /// event log handle and the write count is 10000.
        /// </summary>
        private MsgType m_reportingLevel = MsgType.Error;
        private MsgDestination m_outputDestinations = (MsgDestination.File | MsgDestination.Console);
        private IntPtr m_eventLogPointer = IntPtr.Zero;
        private int m_fileWriteTimes = 10000;

        public AssemblySpecificLoggingOptions(String logFileName)
        {
            m_logFileName = logFileName;
        }

        public String LogFileName
        {
            get { return m_logFileName; }
        }

        public MsgType ReportingLevel
        {
            get { return m_reportingLevel; }
            set { m_reportingLevel = value; }
        }

        public MsgDestination OutputDestinations
        {
            get { return m_outputDestinations; }
            set { m_outputDestinations = value; }
        }

        public IntPtr EventLogPointer
        {
            get { return m_eventLogPointer; }
            set { m_eventLogPointer = value; }
        }

        public FileInfo FileInfo
        {
            get { return m_fileInfo; }
            set { m_fileInfo = value; }
        }

        public int WriteTimes
        {
            get { return m_fileWriteTimes; }
            set { m_fileWriteTimes = value; }
        }
    }
}
