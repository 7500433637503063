using CANOpenManager;
using System;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Represents a delegate called whenever a message is received.
    /// </summary>
    public delegate CANOpenStatus RawCanMessageReceived(Int32 id, byte[] data, uint dlc, CANMessageType flags, UInt64 timestamp);
}
