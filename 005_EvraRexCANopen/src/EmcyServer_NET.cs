using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen {
    /// <summary>
    /// EmcyServer_NET receives emergency messages and hands each one to a single managed delegate.
    /// </summary>
    public unsafe class EmcyServer_NET : IDisposable {
      public EmcyServer_NET()
      {
        cpp_EmcyServer = new_EmcyServer();
      }

      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
        {
          // The callback handle is released before the native object it serves is destroyed.
          if (gch_emcyCallback.IsAllocated) { gch_emcyCallback.Free(); }
          if (cpp_EmcyServer != null) { EmcyServer_destructor(cpp_EmcyServer);  delete(cpp_EmcyServer); }
          cpp_EmcyServer = null;
        }
      }

      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        return (CanOpenStatus)EmcyServer_canHardwareConnect(cpp_EmcyServer, (byte) port, (uint) bitrate);
      }

      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*) cpp_EmcyServer);
      }

      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus) canConnection_canDispatcherPerformance((CanConnection*) cpp_EmcyServer, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }

      //---* Open Filters for all incoming CAN messages * 
      public CanOpenStatus canOpenFilter()
      {
        return (CanOpenStatus) canConnection_canOpenFilter((CanConnection*) cpp_EmcyServer);
      }

      //---* Open filter for one Emcy message from one remote node only *
      public CanOpenStatus canSetNodeIDFilter(byte node_id)
      {
        // The emergency filter ID is 0x80 plus the node id, so node 3 gives 0x83.
        return (CanOpenStatus) canConnection_canSetNodeIDFilter((CanConnection*) cpp_EmcyServer, 0x80u + node_id);
      }

      //---* Close filters. By application policy no messages are allowed in
      public CanOpenStatus canCloseFilter()
      {
        return (CanOpenStatus) canConnection_canCloseFilter((CanConnection*)cpp_EmcyServer);
      }

      /// <summary>
      /// This only stores the delegate and its context; a later call replaces the earlier
      /// registration.
      /// </summary>
      public CanOpenStatus registerEmcyServerMessageCallBack(Object obj, EmcyServerDelegate emcyServerDelegate)
      {
          emcy_server_delegate = emcyServerDelegate;
          emcy_server_delegate_object = obj;
          return CanOpenStatus.CANOPEN_OK;
      }

      private canOpenStatus emcyServerCallbackCPP(void* context, byte nodeId, ushort emcyErrorCode, byte errorRegister, byte* manufacturerSpecificErrorField)
      {
          byte i = 0;
          // The manufacturer field is always copied as exactly 5 bytes, so the native buffer must
          // hold at least 5.
          byte[] manufacturerSpecificErrorField_ =  new byte[5];

          //*** create a aray from unmanaged array. Equality of length must be of 5
          for (i = 0; i < 5; i++)
          {
              manufacturerSpecificErrorField_[i] = manufacturerSpecificErrorField[i];
          }
          // An emergency message that arrives before registration is acknowledged and dropped.
          EmcyServerDelegate handler = emcy_server_delegate;
          if (handler == null) { return (canOpenStatus)CanOpenStatus.CANOPEN_OK; }
          return (canOpenStatus)handler(emcy_server_delegate_object, nodeId, emcyErrorCode, errorRegister, manufacturerSpecificErrorField_);
      }

      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus EmcyServerDelegate_CPP(void* context, byte nodeId, ushort emcyErrorCode, byte errorRegister, byte* manufacturerSpecificErrorField);


      //--- * Fields * {
      private GCHandle gch_emcyCallback;

      private EmcyServer* cpp_EmcyServer;

      /// <summary>
      /// A field of the native-callable delegate type keeps that delegate reachable from native
      /// code.
      /// </summary>
      EmcyServerDelegate_CPP emcy_server_delegate_CPP;
      private EmcyServerDelegate emcy_server_delegate = null;
      private Object emcy_server_delegate_object = null;
      //--- }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
