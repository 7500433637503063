#region Import declarations
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
#endregion

namespace CANOpenManager.Components
{
    /// <summary>
    /// There is one instance per channel index, held in the static m_interfaces table. It is shared
    /// by every CANConnection on that channel. It counts its users, owns the plugin and runs the
    /// reader thread.
    /// </summary>
    public class CANInterface : IDisposable
    {
        #region Constants, structs, enums
        /// <summary>
        /// Milliseconds to wait between read bursts when the plugin offers no read event.
        /// </summary>
        private const int               FRAME_CONSUME_TIMING                = 1;

        /// <summary>
        /// Valid channels are 0 to 3.
        /// </summary>
        private const int               MAX_CAN_INTERFACES                  = 4;

        [Flags]
        private enum PlatformType:int
        {
            x64                             = 0,
            x86                             = 1
        }
        #endregion

        #region Privates
        private CANOpenManager.Components.Interfaces.ICanOpen   m_pluginInterface               = null;

        /// <summary>
        /// Indexed by channel number and shared across the whole process.
        /// </summary>
        private static CANInterface[]   m_interfaces                = new CANInterface[ MAX_CAN_INTERFACES ];

        private int                     m_canHandle                 = -1;
        private bool                    m_canPortOpened             = false;
        private bool                    m_canPortBusOn              = false;
        private int                     m_portUsers                 = 0;
        private Thread                  m_readThread                = null;

        /// <summary>
        /// Both locks are static, so they are shared by all channel instances. A handler change on
        /// one channel waits for a read burst in progress on any channel, and writes on all
        /// channels are serialized.
        /// </summary>
        private static object           m_readEventLock             = new object();
        private static object           m_writeLock                 = new object();
        /// <summary>
        /// Volatile because component threads write it while other threads read it.
        /// </summary>
        private volatile NMTNodeState   m_nmtNodeState              = NMTNodeState.Undefined;

        private List<CANMessageOrderedInvocation>  
                                        m_backingInvocationList     = new List<CANMessageOrderedInvocation>();

        private ManualResetEvent        m_exitEvent                 = new ManualResetEvent(false);
        private ManualResetEvent        m_waitHandle                = new ManualResetEvent(false);

        private bool                    m_disposedValue             = false;
        #endregion

        protected CANInterface()
        { }

        #region IDisposable Support
        /// <summary>
        /// Extended function for handling the disposal of the Interfaces's resoures.
        /// </summary>
        /// <param name="disposing">Is implicitly called to dispose of unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    // Dispose ignores any remaining users and forces a shutdown.
                    m_portUsers = 0;
                    ClearAllHandlers();
                    // Going bus off first stops and joins the reader thread before the port handle
                    // is closed.
                    CanGoBusOff();
                    CanClosePort();
                    m_waitHandle.Dispose();
                    m_exitEvent.Dispose();
                    m_pluginInterface = null;
                }
                m_disposedValue = true;
            }
        }

        /// <summary>
        /// Explicitly called to free component's resources.
        /// Overrides and inherits from the base object <see cref="IDisposable.Dispose"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Maximum number of supported CAN Hardware interfaces
        /// </summary>
        public static int MaxInterfaces { get { return MAX_CAN_INTERFACES; } }

        /// <summary>
        /// Gets and sets node state of all attached nodes.
        /// </summary>
        public NMTNodeState InternalNodeState
        {
            get { return m_nmtNodeState; }
            set { m_nmtNodeState = value; }
        }
        #endregion

        #region MessageManagement
        /// <summary>
        /// Adds a message handler to the invocation list, ordered by priority.
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="method"></param>
        public void AddHandler(CANComponentPriority priority, RawCanMessageReceived method)
        {
            lock(m_readEventLock)
            {
                // Handlers with priority None or lower are never registered.
                if (priority > CANComponentPriority.None)
                {
                    // The new handler is inserted before the first entry with a lower priority, so
                    // equal priorities keep their registration order. Example: with priorities [3,
                    // 3, 1], a new 3 goes to index 2.
                    int startingIndex = m_backingInvocationList.Count;

                    for (int i = 0; i < startingIndex; i++)
                    {
                        if (m_backingInvocationList[i].Priority < priority)
                        {
                            startingIndex = i;
                            break;
                        }
                    }
                    m_backingInvocationList.Insert(startingIndex, new CANMessageOrderedInvocation(priority, method));
                }
            }
        }

        /// <summary>
        /// Removes a previously added message handler.
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="method"></param>
        public void RemoveHandler(CANComponentPriority priority, RawCanMessageReceived method)
        {
            lock (m_readEventLock)
            {
                if (priority > CANComponentPriority.None)
                {
                    // Struct equality compares both the priority and the delegate, and only the
                    // first match is removed. The caller must pass the same priority used when
                    // adding.
                    m_backingInvocationList.Remove(new CANMessageOrderedInvocation(priority, method));
                }
            }
        }

        /// <summary>
        /// Clears list of attached message handlers.
        /// </summary>
        public void ClearAllHandlers()
        {
            lock(m_readEventLock)
            {
                m_backingInvocationList.Clear();
            }
        }
        #endregion

        #region CAN Hardware Connection
        /// <summary>
        /// Wraps hardware connection for appropriated <see cref="CANInterface"/> determined by provided 
        /// channel number of provided <see cref="ConnectionOptions"/>
        /// </summary>
        /// <param name="options">CAN Hardware connection options</param>
        /// <param name="errorReport">Error report</param>
        /// <returns></returns>
        public static CANInterface GetCANInterface(ConnectionOptions options, out string errorReport)
        {
            errorReport = string.Empty;

            // The channel must be 0 to 3. Otherwise this returns null with a report and counts no
            // user.
            if ((options.Channel >= 0) && (options.Channel < MAX_CAN_INTERFACES))
            {
                // The first user creates the instance and loads the plugin. Later users reuse it.
                if (m_interfaces[options.Channel] == null)
                {
                    CANInterface canInterface = new CANInterface();
                    CANOpenStatus creationResult = canInterface.CanLibraryInit(options, out errorReport);
                    if (creationResult == CANOpenStatus.CANOPEN_OK)
                    {
                        m_interfaces[options.Channel] = canInterface;
                    }
                    else
                    {
                        return null;
                    }
                }
                // Each call is counted and must be matched by one RemoveCANInterface.
                m_interfaces[options.Channel].m_portUsers++;
                return m_interfaces[options.Channel];
            }
            errorReport = string.Format("Provided channel {0} exceeds max interfaces allowed : {1}.", options.Channel, MAX_CAN_INTERFACES);
            return null;
        }

        /// <summary>
        /// Wraps hardware disconnect for appropriated <see cref="CANInterface"/> determined by provided 
        /// channel number of provided <see cref="ConnectionOptions"/>
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public static CANOpenStatus RemoveCANInterface(ConnectionOptions options)
        {
            // This default is returned while users remain, meaning "still shared". CANConnection
            // treats it as a successful disconnect.
            CANOpenStatus canStatus = CANOpenStatus.CANOPEN_ERR_DEFINED_BY_APPL;

            // The channel is not range checked here, so it must already be 0 to 3.
            if (m_interfaces[options.Channel] == null)
            {
                return CANOpenStatus.CANOPEN_ERROR_HW_NOT_CONNECTED;
            }

            m_interfaces[options.Channel].m_portUsers--;
            // The slot is cleared only when both bus off and port close succeed. Otherwise the
            // instance stays in the table with a user count of zero or less.
            if ((m_interfaces[options.Channel].m_portUsers <= 0) && (m_interfaces[options.Channel].m_canPortOpened))
            {
                canStatus = m_interfaces[options.Channel].CanGoBusOff();

                if (canStatus == CANOpenStatus.CANOPEN_OK)
                {
                    canStatus = m_interfaces[options.Channel].CanClosePort();

                    if (canStatus == CANOpenStatus.CANOPEN_OK)
                    {
                        m_interfaces[options.Channel] = null;
                    }
                }
            }
            return canStatus;
        }

        /// <summary>
        /// Wrap CAN Hardware initialization, attempts to load plugin target based on location and architecture type and initialized CAN Hardware.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="errorReport"></param>
        /// <returns>OE Status</returns>
        private CANOpenStatus CanLibraryInit(ConnectionOptions options, out string errorReport)
        {
            errorReport = string.Empty;

            // Re-initializing is refused while the port is open or on the bus.
            if (m_canPortOpened || m_canPortBusOn)
            {
                errorReport = "Hardware has connected and is in use. Please disconnect before attempting reinitialization.";
                return CANOpenStatus.CANOPEN_ERROR_HW_CONNECTED;
            }

            switch (options.Device)
            {
                // DEFAULT loads the PCAN plugin. Every plugin here is declared x86 only.
                case CANAdapter.DEFAULT:
                case CANAdapter.PCAN:
                    // Relative paths are resolved by File.Exists against the current working
                    // directory, not the assembly folder.
                    m_pluginInterface = LoadLibrary("Components\\Plugin_PCAN.dll", PlatformType.x86, out errorReport);
                    break;

                case CANAdapter.EMS:
                    m_pluginInterface = LoadLibrary("Components\\Plugin_EMS.dll", PlatformType.x86, out errorReport);
                    break;

                case CANAdapter.IXXAT:
                    m_pluginInterface = LoadLibrary("Components\\Plugin_IXXAT.dll", PlatformType.x86, out errorReport);
                    break;

                case CANAdapter.CASTOR:
                    m_pluginInterface = LoadLibrary("Components\\Plugin_Castor.dll", PlatformType.x86, out errorReport);
                    break;

                case CANAdapter.Kvaser:
                    m_pluginInterface = LoadLibrary("Components\\Plugin_Kvaser.dll", PlatformType.x86, out errorReport);
                    break;

                default:
                    errorReport = string.Format("CAN Adapter type ({0}) not currently supported. See project lead for additional details.", options.Device);
                    m_pluginInterface = null;
                    break;
            }

            if (m_pluginInterface != null)
            {
                return m_pluginInterface.CanPortLibraryInit();
            }

            return CANOpenStatus.CANOPEN_ERROR_DRIVER;
        }

        /// <summary>
        /// Attempts to load library.  Checks for existance of file, and ensures architecture to library match
        /// </summary>
        /// <param name="plugin">file path & name of CAN Hardware plugin</param>
        /// <param name="supportedPlatform">Type of architecture the plugin dependent upon</param>
        /// <returns></returns>
        private static CANOpenManager.Components.Interfaces.ICanOpen LoadLibrary(string plugin, PlatformType supportedPlatform, out string errorReport)
        {
            errorReport = string.Empty;

            // The full path lets Mono's MONO_IOMAP read the backslashes.
            if (File.Exists(Path.GetFullPath(plugin)))
            {
                // The plugin's declared platform flags are checked against the bitness of the
                // running process.
                if ((Environment.Is64BitProcess && ((PlatformType.x64 & supportedPlatform) == PlatformType.x64)) ||
                    (!Environment.Is64BitProcess && ((PlatformType.x86 & supportedPlatform) == PlatformType.x86)))
                {
                    CANOpenManager.Components.Interfaces.NativeLibraryInterop managedWrapper = new CANOpenManager.Components.Interfaces.NativeLibraryInterop();
                    // On failure, errorReport holds the wrapper's report and null is returned.
                    CANOpenStatus initResult = managedWrapper.Initialize(plugin, out errorReport);
                    if (initResult == CANOpenStatus.CANOPEN_OK)
                    {
                        return managedWrapper;
                    }
                    return null;
                }
                errorReport = string.Format("Plugin does not support current platform architecture ({0})", Environment.Is64BitProcess ? "x64" : "x86");
                return null;
            }
            errorReport = string.Format("Plugin not found at provided location: {0}", plugin);
            return null;
        }

        /// <summary>
        /// Wraps calling <see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/>
        /// </summary>
        /// <param name="id"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="msg"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="dlc"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <param name="flags"><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></param>
        /// <returns><see cref="CANInterface.CanRead(out int, out byte[], out uint, out uint)"/></returns>
        public CANOpenStatus CanRead(out int id, out byte[] msg, out uint dlc, out uint flags)
        {
            return m_pluginInterface.CanPortRead(m_canHandle, out id, out msg, out dlc, out flags);
        }

        public CANOpenStatus CanSetReadEventHandle(System.Threading.WaitHandle waitHandle)
        {
            return this.m_pluginInterface.CanSetReadEventHandle(m_canHandle, waitHandle);
        }

        /// <summary>
        /// Wraps calling <see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/>
        /// </summary>
        /// <param name="id"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="msg"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="dlc"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <param name="flags"><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></param>
        /// <returns><see cref="CANInterface.CanWrite(int, byte[], uint, uint)"/></returns>
        public CANOpenStatus CanWrite(int id, byte[] msg, uint dlc, uint flags)
        {
            lock (m_writeLock)
            {
                return m_pluginInterface.CanPortWrite(m_canHandle, id, msg, dlc, flags);
            }
        }

        /// <summary>
        /// Wraps calling <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortOpen(int, out int)"/>,
        /// <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortEcho(int, bool)"/>, and
        /// <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortBitrateSet(int, BitRate)"/>
        /// </summary>
        /// <param name="options">Connection options determining port number and bitrate</param>
        /// <returns>OE Status - defaults <see cref="CANOpenStatus.CANOPEN_OK"/></returns>
        internal CANOpenStatus CanOpenPort(ConnectionOptions options)
        {
            CANOpenStatus functionResult = CANOpenStatus.CANOPEN_OK;

            if (!m_canPortOpened)
            {
                // The open order is: open, enable echo, set bitrate. Any failure closes the handle
                // and leaves m_canPortOpened false.
                functionResult = m_pluginInterface.CanPortOpen(options.Channel, out m_canHandle);
                if (functionResult != CANOpenStatus.CANOPEN_OK)
                {
                    m_pluginInterface.CanPortClose(m_canHandle);
                    return functionResult;
                }


                
                functionResult = m_pluginInterface.CanPortEcho(m_canHandle, true);
                if (functionResult != CANOpenStatus.CANOPEN_OK)
                {
                    m_pluginInterface.CanPortClose(m_canHandle);
                    return functionResult;
                }

                functionResult = m_pluginInterface.CanPortBitrateSet(m_canHandle, options.Bitrate);
                if (functionResult != CANOpenStatus.CANOPEN_OK)
                {
                    m_pluginInterface.CanPortClose(m_canHandle);
                    return functionResult;
                }

                // Set only after all three steps succeed. Later users skip configuration, so the
                // first user's bitrate applies to everyone on the channel.
                m_canPortOpened = true;
            }
            return functionResult;
        }

        /// <summary>
        /// Wraps calling <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortClose(int)"/>
        /// </summary>
        /// <returns>OE Status - defaults <see cref="CANOpenStatus.CANOPEN_OK"/></returns>
        internal CANOpenStatus CanClosePort()
        {
            CANOpenStatus functionResult = CANOpenStatus.CANOPEN_OK;

            if (m_canPortOpened)
            {
                functionResult = m_pluginInterface.CanPortClose(m_canHandle);
                // The flag is cleared even if the plugin reports a close failure.
                m_canPortOpened = false;
            }
            return functionResult;
        }

        /// <summary>
        /// Wraps calling <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortGoBusOn(int)"/> and begins 
        /// separate thread for reading in <see cref="ConsumeMessageAndDistributePoll"/>.
        /// </summary>
        /// <returns>OE Status - defaults <see cref="CANOpenStatus.CANOPEN_OK"/>.</returns>
        internal CANOpenStatus CanGoBusOn()
        {
            // The second and later users return OK without touching the hardware.
            if (m_canPortBusOn)
            {
                return CANOpenStatus.CANOPEN_OK;
            }
            CANOpenStatus functionResult = m_pluginInterface.CanPortGoBusOn(m_canHandle);
            if (functionResult == CANOpenStatus.CANOPEN_OK) 
            {
                this.m_canPortBusOn = true;
                // Both events are reset before the thread starts, so a Set left over from the last
                // bus off does not end the new thread at once.
                this.m_waitHandle.Reset();
                this.m_exitEvent.Reset();

                // The event-driven reader is used when the plugin accepts a wait handle. Otherwise
                // the reader polls every FRAME_CONSUME_TIMING ms.
                if (this.m_pluginInterface.CanSetReadEventHandle(this.m_canHandle, m_waitHandle) == CANOpenStatus.CANOPEN_OK)
                {
                    m_readThread = new Thread(ConsumeMessageAndDistributeEvent);
                }
                else
                {
                    m_readThread = new Thread(ConsumeMessageAndDistributePoll);
                }
                m_readThread.Name        = "CAN Reader Thread";
                // A background thread does not keep the process alive on exit.
                m_readThread.IsBackground = true;
                m_readThread.Priority     = ThreadPriority.AboveNormal;
                m_readThread.Start();
            }
            return functionResult;
        }

        /// <summary>
        /// Wraps calling <see cref="CANOpenManager.Components.Interfaces.ICanOpen.CanPortGoBusOff(int)"/> and ends
        /// additional thread of reading in <see cref="ConsumeMessageAndDistributePoll"/>.
        /// </summary>
        /// <returns>OE Status - defaults <see cref="CANOpenStatus.CANOPEN_OK"/></returns>
        internal CANOpenStatus CanGoBusOff()
        {
            if (m_canPortBusOn)
            {
                // The exit event is set before waking the event reader, so it sees the exit on its
                // next check. Join blocks until the current handler burst ends, so this must not
                // be called from a handler running on the reader thread.
                m_exitEvent.Set();
                this.m_waitHandle.Set();
                m_readThread.Join();
                m_readThread = null;
                m_canPortBusOn = false;
                return m_pluginInterface.CanPortGoBusOff(m_canHandle);
            }
            return CANOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Function passed to internal thread for reading CAN Messages from CAN Hardware
        /// Upon read, message is passed to <see cref="CANOpenManager.Components.CANInterface"/> and then out to
        /// <see cref="CANOpenManager.Components.CANConnection"/>s for associated Frame ID.
        /// </summary>
        private void ConsumeMessageAndDistributePoll()
        {
            while (!m_exitEvent.WaitOne(FRAME_CONSUME_TIMING, true))
            {
                int id;
                byte[] msg;
                uint dlc, flags;

                // At most 100 frames are read per lock hold, so AddHandler and RemoveHandler are
                // not starved during heavy traffic.
                int readConstraint = 100;

                // The lock is held while handlers run, so the invocation list cannot change during
                // dispatch.
                lock (m_readEventLock)
                {
                    while ((readConstraint-- > 0) && (CanRead(out id, out msg, out dlc, out flags) == CANOpenStatus.CANOPEN_OK))
                    { 
                        // One timestamp is taken per frame and shared by all its handlers.
                        ulong timestamp = SerializationHelper.GetTimestamp();
                        foreach (CANMessageOrderedInvocation item in m_backingInvocationList)
                        {
                            // Every handler receives the same msg array instance. A handler that
                            // keeps or changes the data must copy it.
                            item.EventHandler(id, msg, dlc, (CANMessageType)flags, timestamp);
                        }
                    }
                }
            }
        }

        private void ConsumeMessageAndDistributeEvent()
        {
            // The exit check does not block; the wait happens at the end of the loop.
            while (!m_exitEvent.WaitOne(0, true))
            {
                int id;
                byte[] msg;
                uint dlc, flags;

                int readConstraint = 100;

                this.m_waitHandle.Reset();
                lock (m_readEventLock)
                {
                    while ((readConstraint-- > 0) && (CanRead(out id, out msg, out dlc, out flags) == CANOpenStatus.CANOPEN_OK))
                    {
                        ulong timestamp = SerializationHelper.GetTimestamp();
                        foreach (CANMessageOrderedInvocation item in m_backingInvocationList)
                        {
                            if(item.Priority > CANComponentPriority.None)
                            {
                                item.EventHandler(id, msg, dlc, (CANMessageType)flags, timestamp);
                            }
                        }
                    }
                }
                // The 1 s timeout lets the thread notice the exit event and retry reading even if
                // no read event arrives.
                if (readConstraint >= 0)
                {
                    this.m_waitHandle.WaitOne(1000, true);
                }
            }
        }
        #endregion

        #region Structs
        /// <summary>
        /// Private Struct for handling event handler invocation order.
        /// </summary>
        private struct CANMessageOrderedInvocation
        {
            /// <summary>
            /// Determines in order the invocation should be called.
            /// <seealso cref="CANComponentPriority"/>
            /// </summary>
            public CANComponentPriority Priority;

            /// <summary>
            /// Function to pass messages to.
            /// </summary>
            public RawCanMessageReceived EventHandler;

            /// <summary>
            /// Instantiates the event handler for when a CAN Message comes in and allows the user
            /// to prioritize the handling of messages.
            /// </summary>
            /// <param name="priority">Priority the messages should be handled at relative to other handlers.
            /// <seealso cref="CANComponentPriority"/></param>
            /// <param name="eventHandler">Function containing <seealso cref="RawCanMessageReceived"/> delegate.</param>
            public CANMessageOrderedInvocation(CANComponentPriority priority, RawCanMessageReceived eventHandler)
            {
                this.Priority       = priority;
                this.EventHandler   = eventHandler;
            }
        }
        #endregion
    }
}
