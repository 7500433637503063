using System;
using System.Runtime.InteropServices;

///
/// Interface wrapper class for LSS_Master
///
namespace EvraRex.CANopen
{

    ///
    /// C# Wrapper object for LSS_Master object.

    public class LSS_Master_NET : IDisposable
    {
        unsafe private LSSMaster* cpp_LSSMaster;

        ///
        /// Constructor
        ///
        public unsafe LSS_Master_NET()
        {
            // Allocates 32 bytes of native memory and constructs the master in place, mirroring a
            // C++ new expression.
            LSSMaster* memory = (LSSMaster*)Module1.@new(32u);
            bool constructed = false;
            LSSMaster* instance;
            try
            {
                // A null allocation leaves the pointer null, so later calls reach the native
                // library with a null object.
                instance = memory != null ? Module1.ds(memory) : null;
                constructed = true;
            }
            finally
            {
                // If construction throws, the raw memory is released here; on success ownership
                // moves to the field.
                if (!constructed)
                    Module1.delete((void*)memory);
            }
            cpp_LSSMaster = instance;
        }

        unsafe private void CleanupUnmanaged()
        {
            // Destructs then frees; clearing the pointer makes a second dispose a no-op.
            if (cpp_LSSMaster != null) { Module1.dr(cpp_LSSMaster); Module1.delete((void*)cpp_LSSMaster); }
            cpp_LSSMaster = null;
        }

        /// Hardware connect
        /// Port number
        /// Baud rate
        /// status
        public unsafe CanOpenStatus canHardwareConnect(int port, int btr)
        {
            // Port is truncated to a byte and the bit rate reinterpreted as unsigned.
            return (CanOpenStatus)Module1.dq(cpp_LSSMaster, (byte)port, (uint)btr);
        }

        /// Hardware disconnect
        /// status
        public unsafe CanOpenStatus canHardwareDisconnect()
        {
            // Cast assumes the native master begins with the shared connection part.
            return (CanOpenStatus)Module1.gt((CanConnection*)cpp_LSSMaster);
        }

        /// Canopen dispatcher performance
        /// sleepNoMessageFromCanInterface
        /// sleepProcessedCanInterface
        /// status
        public unsafe CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
        {
            return (CanOpenStatus)Module1.gs((CanConnection*)cpp_LSSMaster, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
        }

        /// Switch mode global
        /// mode
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus switchModeGlobal(Byte mode)
        {
            return (CanOpenStatus)Module1.dp(cpp_LSSMaster, mode);
        }

        /// Switch mode selective, vendor ID
        /// vendorId
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus switchModeSelectiveVendorId(UInt32 vendorId)
        {
            // The four selective calls each send one identity value; order follows the caller's
            // sequence.
            return (CanOpenStatus)Module1.dn(cpp_LSSMaster, vendorId);
        }

        /// Switch mode selective, product code
        /// productCode
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus switchModeSelectiveProductCode(UInt32 productCode)
        {
            return (CanOpenStatus)Module1.dm(cpp_LSSMaster, productCode);
        }

        /// Switch mode selective, revision number
        /// revisionNumber
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus switchModeSelectiveRevisionNumber(UInt32 revisionNumber)
        {
            return (CanOpenStatus)Module1.dl(cpp_LSSMaster, revisionNumber);
        }

        /// Switch mode selective, serial number
        /// serialNumber
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus switchModeSelectiveSerialNumber(UInt32 serialNumber)
        {
            return (CanOpenStatus)Module1.dk(cpp_LSSMaster, serialNumber);
        }

        /// Activate bit timing parameters
        /// switchDelay
        /// CanOpenStatus.CANOPEN_OK - Operation successful
        /// Other values - Operation failed
        /// status
        public unsafe CanOpenStatus activateBitTimingParameters(UInt16 switchDelay)
        {
            // The switch delay is passed unchanged as a 16-bit value.
            return (CanOpenStatus)Module1.dh(cpp_LSSMaster, switchDelay);
        }


        /// <summary>
        /// Native memory is freed only when disposal is explicit.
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
            GC.SuppressFinalize(this);
        }


    }
}
