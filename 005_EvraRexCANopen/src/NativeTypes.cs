///
/// The native library's types, as the wrappers see them: each wrapper holds a pointer to its
/// native object and hands it back to the library, which alone knows the object's layout.
///
namespace EvraRex.CANopen
{
    /// The native status codes; CanOpenStatus carries the same numbers, and the wrappers cast
    /// between the two.
    internal enum canOpenStatus { }

    /// The native adapter numbers; CanAdapter carries the same numbers.
    internal enum canAdapter { }

    /// The connection to the CAN hardware that every native object starts with.
    internal struct CanConnection { }

    /// The part of a sync producer that sends its message periodically.
    internal struct PeriodicTransmitter { }

    internal struct CanMonitor { }
    internal struct ClientSDO { }
    internal struct ServerSDO { }
    internal struct EmcyClient { }
    internal struct EmcyServer { }
    internal struct ReceivePDO { }
    internal struct TransmitPDO { }
    internal struct SyncProducer { }
    internal struct SyncServer { }
    internal struct NMTMaster { }
    internal struct NMTSlave { }
    internal struct LSSMaster { }
    internal struct LSSSlave { }
}
