using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen
{
    /// <summary>
    /// ClientSDO provides an implementation of the CANopen SDO client. SDO (Service Data Objects) provide a method of reading
    /// and writing device's parameters and configuration. The SDO have no real-time constraints and are typically used to 
    /// perform device configuration during the boot up procedure.
    /// </summary>
    public unsafe class ClientSDO_NET : IDisposable
    {
      /// <summary>
      /// The managed callback fields start empty, so no result is forwarded until a delegate is
      /// set.
      /// </summary>
      public ClientSDO_NET()
      {
        object_read_result_delegate_object = null;
        object_read_result_delegate = null;
        object_write_result_delegate_object = null;
        object_write_result_delegate = null;
        // The native object is created here and owned by this instance until Dispose releases it.
        cpp_ClientSDO = new_ClientSDO();
      }
      
      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        // Native teardown runs only on an explicit Dispose, since no finalizer calls
        // Dispose(false).
        if (disposing)
        {
          // Handles are freed before the native object is destroyed; IsAllocated guards against
          // freeing one that was never allocated.
          if (gch_readCallback.IsAllocated) { gch_readCallback.Free(); }
          if (gch_writeCallback.IsAllocated) { gch_writeCallback.Free(); }
          // The native destructor runs first and the memory is released after it; the pointer is
          // then cleared so a second Dispose does nothing.
          if (cpp_ClientSDO != null) { ClientSDO_destructor(cpp_ClientSDO);  delete(cpp_ClientSDO); }
          cpp_ClientSDO = null;
        }
      }
      
      //---* Establish connection of type CAN Hardware *
      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        // The port is narrowed to a byte and the bitrate to an unsigned value; a port above 255
        // wraps, so 256 becomes 0.
        return (CanOpenStatus) ClientSDO_canHardwareConnect(cpp_ClientSDO, (byte) port, (uint) bitrate);
      }
      
      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        // The native object is passed as a CanConnection pointer, which assumes it can be used as
        // that base connection.
        return (CanOpenStatus) canConnection_canHardwareDisconnect((CanConnection*) cpp_ClientSDO);
      }
      
      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus)canConnection_canDispatcherPerformance((CanConnection*) cpp_ClientSDO, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }
      
      //---* Connect to a remote Client *
      public CanOpenStatus connect(byte node_id)
      {
        return (CanOpenStatus) ClientSDO_connect(cpp_ClientSDO, node_id);
      }

      //---* unregister callbacks for writeObject and readObject results *
      public CanOpenStatus unregisterObjectReadWriteResultCallbacks()
      {
        // The managed delegates are cleared before the native call, so a result arriving
        // afterwards finds no delegate and is dropped.
        object_write_result_delegate = null;
        object_write_result_delegate_object = null;
        return (CanOpenStatus)ClientSDO_unregisterObjectReadWriteResultCallbacks( cpp_ClientSDO );
      }

      //--- * CanOpen timeout setters * {
      public void setNodeResponseTimeout(UInt32 timeout)
      {
        ClientSDO_setNodeResponseTimeout(cpp_ClientSDO, timeout);
      }

      public void setReadObjectTimeout(UInt32 timeout)
      {
        ClientSDO_setReadObjectTimeout(cpp_ClientSDO, timeout);
      }

      public void setWriteObjectTimeout(UInt32 timeout)
      {
        ClientSDO_setWriteObjectTimeout(cpp_ClientSDO, timeout);
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public bool isObjectReadResultCallbackEnabled()
      {
        return ClientSDO_isObjectReadResultCallbackEnabled(cpp_ClientSDO);
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public bool isObjectWriteResultCallbackEnabled()
      {
        return ClientSDO_isObjectWriteResultCallbackEnabled(cpp_ClientSDO);
      }
      //--- } * CanOpen timeout setters *

      
      //---* Open Filters for all incoming CAN messages * 
      public CanOpenStatus canOpenFilter()
      {
        return (CanOpenStatus)canConnection_canOpenFilter((CanConnection*)cpp_ClientSDO);
      }

      //---* Open filter for incoming Client consumption messages from one remote node only *
      public CanOpenStatus canSetNodeIDFilter(byte node_id)
      {
        // The SDO filter IDs are a base plus the node id; for node 5 they are 0x585 and 0x605. The
        // status of each call is discarded.
        canConnection_canSetNodeIDFilter((CanConnection*)cpp_ClientSDO, 0x580u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*)cpp_ClientSDO, 0x600u + node_id);
        
        // This always reports success, whatever the two filter calls returned.
        return CanOpenStatus.CANOPEN_OK;
      }

      //---* Close filters. By application policy no messages are allowed in
      public CanOpenStatus canCloseFilter()
      {
        return (CanOpenStatus)canConnection_canCloseFilter((CanConnection*)cpp_ClientSDO);
      }
      
      
      /// <summary>
      /// Native results are copied into the managed buffer before the application delegate is
      /// called, so the delegate never sees the native pointer.
      /// </summary>
      private void clientReadResultWrapperCallback(void* context, canOpenStatus status, byte node_id, ushort object_index, byte sub_index, byte* buffer, uint valid, uint co_error_code)
      {
          uint i = 0;
          // The copy length comes from valid, so applications_buffer must hold at least valid
          // bytes, or the indexing throws.
          while (i < valid)
          {
              applications_buffer[i] = buffer[i];
              i++;
          }
          if (object_read_result_delegate != null)
          {
            // The status is cast to the public enum, which relies on both enums sharing their
            // values.
            object_read_result_delegate(object_read_result_delegate_object, (CanOpenStatus)status, node_id, object_index, sub_index, applications_buffer, valid, co_error_code);
          }
      }
      
      private void clientWriteResultWrapperCallback(void* context, canOpenStatus status, byte node_id, ushort object_index, byte sub_index, uint co_error_code)
      {
          if (object_write_result_delegate != null)
          {
            object_write_result_delegate(object_write_result_delegate_object, (CanOpenStatus)status, node_id, object_index, sub_index, co_error_code);
          }
      }
      
      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate void ClientReadResultDelegate(void* context, canOpenStatus status, byte node_id, ushort object_index, byte sub_index, byte* buffer, uint valid, uint co_error_code);
      
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate void ClientWriteResultDelegate(void* context,canOpenStatus status, byte node_id, ushort object_index, byte sub_index, uint co_error_code);
      
      
      //--- * Fields * {
      private GCHandle gch_readCallback;
      private GCHandle gch_writeCallback;
      
      /// <summary>
      /// The native object is reached through this raw pointer, which is null once disposed.
      /// </summary>
      private ClientSDO *cpp_ClientSDO;
      private byte[] applications_buffer;
      
      /// <summary>
      /// Fields of the native-callable delegate type keep those delegates reachable, so the GC
      /// cannot collect a delegate that native code still calls.
      /// </summary>
      ClientWriteResultDelegate cliWriteResultDelegate;
      private CliWriteResultDelegate object_write_result_delegate = null;
      private object object_write_result_delegate_object = null;

      ClientReadResultDelegate cliReadResultDelegate;
      private CliReadResultDelegate object_read_result_delegate = null;
      private Object object_read_result_delegate_object = null;
      //--- }
      
      
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
