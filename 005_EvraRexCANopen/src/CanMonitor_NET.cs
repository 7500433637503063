/*
 * Wraps a native CAN monitor object in a disposable managed class. The constructor creates the
 * native object, and the connect, disconnect and dispatcher methods pass its pointer to native
 * functions, casting each native status to CanOpenStatus. registerCanReceiveCallback stores a
 * managed delegate and a context object. canReceiveCPP copies each frame's payload into a new
 * managed array and hands it to that delegate with the id and flags. Dispose(true) frees the
 * native object and clears the stored pointer and delegates.
 */
using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen
{
    public unsafe class CanMonitor_NET : IDisposable 
    {
      public CanMonitor_NET()
      {
        // Every later call passes this pointer, so it must stay valid until Dispose.
        cpp_CanMonitor = new_CanMonitor();
      }

      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
        {
          if (gch_receiveCallback.IsAllocated) { gch_receiveCallback.Free(); }
          if (cpp_CanMonitor != null) { canMonitor_destructor(cpp_CanMonitor);  delete(cpp_CanMonitor); }
          cpp_CanMonitor = null;
        
          can_receive_delegate = null;
          can_receive_delegate_object = null;
        }
      }

      //---* Establish connection of type CAN Hardware *
      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        // In the default unchecked context the port is truncated to a byte (port 300 becomes 44)
        // and a negative bitrate wraps to a large uint.
        return (CanOpenStatus)CanMonitor_NET_canHardwareConnect(cpp_CanMonitor, (byte)port, (uint)bitrate);
      }

      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        // The monitor pointer is cast to CanConnection* so the shared connection functions can act
        // on it.
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*)cpp_CanMonitor);
      }

      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus)canConnection_canDispatcherPerformance((CanConnection*)cpp_CanMonitor, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }

      /// <summary>
      /// This only stores the two values and always reports OK. A later call replaces them, and a
      /// null delegate makes canReceiveCPP return 0.
      /// </summary>
      public CanOpenStatus registerCanReceiveCallback(Object obj, CanReceiveDelegate can_receive_delegate)
      {
        this.can_receive_delegate = can_receive_delegate;
        can_receive_delegate_object = obj;
        return CanOpenStatus.CANOPEN_OK;
      }

      private canOpenStatus canReceiveCPP(void* context, UInt32 id, byte* data, byte dlc, UInt32 flags)
      {
          byte i = 0;
          byte[] _data;
          canOpenStatus ret = 0;
          if (can_receive_delegate != null)
          {
              // With dlc 8, data[0] through data[7] are copied. With dlc 0 the delegate gets an
              // empty array.
              _data = new byte[dlc];
              while (i < dlc)
              {
                  _data[i] = data[i];
                  i++;
              }
              // The managed result is cast back to the native status type. When no delegate is
              // set, ret stays 0.
              ret = (canOpenStatus) can_receive_delegate(can_receive_delegate_object, id, _data, dlc, flags);
          }
          return ret;
      }

      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus CanReceiveDelegate_CPP(void* context, UInt32 id, byte* data, byte dlc, UInt32 flags);

      //---* Fields * {
      private GCHandle gch_receiveCallback;

      private CanMonitor* cpp_CanMonitor;

      private CanReceiveDelegate_CPP can_receive_delegate_CPP = null;
      private CanReceiveDelegate can_receive_delegate = null;
      private Object can_receive_delegate_object = null;
      //--- }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
