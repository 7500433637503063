using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen {
  
  /// <summary>
  /// SyncProducer_NET owns a native sync producer created in the constructor and released by
  /// Dispose.
  /// </summary>
  public unsafe class SyncProducer_NET : IDisposable {
    
    public SyncProducer_NET()
    {
        cpp_SyncProducer = new_SyncProducer();
    }

    //---* Destructor *
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (cpp_SyncProducer != null)
            {
                SyncProducer_destructor(cpp_SyncProducer);
                delete(cpp_SyncProducer);
            }
            cpp_SyncProducer = null;
        }
    }


    //---* Establish connection of type CAN Hardware *
    public CanOpenStatus canHardwareConnect(int port, int bitrate)
    {
        return (CanOpenStatus)canConnection_canHardwareConnect((CanConnection*)cpp_SyncProducer, (byte)port, (UInt32)bitrate);
    }

    //---* Disconnect the connection of type CAN Hardware *
    public CanOpenStatus canHardwareDisconnect()
    {
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*)cpp_SyncProducer);
    }

    //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
    public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
    {
        return (CanOpenStatus)canConnection_canDispatcherPerformance((CanConnection*) cpp_SyncProducer, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
    }
        
    //---* Setting the sync COBID out of default value *
    public CanOpenStatus setSyncCOBID(UInt32 id)
    {
      // Once disposed, the pointer is null, and this returns an internal state error instead of
      // calling into native code.
      if (cpp_SyncProducer == null) 
      {
        return CanOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
      }
      return (CanOpenStatus) SyncProducer_setSyncCOBID(cpp_SyncProducer, id); 
    }

    //---* Setting time between sync messages *
    public CanOpenStatus setTransmissionPeriodTime(UInt32 sync_period_time)
    {
      if (cpp_SyncProducer == null) 
      {
        return CanOpenStatus.CANOPEN_INTERNAL_STATE_ERROR;
      }
      // The native object is passed as a PeriodicTransmitter pointer, which assumes it can be used
      // as that base type.
      return  (CanOpenStatus) PeriodicTransmitter_setTransmissionPeriodTime((PeriodicTransmitter*) cpp_SyncProducer, sync_period_time);
    }

    //---* Start sending periodic Sync type messages over the CAN-bus *
    public CanOpenStatus startPeriodicTransmission([MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        // Unlike the setters, this has no null check, so after Dispose it passes a null pointer to
        // native code.
        return (CanOpenStatus) PeriodicTransmitter_startPeriodicTransmission((PeriodicTransmitter*) cpp_SyncProducer, enabled);
    }

        //---* Fields * {
    private unsafe SyncProducer* cpp_SyncProducer;
    
    //} 

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    }
}
