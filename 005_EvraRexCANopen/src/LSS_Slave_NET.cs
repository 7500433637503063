/*
 * Wraps a native LSS slave object in a disposable managed class: the constructor takes a 92-byte
 * block from Module1.@new, builds the instance in it with Module1.df and keeps the resulting
 * pointer. Each public method passes that pointer, cast to CanConnection* for the disconnect and
 * dispatcher calls, into a Module1 function and returns the result cast to CanOpenStatus, except
 * setDeviceParameters, which returns nothing. Dispose destroys and frees the native object and
 * clears the pointer.
 */
using System;
using System.Runtime.InteropServices;

///
/// Interface wrapper class for LSS_Slave
///
namespace EvraRex.CANopen
{

    ///
    /// C# Wrapper object for LSS_Slave object.

    public class LSS_Slave_NET : IDisposable
    {
        unsafe private LSSSlave* cpp_LSSSlave;

        ///
        /// Constructor
        ///
        public unsafe LSS_Slave_NET()
        {
            LSSSlave* memory = (LSSSlave*)Module1.@new(92u);
            // The block is freed here only if the construction step throws; on success this object
            // owns it through cpp_LSSSlave.
            bool constructed = false;
            LSSSlave* instance;
            try
            {
                // A null block skips construction, so the stored pointer stays null.
                instance = memory != null ? Module1.df(memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    Module1.delete((void*)memory);
            }
            cpp_LSSSlave = instance;
        }

        unsafe private void CleanupUnmanaged()
        {
            // The null check plus the reset below let Dispose run twice without freeing the same
            // block again.
            if (cpp_LSSSlave != null) { Module1.de(cpp_LSSSlave); Module1.delete((void*)cpp_LSSSlave); }
            cpp_LSSSlave = null;
        }

        /// Hardware connect
        /// Port number
        /// Baud rate
        /// status
        public unsafe CanOpenStatus canHardwareConnect(int port, int btr)
        {
            // The casts wrap silently: port 257 becomes byte 1, and btr -1 becomes uint
            // 4294967295.
            return (CanOpenStatus)Module1.dd(cpp_LSSSlave, (byte)port, (uint)btr);
        }

        /// Hardware disconnect
        /// status
        public unsafe CanOpenStatus canHardwareDisconnect()
        {
            return (CanOpenStatus)Module1.gt((CanConnection*)cpp_LSSSlave);
        }

        /// Canopen dispatcher performance
        /// sleepNoMessageFromCanInterface
        /// sleepProcessedCanInterface
        /// status
        public unsafe CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
        {
            return (CanOpenStatus)Module1.gs((CanConnection*)cpp_LSSSlave, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
        }

        /// Set device parameters
        /// vendorId
        /// productCode
        /// revisionNumber
        /// serialNumber
        public unsafe void setDeviceParameters(UInt32 vendorId, UInt32 productCode, UInt32 revisionNumber, UInt32 serialNumber)
        {
            Module1.dc(cpp_LSSSlave, vendorId, productCode, revisionNumber, serialNumber);
        }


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
            GC.SuppressFinalize(this);
        }


    }
}
