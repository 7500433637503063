namespace CommonToolLibrary.HighResolutionTimer
{
    /// <summary>
    /// Signature of a timer callback.
    /// </summary>
    public delegate void TickCallback(object sender, TickEventArgs e);

    /// <summary>
    /// When the next interval of a timer callback starts.
    /// </summary>
    public enum TimingPolicy
    {
        /// <summary>The interval restarts before the callback runs, so ticks keep their rate.</summary>
        Strict = 0,
        Auto = Strict,
        LossLess = Strict,
        /// <summary>The interval restarts after the callback returns.</summary>
        Appended = 1,
        AUTO_RESET = Appended,
        /// <summary>The interval restarts at once and the callback runs on the thread pool.</summary>
        Threaded = 2,
    }
}
