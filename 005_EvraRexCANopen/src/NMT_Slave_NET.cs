/*
 * Wraps a native NMT slave object made by NativeMethods.new_NMTSlave, passing its pointer into
 * Module1 functions for connecting, dispatcher timing, node ID and local node state.
 * registerLocalNodeStateChangeCallback stores a managed delegate and a caller object. The private
 * wrapper hands a state to that delegate along with the stored object. When no delegate is stored,
 * it answers CANOPEN_OK. Dispose frees the GC handle if allocated, then destroys and frees the
 * native object.
 */
using System;
using System.Runtime.InteropServices;

///
/// Interface wrapper class for NMT_Slave
///
namespace EvraRex.CANopen
{

    ///
    /// C# Wrapper object for NMT_Slave object.

    public class NMT_Slave_NET : IDisposable
    {
        /// Local node state callback function.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate CanOpenStatus NMTLocalNodeOperationalStateDelegate_CPP(void* obj, byte state);

        /// <summary>
        /// Freed in cleanup only when IsAllocated reports true.
        /// </summary>
        private GCHandle gch_nmtCallback;
        unsafe private NMTSlave* cpp_NMTSlave;
        /// <summary>
        /// Set together with the object below by registerLocalNodeStateChangeCallback; each call
        /// replaces both, and passing null turns forwarding off.
        /// </summary>
        NMTLocalNodeOperationalStateDelegate nmtLocalNodeOperationalStateDelegate_CS;
        Object nmtLocalNodeOperationalStateDelegateObject;
        NMT_Slave_NET.NMTLocalNodeOperationalStateDelegate_CPP nmtLocalNodeOperationalStateDelegateCPP;

        ///
        /// Constructor
        ///
        public unsafe NMT_Slave_NET()
        {
            cpp_NMTSlave = NativeMethods.new_NMTSlave();
        }

        unsafe private void CleanupUnmanaged()
        {
            if (gch_nmtCallback.IsAllocated)
                gch_nmtCallback.Free();
            // The null check and the reset to null let Dispose run twice without deleting the
            // native object again.
            if (cpp_NMTSlave != null) { Module1.dx(cpp_NMTSlave); Module1.delete((void*)cpp_NMTSlave); }
            cpp_NMTSlave = null;
        }

        /// Hardware connect
        /// Port number
        /// Baud rate
        /// status
        public unsafe CanOpenStatus canHardwareConnect(int port, int btr)
        {
            // The casts wrap without checks: port 300 becomes byte 44.
            return (CanOpenStatus)Module1.dw(cpp_NMTSlave, (byte)port, (uint)btr);
        }

        /// Hardware disconnect
        /// status
        public unsafe CanOpenStatus canHardwareDisconnect()
        {
            return (CanOpenStatus)Module1.gt((CanConnection*)cpp_NMTSlave);
        }

        /// Canopen dispatcher performance
        /// sleepNoMessageFromCanInterface
        /// sleepProcessedCanInterface
        /// status
        public unsafe CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
        {
            return (CanOpenStatus)Module1.gs((CanConnection*)cpp_NMTSlave, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
        }

        /// Set node ID and start listening to CANopen messages
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeSetId(Byte node_id)
        {
            return (CanOpenStatus)Module1.dv(cpp_NMTSlave, node_id);
        }

        /// Set local NMT/node state
        /// state
        /// status
        public unsafe CanOpenStatus nodeSetState(Byte node_state)
        {
            return (CanOpenStatus)Module1.du(cpp_NMTSlave, node_state);
        }

        /// Register node state change callback function
        /// Class to be returned in callback
        /// Callback function
        /// status
        public CanOpenStatus registerLocalNodeStateChangeCallback(NMTLocalNodeOperationalStateDelegate localOperationalStateDelegate, Object obj)
        {
            nmtLocalNodeOperationalStateDelegateObject = obj;
            nmtLocalNodeOperationalStateDelegate_CS = localOperationalStateDelegate;

            return CanOpenStatus.CANOPEN_OK;

        }

        /// <summary>
        /// The native obj argument is ignored; the delegate receives the object stored at
        /// registration instead.
        /// </summary>
        unsafe private CanOpenStatus NMTLocalNodeOperationalStateWrapperCPP(void* obj, Byte state)
        {
            if (nmtLocalNodeOperationalStateDelegate_CS != null)
            {
                return nmtLocalNodeOperationalStateDelegate_CS(nmtLocalNodeOperationalStateDelegateObject, state);
            }
            return CanOpenStatus.CANOPEN_OK;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            // Nothing is released when disposing is false; Dispose() is the caller that passes
            // true.
            if (disposing)
            {
                CleanupUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so there is no finalizer work left for this object.
            GC.SuppressFinalize(this);
        }


    }
}
