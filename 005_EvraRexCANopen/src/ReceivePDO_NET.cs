/*
 * Wraps a native receive-PDO object in a disposable managed class. The constructor creates the
 * native object, and the connection, node-id, request and filter methods pass its pointer to
 * native functions. registerReceivePdoMessageCallBack stores a managed delegate and context
 * object. receivePdoCPP copies each incoming payload into a managed array and forwards it with the
 * COB-ID. Dispose(true) frees the native object once and nulls the pointer.
 */
using System;
using System.Runtime.InteropServices;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen
{
    public unsafe class ReceivePDO_NET : IDisposable 
    {
      public ReceivePDO_NET()
      {
        // All later calls pass this pointer, so it must stay valid until Dispose.
        cpp_ReceivePDO = new_ReceivePDO();
      }

      //---* Destructor *
      protected virtual void Dispose(bool disposing)
      {
        if (disposing)
        {
          if (gch_receiveCallback.IsAllocated) { gch_receiveCallback.Free(); }
          if (cpp_ReceivePDO != null) { ReceivePDO_destructor(cpp_ReceivePDO);  delete(cpp_ReceivePDO); }
          cpp_ReceivePDO = null;
        }
      }
      public CanOpenStatus canHardwareConnect(int port, int bitrate)
      {
        // In the default unchecked context the port is truncated to a byte (300 becomes 44) and a
        // negative bitrate wraps to uint.
        return (CanOpenStatus) ReceivePDO_canHardwareConnect(cpp_ReceivePDO, (byte) port, (uint) bitrate);
      }

      //---* Disconnect the connection of type CAN Hardware *
      public CanOpenStatus canHardwareDisconnect()
      {
        return (CanOpenStatus) canConnection_canHardwareDisconnect((CanConnection*) cpp_ReceivePDO);
      }

      //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
      public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
      {
        return (CanOpenStatus)canConnection_canDispatcherPerformance((CanConnection*) cpp_ReceivePDO, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
      }

      public CanOpenStatus registerReceivePdoMessageCallBack(Object obj, ReceivePdoDelegate receivePdoDelegate)
      {
          // A later call replaces both the delegate and its context object. The method always
          // reports OK.
          receive_pdo_delegate = receivePdoDelegate;
          receive_pdo_delegate_object = obj;
          return CanOpenStatus.CANOPEN_OK;
      }

      public CanOpenStatus setNodeID(byte nodeID)
      {
        return (CanOpenStatus) ReceivePDO_setNodeID(cpp_ReceivePDO, nodeID);
      }

      public CanOpenStatus requestPDO(UInt32 cobid, byte dlc)
      {
        // The COB-ID and dlc are passed unchanged to the native request.
        return (CanOpenStatus) ReceivePDO_requestPDO(cpp_ReceivePDO, cobid,  dlc);
      }

      //---* Open Filters for all incoming CAN messages * 
      public CanOpenStatus canOpenFilter()
      {
        return (CanOpenStatus) canConnection_canOpenFilter((CanConnection*) cpp_ReceivePDO);
      }

      //---* Open filter for incoming RPDO consumption messages from one remote node only *
      public CanOpenStatus canSetNodeIDFilter(byte node_id)
      {
        // Eight ids are opened, one per base from 0x180 to 0x500 in steps of 0x80. For node 5 they
        // are 0x185, 0x205, 0x285, 0x305, 0x385, 0x405, 0x485 and 0x505. The native results are
        // ignored, so the method always returns OK.
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x180u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x200u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x280u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x300u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x380u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x400u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x480u + node_id);
        canConnection_canSetNodeIDFilter((CanConnection*) cpp_ReceivePDO, 0x500u + node_id);
        
        return CanOpenStatus.CANOPEN_OK;
      }

      //---* Close filters. By application policy no messages are allowed in
      public CanOpenStatus canCloseFilter()
      {
        return (CanOpenStatus) canConnection_canCloseFilter((CanConnection*) cpp_ReceivePDO);
      }

      private canOpenStatus receivePdoCPP(void* context, UInt32 id, byte* data, byte dlc)
      {
        byte i = 0;
        // The array is sized before the null check, so it is allocated even when the payload is
        // dropped.
        byte[] _data = new byte[dlc];

        if (receive_pdo_delegate == null)
        {
            // With no delegate registered, the frame is dropped and 0 is returned.
            return 0;
        }
        else
        {
            // With dlc 8, data[0] through data[7] are copied. With dlc 0 the delegate receives an
            // empty array.
            while (i < dlc)
            {
                _data[i] = data[i];
                i++;
            }
            // The managed result is cast back to the native status type.
            return (canOpenStatus) receive_pdo_delegate(receive_pdo_delegate_object, id, _data, dlc);
        }
      }
      
      //---* Delegates *
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate canOpenStatus ReceivePdoDelegate_CPP(void* context, UInt32 cobid, byte* data, byte len);
      
      
      //--- * Fields * {
      private GCHandle gch_receiveCallback;

      private ReceivePDO *cpp_ReceivePDO;

      ReceivePdoDelegate_CPP receive_pdo_delegate_CPP;
      private ReceivePdoDelegate receive_pdo_delegate = null;
      private Object receive_pdo_delegate_object = null;
      //--- }


      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }
}
