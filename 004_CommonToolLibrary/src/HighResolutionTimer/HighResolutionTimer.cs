using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using CommonToolLibrary.NativeMethodsInterface;

namespace CommonToolLibrary.HighResolutionTimer
{
    /// <summary>
    /// Process-wide timer that runs one high-priority background thread, polls registered handlers
    /// about every millisecond and calls each one once its interval in Stopwatch ticks has passed.
    /// </summary>
    public sealed class HighResolutionTimer : IDisposable
    {
        // Thread
        private System.Threading.Thread     m_timerThread;

        private System.Threading.CancellationTokenSource m_cancelSource = new System.Threading.CancellationTokenSource();
        private System.Threading.ManualResetEvent m_resetEvent  = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Instance creates this lazily without a lock, so two threads reading Instance at the same
        /// moment can each start their own timer thread.
        /// </summary>
        private static HighResolutionTimer  m_instance = null;

        private Stopwatch                   m_clock         = Stopwatch.StartNew();

        private bool                        disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Keyed by token; the timer thread enumerates this while Add, Update and Stop change it,
        /// which ConcurrentDictionary allows without throwing.
        /// </summary>
        ConcurrentDictionary <string, TimerTickStruct> m_callbacks  = new ConcurrentDictionary<string, TimerTickStruct>();

        public static HighResolutionTimer Instance
        {
            get 
            {
                if (m_instance == null)
	            {
		             m_instance = new HighResolutionTimer();
	            }

                return m_instance;
            }
        }

        /// <summary>
        /// Each instance starts its own thread, so a timer built here runs apart from the one
        /// returned by Instance.
        /// </summary>
        public HighResolutionTimer()
        {
            // Start the thread and begin counting
            m_timerThread = new System.Threading.Thread(CreateTimer);

            m_timerThread.IsBackground = true;
            m_timerThread.Name = "HighResolutionTimer Thread";
            m_timerThread.Priority = System.Threading.ThreadPriority.Highest;
            m_timerThread.Start();
        }

        /// <summary>
        /// Clears the handlers before cancelling so no further callbacks are started, then sets the
        /// event so the one-millisecond wait ends at once, and joins before the handles are
        /// disposed so the thread never touches a disposed event.
        /// </summary>
        public void Dispose( bool disposing )
        {
            if ( !disposedValue )
            {
                if (disposing)
                {
                    // Clear all existing mappings
                    m_callbacks.Clear();

                    // Inform the thread that it's time to end
                    m_cancelSource.Cancel();
                    // Signal the non-signaled event to break out of the loop
                    m_resetEvent.Set();
                    // Waits until any callback that is running finishes; calling Dispose from
                    // inside a callback would wait on the calling thread itself.
                    m_timerThread.Join();

                    m_cancelSource.Dispose();
                    m_resetEvent.Dispose();
                }
            }
            // Set even when disposing is false, so a later Dispose(true) releases nothing.
            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose( true );
        }

        #region Timer Code Implementation

        /// <summary>
        /// Thread body: holds a one-millisecond system timer period for its whole run and checks
        /// every handler on each pass.
        /// </summary>
        void CreateTimer()
        {
            // Have to set the timeBeginPeriod() to enable even more precise timing intervals..may not be super helpful
            using( TimePeriod period = new TimePeriod( 1 ) )
            {
                // Set up the elapsed time
                long elapsed;

                // Keep running until told otherwise
                while( !m_cancelSource.IsCancellationRequested )
                {
                    // Go thru each of the threads and see if we need to do something
                    foreach( var func in m_callbacks )
                    {
                        // Read per handler so time spent in earlier callbacks of the same pass is
                        // counted.
                        elapsed = m_clock.ElapsedTicks;
                        // An interval of zero never fires; the handler stays registered until
                        // Update gives it a positive interval.
                        if (func.Value.Interval > 0 && elapsed >= func.Value.Elapsed + func.Value.Interval)
                        {
                            // Compute the passed timing, and create the Event arguments for the passback method
                            TimeSpan totalTime      = TimeSpan.FromTicks( (long)( (double)( elapsed - func.Value.Start    ) / Stopwatch.Frequency * 1E7 ) );
                            // Stopwatch ticks become TimeSpan ticks of 100 ns: at a frequency of
                            // 10,000,000, a difference of 150,000 ticks gives 15 ms.
                            TimeSpan deltaTime      = TimeSpan.FromTicks( (long)( (double)( elapsed - func.Value.Elapsed  ) / Stopwatch.Frequency * 1E7 ) );
                            TickEventArgs tickTime  = new TickEventArgs( totalTime, deltaTime, func.Key, func.Value.Context );

                            switch ( func.Value.Policy )
                            {
                                // Strict stamps the time before calling, so the next tick is
                                // measured from its due point and the callback's own run time does
                                // not push later ticks back.
                                case TimingPolicy.Strict:
                                {
                                    func.Value.Elapsed = m_clock.ElapsedTicks;
                                    func.Value.Callback( this, tickTime );
                                    break;
                                }
                                // Appended stamps the time after the callback returns, so each gap
                                // is the interval plus the callback's run time.
                                case TimingPolicy.Appended:
                                {
                                    func.Value.Callback( this, tickTime );
                                    func.Value.Elapsed = m_clock.ElapsedTicks;
                                    break;
                                }

                                // NOTE : These definitions really shouldn't be used as they are now
                                case TimingPolicy.Threaded:
                                {
                                    // Update the Elapsed member before handling the callback to make it more accurate
                                    func.Value.Elapsed = m_clock.ElapsedTicks;

                                    // Change the scope of the callback so that the async call implicitely holds the reference
                                    TickCallback userCallback = func.Value.Callback;

                                    // The handler runs on the thread pool only, once per tick.
                                    System.Threading.ThreadPool.QueueUserWorkItem( ( a ) => { 
                                        userCallback( this, tickTime );
                                    });

                                    break; 
                                }
                            }
                        }
                    }

                    // Reduce some of the iteration count
                    m_resetEvent.WaitOne( 1 );
                }
            }
        }

        /// <summary>
        /// Registers a handler under a new GUID token and returns that token for Update and Stop.
        /// </summary>
        public string Add( uint interval, TimingPolicy policy, object context, TickCallback callback)
        {
            // Generate a new guid
            string token = Guid.NewGuid().ToString();
            Add( token, interval, policy, context, callback);

            return token;
        }

        /// <summary>
        /// An existing token only gets a new interval and restarts its count; its policy, context
        /// and callback stay as they were.
        /// </summary>
        public bool Add(string token, uint interval, TimingPolicy policy, object context, TickCallback callback )
        {
            if( string.IsNullOrWhiteSpace( token ) )
            {
                // The text is passed as the parameter name, not the message; whitespace-only
                // tokens are also rejected here.
                throw new ArgumentNullException( "HighResolutionTimer.Add():token cannot be null." );
            }
            if( callback == null )
            {
                throw new ArgumentNullException( "HighResolutionTimer.Add():callback cannot be null." );
            }

            // Add a new mapping
            if (m_callbacks.ContainsKey(token))
	        {
		        return Update( token, interval );
            }
            else
	        {
                // Milliseconds become Stopwatch ticks using whole ticks per millisecond: at a
                // frequency of 10,000,000, 5 ms gives 5 × 10,000 = 50,000 ticks.
                TimerTickStruct tick = new TimerTickStruct( interval * ( Stopwatch.Frequency / 1000 ), m_clock.ElapsedTicks, m_clock.ElapsedTicks, policy, context, callback );
                return m_callbacks.TryAdd(token, tick);
	        }
        }

        /// <summary>
        /// Changes the interval and restarts counting from now; returns false for an unknown or
        /// blank token.
        /// </summary>
        public bool Update( string token, uint interval )
        {
            TimerTickStruct tick;
            if (!string.IsNullOrWhiteSpace( token ) && m_callbacks.TryGetValue( token, out tick ) )
            {
                // Changes the shared entry in place, so the timer thread sees the new values on
                // its next pass.
                tick.Interval = interval * ( Stopwatch.Frequency / 1000 );
                tick.Elapsed = m_clock.ElapsedTicks;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the handler; a callback that is already running still finishes.
        /// </summary>
        public bool Stop( string token )
        {
            TimerTickStruct tick;
            return !string.IsNullOrWhiteSpace( token ) && m_callbacks.TryRemove(token, out tick);
        }

        public void Clear()
        {
            m_callbacks.Clear();
        }

        #endregion
    }

    /// <summary>
    /// Passed to every tick callback with the timing and the registration data.
    /// </summary>
    public class TickEventArgs : EventArgs
    {
        private TimeSpan m_duration;
        private TimeSpan m_elapsed;
        private string m_token;
        private object m_context;

        /// <summary>
        /// initialises the totalduration
        /// </summary>
        /// <param name="totalDuration">total time since the first callback</param>
        internal TickEventArgs( TimeSpan totalDuration, TimeSpan elapsed, string token, object context )
        {
            m_duration = totalDuration;
            m_elapsed = elapsed;
            m_token = token;
            m_context = context;
        }

        /// <summary>
        /// Duration that has passed since the timer was added.
        /// </summary>
        public TimeSpan Duration
        {
            get { return m_duration; }
        }

        /// <summary>
        /// Time elapsed since the last elapsed event, or timer began if it is the first event
        /// </summary>
        public TimeSpan Elapsed
        {
            get { return m_elapsed; }
        }

        /// <summary>
        /// Time token associated with the current callback
        /// </summary>
        public string Token
        {
            get { return m_token; }
        }

        /// <summary>
        /// Optional context data associated with the timer
        /// </summary>
        public object Context
        {
            get { return m_context; }
        }
    }

    /// <summary>
    /// Holds a raised system timer resolution and counts how many users share it across the
    /// process.
    /// </summary>
    sealed class TimePeriod : IDisposable
    {
        private readonly static NativeMethods.TIMECAPS m_timeCapabilities;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static TimePeriod()
        {
            // Reads the resolution range the system supports, used below to bound the requested
            // period.
            NativeMethods.TimeGetDevCaps(ref m_timeCapabilities, System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.TIMECAPS)));
        }

        // The number of time periods currently in use.
        private static int m_inTimePeriod;

        // The requested timer resolution in milliseconds.
        private readonly uint m_period;

        /// <summary>
        /// Initializes a new instance of the TimePeriod class.
        /// </summary>
        internal TimePeriod(uint period)
        {
            // Only the first user raises the resolution; later users share it and keep m_period at
            // zero.
            if (System.Threading.Interlocked.Increment(ref m_inTimePeriod) == 1)
            {
                // Bounds the request to the supported range, e.g. 1 ms with a minimum of 1 and
                // maximum of 1,000,000 stays 1.
                period = Math.Min(Math.Max(period, m_timeCapabilities.PeriodMin), m_timeCapabilities.PeriodMax);

                uint result = NativeMethods.TimeBeginPeriod(period);
                if (result != 0)
                {
                    throw new InvalidOperationException(string.Format("The request to begin a time period was not completed because an unexpected error with code {0} occurred.", result));
                }

                this.m_period = period;
            }
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        public void Dispose()
        {
            // The last user ends the period, using the m_period value of its own instance.
            if (System.Threading.Interlocked.Decrement(ref m_inTimePeriod) == 0)
            {
                NativeMethods.TimeEndPeriod(this.m_period);
            }
        }
    }

    /// <summary>
    /// Reference type, so changes made through values read from the dictionary reach the stored
    /// entry.
    /// </summary>
    class TimerTickStruct
    {
        private long m_interval;
        private long m_elapsed;
        private long m_start;

        private object m_context;

        private TickCallback    m_callback;
        private TimingPolicy    m_policy = TimingPolicy.Appended;

        public TimerTickStruct()
        {
        }

        public TimerTickStruct(long interval, long elapsed, long start, TimingPolicy policy, object context, TickCallback callback)
        {
            m_interval = interval;
            m_elapsed = elapsed;
            m_start = start;
            m_policy = policy;
            m_context = context;
            m_callback = callback;
        }

        public long Interval
        {
            get { return m_interval; }
            set { m_interval = value; }
        }

        public long Elapsed
        {
            get { return m_elapsed; }
            set { m_elapsed = value; }
        }

        public long Start
        { 
            get { return m_start; }
            set { m_start = value; }
        }

        public TimingPolicy Policy
        {
            get { return m_policy; }
            set { m_policy = value; }
        }

        public object Context
        {
            get { return m_context; }
            set { m_context = value; }
        }

        public TickCallback Callback
        {
            get { return m_callback; }
            set { m_callback = value; }
        }
    }
}
