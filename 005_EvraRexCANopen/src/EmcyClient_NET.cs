/*
 * Wraps a native emergency-client object in a disposable managed class. The constructor creates
 * the native object, and the connection and dispatcher methods pass its pointer, cast to
 * CanConnection*, to shared native functions. nodeSetId forwards the node id. Dispose(true) runs
 * the native destructor and delete, then nulls the pointer so a repeat call does nothing.
 */
using System;
using static EvraRex.CANopen.NativeMethods;

namespace EvraRex.CANopen {
  public unsafe class EmcyClient_NET : IDisposable {
     // allocate native resource
    public EmcyClient_NET()
    {
        cpp_EmcyClient = new_EmcyClient();
    }

    //---* Destructor *
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (cpp_EmcyClient != null)
            {
                EmcyClient_destructor(cpp_EmcyClient);
                delete(cpp_EmcyClient);
            }
            cpp_EmcyClient = null;
        }
    }
 

    //---* Establish connection of type CAN Hardware *
    public CanOpenStatus canHardwareConnect(int port, int bitrate)
    {
        // In the default unchecked context the port is truncated to a byte and a negative bitrate
        // wraps to uint.
        return (CanOpenStatus)canConnection_canHardwareConnect((CanConnection*)cpp_EmcyClient, (byte)port, (UInt32)bitrate);
    }

    //---* Disconnect the connection of type CAN Hardware *
    public CanOpenStatus canHardwareDisconnect()
    {
        return (CanOpenStatus)canConnection_canHardwareDisconnect((CanConnection*)cpp_EmcyClient);
    }

    //---* Set CanHardware dispatcher performance, sleeps in microseconds to yield to other blocking sockets *
    public CanOpenStatus canDispatcherPerformance(int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface)
    {
        return (CanOpenStatus)canConnection_canDispatcherPerformance((CanConnection*) cpp_EmcyClient, sleepNoMessageFromCanInterface, sleepProcessedCanInterface);
    }

    public CanOpenStatus nodeSetId(byte node_id)
    {
        return (CanOpenStatus)EmcyClient_nodeSetId(cpp_EmcyClient, node_id);
    }

    //---* Fields * {
    private unsafe EmcyClient* cpp_EmcyClient;
    //} 

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
  }
}
