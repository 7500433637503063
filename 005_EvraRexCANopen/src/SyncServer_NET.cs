/*
 * Wraps a native sync-server object in a disposable managed class. The constructor creates the
 * native object, and the connection and COB-ID methods pass its pointer to native functions.
 * registerSyncMessageCallBack stores a managed delegate and context object. syncServerCallbackCPP
 * forwards each sync event to that delegate and casts its result to the native status type.
 * Dispose(true) frees the GC handle if allocated, releases the native object once and nulls the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen {
    
    public unsafe class SyncServer_NET : IDisposable {

      public SyncServer_NET()
      {
        // All later calls pass this pointer, so it must stay valid until Dispose.
        cpp_SyncServer = new_SyncServer();
      }

      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
        {
          if (gch_syncCallback.IsAllocated) { gch_syncCallback.Free(); }
          if (cpp_SyncServer != null) { SyncServer_destructor(cpp_SyncServer);  delete(cpp_SyncServer); }
          cpp_SyncServer = null;
        }
      }

      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        // In the default unchecked context the port is truncated to a byte and a negative bitrate
        // wraps to uint.
        return (CanOpenStatus)SyncServer_canHardwareConnect(cpp_SyncServer, (byte)port, (uint)bitrate);
      }

      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*) cpp_SyncServer);
      }

      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus) canConnection_canDispatcherPerformance((CanConnection*) cpp_SyncServer, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }

      /// <summary>
      /// A later call replaces both stored values, and passing a null delegate makes each sync
      /// return 0.
      /// </summary>
      public CanOpenStatus registerSyncMessageCallBack(Object obj, SyncServerDelegate syncServerDelegate)
      {
          sync_server_delegate = syncServerDelegate;
          sync_server_delegate_object = obj;
          return CanOpenStatus.CANOPEN_OK;
      }

      /// <summary>
      /// The COB-ID is passed through unchanged.
      /// </summary>
      public CanOpenStatus setCobid(UInt32 cobid)
      {
        return (CanOpenStatus) SyncServer_setCobid(cpp_SyncServer, cobid);
      }

      private canOpenStatus syncServerCallbackCPP(void* context)
      {
          if (sync_server_delegate == null)
          {
              // A sync message that arrives before registration is dropped and 0 is returned.
              return 0;
          }
          // Only the registered context object is passed on; the native context pointer is not
          // forwarded.
          return (canOpenStatus)sync_server_delegate(sync_server_delegate_object);
      }

      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus SyncServerDelegate_CPP(void* context);
      
      //--- * Fields * {
      private GCHandle gch_syncCallback;

      private SyncServer *cpp_SyncServer;

      SyncServerDelegate_CPP sync_server_delegate_CPP;
      private SyncServerDelegate sync_server_delegate = null;
      private Object sync_server_delegate_object = null;
      //--- }


      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
