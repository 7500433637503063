/*
 * Loads a native CAN driver library at run time and binds each of its thirteen exported functions
 * to a typed delegate. It then exposes them through the ICanOpen methods, each of which forwards
 * its arguments and returns the native status. Initialize must succeed before the wrappers do
 * anything: each wrapper returns CANOPEN_ERROR_CAN_LAYER while its delegate is still null.
 * Initialize stops at the first export it cannot find, so exports bound earlier stay usable and
 * later ones stay null. An 8-byte unmanaged buffer, allocated when the object is created, is
 * reused by every CanPortRead call. Dispose or the finalizer frees both that buffer and the loaded
 * library.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using CommonToolLibrary.NativeMethodsInterface;

namespace CANOpenManager.Components.Interfaces
{
    /// <summary>
    /// Interfaance used to expose the native library methods.
    /// </summary>
    public class NativeLibraryInterop : ICanOpen , IDisposable
    {
        #region Constant Methods

        /// <summary>
        /// One calling convention is applied to every native delegate below. It has to agree with
        /// how the library exports its functions, or arguments and the stack are misread on each
        /// call.
        /// </summary>
        private const CallingConvention CALLINGCONV = CallingConvention.StdCall;

        #endregion

        #region Internal Native Methods

        /// <summary>
        /// Module handle returned by LoadLibrary in Initialize. It stays zero until a load
        /// succeeds, and Dispose passes it to FreeLibrary.
        /// </summary>
        IntPtr m_dllHandle = IntPtr.Zero;
        /// <summary>
        /// Allocated by the field initializer at construction, before Initialize runs. CanPortRead
        /// hands this pointer to the native read, which fills it, and the filled bytes are then
        /// copied into a managed array.
        /// </summary>
        IntPtr m_message = Marshal.AllocHGlobal(8);/*! May have to create a routine to allocate memory impacted sizes in the future with this structure.*/

        /// <summary>
        /// Every native function returns a 4-byte integer, which is marshaled straight into the
        /// CANOpenStatus enum. Native status numbers therefore map onto that enum's member values.
        /// </summary>
        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortBitrateSet([In]int handle, [In]BitRate bitrate);
        /// <summary>
        /// Like every delegate field here, this stays null until Initialize resolves the matching
        /// export. The wrapper methods test for null before calling.
        /// </summary>
        private ICanPortBitrateSet m_canPortBitrateSet = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortLibraryInit();
        private ICanPortLibraryInit m_canPortLibraryInit = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortOpen([In]int port, out int handle);
        private ICanPortOpen m_canPortOpen = null;        

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortClose([In]int handle);
        private ICanPortClose m_canPortClose = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortGoBusOn([In]int handle);
        private ICanPortGoBusOn m_canPortGoBusOn = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortGoBusOff([In]int handle);
        private ICanPortGoBusOff m_canPortGoBusOff = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortWrite
        (
            [In]int handle, 
            [In]int id,
            [In]byte[] msg,             // In msg[8] on CAN_MSG Structure
            [In]uint dlc, 
            [In]uint flags
        );
        private ICanPortWrite m_canPortWrite = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortRead
        (
            [In]int handle,
            out int id,
            [In, Out]IntPtr msg,        // In msg[8] on CAN_MSG Structure
            out uint dlc,
            out uint flags
        );
        private ICanPortRead m_canPortRead = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortSetReadHandle
        (
            [In]int handle,
            [In, Out]IntPtr waitHandle
        );
        /// <summary>
        /// Bound to the export named canPortSetReadHandle and called by CanSetReadEventHandle.
        /// </summary>
        private ICanPortSetReadHandle m_canPortSetReadCallback = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortEcho
        (
            [In]int handle,
            [In]bool enabled
        );
        private ICanPortEcho m_canPortEcho = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortOpenFilter
        (
            [In]int handle
        );
        private ICanPortOpenFilter m_canPortOpenFilter = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortSetNodeIDFilter
        (
            [In]int handle,
            [In]uint cobid
        );
        private ICanPortSetNodeIDFilter m_canPortSetNodeIDFilter = null;

        [UnmanagedFunctionPointer(CALLINGCONV)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate CANOpenStatus ICanPortCloseFilter
        (
            [In]int handle
        );
        private ICanPortCloseFilter m_canPortCloseFilter = null;

        #endregion

        #region Ctors / Dtors

        /// <summary>
        /// Private internal ctor only accessible by containing factory.
        /// </summary>
        internal NativeLibraryInterop() { }

        /// <summary>
        /// Releases the native buffer and library now, then suppresses the finalizer, since the
        /// finalizer would only repeat the same release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was not called, so the unmanaged buffer and the library are still
        /// released.
        /// </summary>
        ~NativeLibraryInterop()
        {
            Dispose(false);
        }

        bool m_disposedValue = false; // To detect redundant calls.
        /// <summary>
        /// The flag makes the release happen once, however many times Dispose and the finalizer
        /// run. Both the disposing and the finalizing paths free the same two unmanaged resources,
        /// because neither is a managed object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposedValue == false)
            {
                Marshal.FreeHGlobal(m_message);
                NativeMethods.FreeLibrary(m_dllHandle);
                m_disposedValue = true;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns CANOPEN_OK with an empty errorReport only after all thirteen exports are bound.
        /// Any failure returns CANOPEN_ERROR_CAN_LAYER, and errorReport then names the file or the
        /// missing export.
        /// </summary>
        public CANOpenStatus Initialize(string fileName, out string errorReport)
        {
            errorReport = String.Empty;
            // Adds the relative Components directory to the search path LoadLibrary uses. This
            // lets a bare file name resolve to a driver placed there.
            NativeMethods.SetDllDirectory(@".\Components");
            string methodName = String.Empty;
            m_dllHandle = NativeMethods.LoadLibrary(fileName);
            // A zero handle means the library could not be loaded. No export is looked up and
            // every delegate remains null.
            if (IntPtr.Zero == m_dllHandle)
            {
                errorReport = String.Format("Unable to locate provided file at {0}.", fileName);
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }

            // Every block from here on follows the same pattern: look up the export by its exact
            // name, stop with a report if the pointer is zero, and otherwise wrap the pointer in
            // its delegate. The report shows the module handle, not the missing function's
            // address.
            methodName = "canPortBitrateSet";
            IntPtr procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            // GetDelegateForFunctionPointer builds a managed delegate whose signature decides how
            // the arguments are marshaled on each call, so it must match the native function.
            m_canPortBitrateSet = (ICanPortBitrateSet)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortBitrateSet)
                );

            methodName = "canPortLibraryInit";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortLibraryInit = (ICanPortLibraryInit)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortLibraryInit)
                );

            methodName = "canPortOpen";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortOpen = (ICanPortOpen)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortOpen)
                );

            methodName = "canPortClose";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortClose = (ICanPortClose)Marshal.GetDelegateForFunctionPointer
               (
                   procPtr,
                   typeof(ICanPortClose)
               );

            methodName = "canPortGoBusOn";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortGoBusOn = (ICanPortGoBusOn)Marshal.GetDelegateForFunctionPointer
               (
                   procPtr,
                   typeof(ICanPortGoBusOn)
               );

            methodName = "canPortGoBusOff";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortGoBusOff = (ICanPortGoBusOff)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortGoBusOff)
                );

            methodName = "canPortWrite";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortWrite = (ICanPortWrite)Marshal.GetDelegateForFunctionPointer
               (
                   procPtr,
                   typeof(ICanPortWrite)
               );

            methodName = "canPortRead";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortRead = (ICanPortRead)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortRead)
                );

            // The export is looked up by this name even though the field it fills is named
            // m_canPortSetReadCallback.
            methodName = "canPortSetReadHandle";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortSetReadCallback = (ICanPortSetReadHandle)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortSetReadHandle)
                );

            methodName = "canPortEcho";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortEcho = (ICanPortEcho)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortEcho)
                );
            // A miss on this or a later export still leaves the eleven delegates bound above in
            // place. This call would then return failure, but the earlier wrappers keep working.
            methodName = "canPortOpenFilter";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortOpenFilter = (ICanPortOpenFilter)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortOpenFilter)
                );

            methodName = "canPortSetNodeIDFilter";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortSetNodeIDFilter = (ICanPortSetNodeIDFilter)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortSetNodeIDFilter)
                );

            methodName = "canPortCloseFilter";
            procPtr = NativeMethods.GetProcAddress(m_dllHandle, methodName);
            if (IntPtr.Zero == procPtr)
            {
                errorReport = String.Format
                        (
                            "Unable to link to method ({0}) at dll entry memory address {1}",
                            methodName,
                            m_dllHandle
                        );
                return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
            }
            m_canPortCloseFilter = (ICanPortCloseFilter)Marshal.GetDelegateForFunctionPointer
                (
                    procPtr,
                    typeof(ICanPortCloseFilter)
                );

            // Reaching this line means every delegate field is non-null.
            return CANOpenStatus.CANOPEN_OK;
        }

        #endregion

        #region ICanOpen Interface Implementation

        /// <summary>
        /// Every wrapper below has the same shape. It forwards to the bound delegate and returns
        /// its status, or returns CANOPEN_ERROR_CAN_LAYER when Initialize has not bound that
        /// export.
        /// </summary>
        public virtual CANOpenStatus CanPortBitrateSet(int handle, BitRate bitrate)
        {
            if (null != m_canPortBitrateSet)
            {
                return m_canPortBitrateSet(handle, bitrate);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortLibraryInit()
        {
            if (null != m_canPortLibraryInit)
            {
                return m_canPortLibraryInit();
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        /// <summary>
        /// handle is set to 0 first because an out parameter must be assigned before the fallback
        /// return. A caller that sees a failure status therefore reads 0.
        /// </summary>
        public virtual CANOpenStatus CanPortOpen(int port, out int handle)
        {
            handle = 0;
            if (null != m_canPortOpen)
            {
                return m_canPortOpen(port, out handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortClose(int handle)
        {
            if (null != m_canPortClose)
            {
                return m_canPortClose(handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortGoBusOn(int handle)
        {
            if (null != m_canPortGoBusOn)
            {
                return m_canPortGoBusOn(handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortGoBusOff(int handle)
        {
            if (null != m_canPortGoBusOff)
            {
                return m_canPortGoBusOff(handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        /// <summary>
        /// msg is marshaled as a pointer to the array's first byte for the duration of the call.
        /// dlc is passed alongside it, so the array length is not sent.
        /// </summary>
        public virtual CANOpenStatus CanPortWrite(int handle, int id, byte[] msg, UInt32 dlc, UInt32 flags)
        {
            if (null != m_canPortWrite)
            {
                return m_canPortWrite(handle, id, msg, dlc, flags);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        /// <summary>
        /// All out values are set to defaults first. On any failure, or when the export is not
        /// bound, the caller gets id 0, dlc 0, flags 0 and an empty array rather than null.
        /// </summary>
        public virtual CANOpenStatus CanPortRead(int handle, out int id, out byte[] msg, out UInt32 dlc, out UInt32 flags)
        {
            id = 0;
            msg = new byte[0];
            dlc = 0;
            flags = 0;
            if (null != m_canPortRead)
            {
                CANOpenStatus canOpenStatus;
                // The native read writes the payload into the shared m_message buffer, and it
                // reports the frame's id, length and flags through the out arguments.
                canOpenStatus = m_canPortRead(handle, out id, m_message, out dlc, out flags);
                // Bytes are copied only on CANOPEN_OK. For any other status msg stays the empty
                // array set above, while id, dlc and flags keep whatever the native call returned.
                if (CANOpenStatus.CANOPEN_OK == canOpenStatus)
                {
                    // The managed array is sized by the returned dlc. For example, dlc 3 creates a
                    // 3-byte array and copies the first 3 bytes of m_message into it.
                    msg = new byte[dlc];
                    Marshal.Copy(m_message, msg, 0, (int)dlc);
                }
                return canOpenStatus;
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        /// <summary>
        /// The caller's WaitHandle is handed to the native side as its raw handle.
        /// </summary>
        public virtual CANOpenStatus CanSetReadEventHandle(int handle, WaitHandle waitHandle)
        {
            if (null != m_canPortSetReadCallback)
            {
                // DangerousGetHandle returns the handle without taking a reference, so the
                // caller's WaitHandle object decides how long the handle stays valid. A null
                // waitHandle throws here, but only when the export is bound.
                IntPtr ptr = waitHandle.SafeWaitHandle.DangerousGetHandle();
                return m_canPortSetReadCallback(handle, ptr);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortEcho(int handle, bool enabled)
        {
            if (null != m_canPortEcho)
            {
                return m_canPortEcho(handle, enabled);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortOpenFilter(int handle)
        {
            if (null != m_canPortOpenFilter)
            {
                return m_canPortOpenFilter(handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        /// <summary>
        /// cobid is passed through unchanged, with no range check on the managed side.
        /// </summary>
        public virtual CANOpenStatus CanPortSetNodeIDFilter(int handle, UInt32 cobid)
        {
            if (null != m_canPortSetNodeIDFilter)
            {
                return m_canPortSetNodeIDFilter(handle, cobid);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        public virtual CANOpenStatus CanPortCloseFilter(int handle)
        {
            if (null != m_canPortCloseFilter)
            {
                return m_canPortCloseFilter(handle);
            }

            return CANOpenStatus.CANOPEN_ERROR_CAN_LAYER;
        }
        #endregion
    }
}
