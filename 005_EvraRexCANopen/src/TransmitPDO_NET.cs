using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen {
  
  /// <summary>
  /// TransmitPDO_NET owns a native PDO transmitter created in the constructor and released by
  /// Dispose.
  /// </summary>
  public unsafe class TransmitPDO_NET : IDisposable {
    
    public TransmitPDO_NET()
    {
        cpp_TransmitPDO = new_TransmitPDO();
    }
    
    //---* Destructor *
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (cpp_TransmitPDO != null)
            {
                TransmitPDO_destructor(cpp_TransmitPDO);
                delete(cpp_TransmitPDO);
            }
            cpp_TransmitPDO = null;
        }
    }

    //---* Establish connection of type CAN Hardware *
    public CanOpenStatus canHardwareConnect(int port, int bitrate)
    {
        return (CanOpenStatus) canConnection_canHardwareConnect((CanConnection*)cpp_TransmitPDO, (byte)port, (UInt32)bitrate);
    }
    
    //---* Disconnect the connection of type CAN Hardware *
    public CanOpenStatus canHardwareDisconnect()
    {
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*) cpp_TransmitPDO);
    }
    
    //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
    public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
    {
        return (CanOpenStatus) canConnection_canDispatcherPerformance((CanConnection*) cpp_TransmitPDO, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
    }
        
    //---* Transmit a PDO message *
    public CanOpenStatus transmit()
    {
        // The pointer is read into a local once, so the null check and the native call use the
        // same value.
        TransmitPDO* tmp_ptr = cpp_TransmitPDO;
        if (tmp_ptr == null) { return CanOpenStatus.CANOPEN_INTERNAL_STATE_ERROR; }
        return (CanOpenStatus) TransmitPDO_transmit(tmp_ptr);
    }

    //---* Set Periodic transmition mode is turned off and on. When turned off no messages are trasmitted periodically *
    public CanOpenStatus periodicTransmission([MarshalAs(UnmanagedType.U1)] bool value)
    {
        // This has no null check, so after Dispose it passes a null pointer to native code.
        return (CanOpenStatus) TransmitPDO_periodicTransmission(cpp_TransmitPDO, value);
    }

      //---* Fields * {
      private unsafe TransmitPDO* cpp_TransmitPDO;
      //} 

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
