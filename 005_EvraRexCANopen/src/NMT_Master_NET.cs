using System;
using System.Runtime.InteropServices;

///
/// Interface wrapper class for NMT_Master
///
namespace EvraRex.CANopen
{

    ///
    /// C# Wrapper object for NMT_Master object.

    public class NMT_Master_NET : IDisposable
    {
        /// Node operational state callback function.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate CanOpenStatus NMTOperationalStateDelegate_CPP(void* obj, byte node_id, byte state);

        /// <summary>
        /// Holds the native callback object alive while registered; it is released before the
        /// native object is deleted.
        /// </summary>
        private GCHandle gch_nmtCallback;
        unsafe private NMTMaster* cpp_NMTMaster;
        NMTOperationalStateDelegate nmtOperationalStateDelegate_CS;
        Object nmtOperationalStateDelegateObject;
        NMT_Master_NET.NMTOperationalStateDelegate_CPP nmtOperationalStateDelegateCPP;

        ///
        /// Constructor
        ///
        public unsafe NMT_Master_NET()
        {
            cpp_NMTMaster = NativeMethods.new_NMTMaster();
        }

        /// <summary>
        /// Order matters: the handle is freed first, then the native object is torn down and its
        /// memory released, and the pointer is cleared so a second call does nothing.
        /// </summary>
        unsafe private void CleanupUnmanaged()
        {
            if (gch_nmtCallback.IsAllocated)
                gch_nmtCallback.Free();
            // The teardown call runs before delete so the native object can release its own
            // resources while its memory is still valid.
            if (cpp_NMTMaster != null) { Module1.el(cpp_NMTMaster); Module1.delete((void*)cpp_NMTMaster); }
            cpp_NMTMaster = null;
        }

        /// Hardware connect
        /// Port number
        /// Baud rate
        /// status
        public unsafe CanOpenStatus canHardwareConnect(int port, int btr)
        {
            // The port is narrowed to a byte and the bit rate reinterpreted as unsigned, so a port
            // above 255 wraps (256 becomes 0) and a negative rate becomes a large value.
            return (CanOpenStatus)Module1.ek(cpp_NMTMaster, (byte)port, (uint)btr);
        }

        /// Hardware disconnect
        /// status
        public unsafe CanOpenStatus canHardwareDisconnect()
        {
            // The master pointer is cast to the shared connection type; this relies on the native
            // master beginning with that connection part.
            return (CanOpenStatus)Module1.gt((CanConnection*)cpp_NMTMaster);
        }

        /// Canopen dispatcher performance
        /// sleepNoMessageFromCanInterface
        /// sleepProcessedCanInterface
        /// status
        public unsafe CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
        {
            // Both sleep values go to the native dispatcher unchanged.
            return (CanOpenStatus)Module1.gs((CanConnection*)cpp_NMTMaster, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
        }

        /// Node start
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeStart(Byte node_id)
        {
            return (CanOpenStatus)Module1.ej(cpp_NMTMaster, node_id);
        }

        /// Node stop
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeStop(Byte node_id)
        {
            return (CanOpenStatus)Module1.ei(cpp_NMTMaster, node_id);
        }

        /// Node preoperational
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodePreoperational(Byte node_id)
        {
            return (CanOpenStatus)Module1.eh(cpp_NMTMaster, node_id);
        }

        /// Node reset
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeReset(Byte node_id)
        {
            return (CanOpenStatus)Module1.eg(cpp_NMTMaster, node_id);
        }

        /// Node communication reset
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeResetCommunication(Byte node_id)
        {
            return (CanOpenStatus)Module1.ef(cpp_NMTMaster, node_id);
        }

        /// Node guard start
        /// Node ID
        /// Node life time in ms
        /// status
        public unsafe CanOpenStatus nodeGuardPollStart(Byte node_id, UInt32 node_life_time_ms)
        {
            // Guarding and heartbeat both report failures through the node state callback, as
            // states 5, 8 and 9.
            return (CanOpenStatus)Module1.ee(cpp_NMTMaster, node_id, node_life_time_ms);
        }

        /// Node guard stop
        /// Node ID
        /// status
        public unsafe CanOpenStatus nodeGuardPollStop(Byte node_id)
        {
            return (CanOpenStatus)Module1.ed(cpp_NMTMaster, node_id);
        }

        /// Heatbeat monitor start
        /// Node ID
        /// Hearbeat consumer time in ms
        /// status
        public unsafe CanOpenStatus heartbeatMonitorStart(Byte node_id, UInt32 heartbeat_consumer_time_ms)
        {
            return (CanOpenStatus)Module1.ec(cpp_NMTMaster, node_id, heartbeat_consumer_time_ms);
        }

        /// Heatbeat monitor stop
        /// Node ID
        /// status
        public unsafe CanOpenStatus heartbeatMonitorStop(Byte node_id)
        {
            return (CanOpenStatus)Module1.eb(cpp_NMTMaster, node_id);
        }

        /// Register node state change callback function
        /// Class to be returned in callback
        /// Callback function
        /// status
        public CanOpenStatus registerNodeStateCallback(NMTOperationalStateDelegate opStateDelegate, Object obj)
        {
            // Registration only stores the delegate and object; calling it again replaces both,
            // and a null delegate stops forwarding.
            nmtOperationalStateDelegateObject = obj;
            nmtOperationalStateDelegate_CS = opStateDelegate;

            return CanOpenStatus.CANOPEN_OK;

        }

        /// <summary>
        /// Entry point for native state changes; the native pointer argument is ignored and the
        /// stored object is passed instead.
        /// </summary>
        public unsafe CanOpenStatus NMTOperationalStateWrapperCPP(void* obj, Byte node_id, Byte state)
        {
            if (nmtOperationalStateDelegate_CS != null)
            {
                return nmtOperationalStateDelegate_CS(nmtOperationalStateDelegateObject, node_id, state);
            }
            // With no delegate registered the change is acknowledged as success.
            return CanOpenStatus.CANOPEN_OK;
        }

        /// <summary>
        /// Native memory is released only on explicit disposal; with no finalizer, an undisposed
        /// instance keeps its native object.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            if (disposing)
            {
                CleanupUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared, so this only keeps the pattern standard for subclasses.
            GC.SuppressFinalize(this);
        }


    }
}
