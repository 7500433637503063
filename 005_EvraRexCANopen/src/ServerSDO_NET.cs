/*
 * Wraps a native SDO server object in a disposable managed class. The constructor creates the
 * native object, and the connection, node-id and filter methods pass its pointer, some cast to
 * CanConnection*, to native functions. Three register methods store managed read, write and
 * get-attribute delegates, each paired with a context object. Native-facing delegate types
 * describe matching Cdecl signatures. Dispose(true) frees up to three GC handles, runs the native
 * destructor and delete, then nulls the pointer.
 */
using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen
{
    public unsafe class ServerSDO_NET : IDisposable 
    { 
      public ServerSDO_NET()
      {
        // Every later method passes this pointer, so it must stay valid until Dispose.
        cpp_ServerSDO = new_ServerSDO();
      }

      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
        {
          // Each handle is freed only if allocated, so unallocated handles are skipped and a
          // repeat Dispose does not free them twice.
          if (gch_readCallback.IsAllocated) { gch_readCallback.Free(); }
          if (gch_writeCallback.IsAllocated) { gch_writeCallback.Free(); }
          if (gch_getAttrCallback.IsAllocated) { gch_getAttrCallback.Free(); }
          if (cpp_ServerSDO != null) 
          { 
            ServerSDO_destructor(cpp_ServerSDO);  
            delete(cpp_ServerSDO); 
          }
          cpp_ServerSDO = null;
        }
      }
      //---* CAN HARDWARE Connection * {
      //---* Establish connection of type CAN Hardware *
      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        // In the default unchecked context the port is truncated to a byte and a negative bitrate
        // wraps to uint.
        return (CanOpenStatus) ServerSDO_canHardwareConnect(cpp_ServerSDO, (byte) port, (uint) bitrate);
      }

      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        return (CanOpenStatus) canConnection_canHardwareDisconnect((CanConnection*) cpp_ServerSDO);
      }

      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus) canConnection_canDispatcherPerformance((CanConnection*)cpp_ServerSDO, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }
      //---}

      //---* Typed method for ServerSDO * {

      //---* Setting of local node id of type Byte *
      public CanOpenStatus nodeSetId(byte node_id)
      {
        // The node id is forwarded unchanged, and the native status is cast to CanOpenStatus.
        return (CanOpenStatus) ServerSDO_nodeSetId(cpp_ServerSDO, node_id);
      }
      //---}

      //---* CAN Open feature * {
      //---* Open Filters for all incoming CAN messages * 
      public CanOpenStatus canOpenFilter()
      {
        return (CanOpenStatus) canConnection_canOpenFilter((CanConnection*) cpp_ServerSDO);
      }

      //---* Open filter for incoming ServerSDO consumption messages from one remote node only *
      public CanOpenStatus canSetNodeIDFilter(byte node_id)
      {
        // Two ids are opened per node. For node 0x10 they are 0x590 and 0x610. The native results
        // are ignored, so the method always returns OK.
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ServerSDO, 0x580u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ServerSDO, 0x600u + node_id);
        
        return CanOpenStatus.CANOPEN_OK;
      }

      //---* Close filters. By application policy no messages are allowed in
      public CanOpenStatus canCloseFilter()
      {
        return (CanOpenStatus) canConnection_canCloseFilter((CanConnection*) cpp_ServerSDO);
      }
      //---}
      
      //---* CMPC callback functions * {
      //---* Register callback delegates for use in canOpenbasic *
      public CanOpenStatus registerObjectReadCallback(SrvReadDelegate readDelegate, Object obj)
      {
        // Registration only stores the delegate and context object and always reports OK. A later
        // call replaces both.
        readObjectDelegate = readDelegate;
        readObjectDelegateObject = obj;
        return CanOpenStatus.CANOPEN_OK;
      }

      //---* Register writeObject callback delegate for use in CANopenBasic *
      public CanOpenStatus registerObjectWriteCallback(SrvWriteDelegate writeDelegate, Object obj)
      {
        writeObjectDelegate = writeDelegate;
        writeObjectDelegateObject = obj;
        return CanOpenStatus.CANOPEN_OK;
      }
      /// <summary>
      /// This follows the same store-and-replace pattern for the get-attributes delegate.
      /// </summary>
      public CanOpenStatus registerObjectGetAttributesCallback(SrvGetAttrDelegate getAttrDelegate, Object obj)
      {
        attribObjectDelegate = getAttrDelegate;
        attribObjectDelegateObject = obj;
        return CanOpenStatus.CANOPEN_OK;
      }
      //---}
      
      
      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus ServerReadDelegate(void* context, UInt16 object_index, byte sub_index, byte* buf, UInt32* valid, UInt32 buffer_size, UInt32* coerror_code);
      
      /// <summary>
      /// Here the write signature takes the data length as a plain value, while the read form takes
      /// valid and the error code through pointers.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus ServerWriteDelegate(void* context, UInt16 object_index, byte sub_index, byte* buf, UInt32 valid, UInt32* coErrorCode);
      
      /// <summary>
      /// Attribute flags are returned through a UInt16 pointer.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus ServerGetAttrDelegate(void* p, UInt16 object_index, byte sub_index, UInt16* flags);
      
      //--- * Fields * {
      private GCHandle gch_readCallback;

      private GCHandle gch_writeCallback;

      private GCHandle gch_getAttrCallback;

      private ServerSDO *cpp_ServerSDO;

      private ServerWriteDelegate srvWriteDelegate;

      private ServerReadDelegate srvReadDelegate;

      private ServerGetAttrDelegate srvGetAttrDelegate;

      /// <summary>
      /// Each delegate is kept next to the context object that was registered with it.
      /// </summary>
      private SrvReadDelegate readObjectDelegate = null;
      private Object readObjectDelegateObject = null;
      private SrvWriteDelegate writeObjectDelegate = null;
      private Object writeObjectDelegateObject = null;
      private SrvGetAttrDelegate attribObjectDelegate = null;
      private Object attribObjectDelegateObject = null;

      //--- }

      public void Dispose()
      {
        // Suppressing finalization is needed because all native release happens in Dispose(true).
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
