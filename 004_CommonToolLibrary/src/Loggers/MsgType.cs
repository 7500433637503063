using System;

namespace CommonToolLibrary.Loggers
{
    /// <summary>
    /// Message severity, lowest first; a message is written when its type is at or above the
    /// reporting level. The lower-case and short names are the same levels.
    /// </summary>
    public enum MsgType
    {
        Robust = 0,
        Trace = 1,
        detail = Trace,
        Debug = 2,
        Warning = 3,
        Warn = Warning,
        warning = Warning,
        Error = 4,
        error = Error,
        Critical = 5,
        critical = Critical,
    }

    /// <summary>
    /// Where logged messages are written.
    /// </summary>
    [Flags]
    public enum MsgDestination
    {
        None = 0,
        Console = 1,
        File = 2,
        WindowsEvent = 4,
    }
}
