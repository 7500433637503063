/*
 * Binds the native library's exported C functions for each CANopen object type, all with the Cdecl
 * convention. Every call takes the object pointer first, so the native objects live wholly in
 * unmanaged memory and a wrapper holds only the address. The canConnection_ calls take
 * CanConnection*, the part every object starts with, and the PeriodicTransmitter_ calls take the
 * periodic part of a sync producer. One such binding therefore serves several object types once
 * their pointer is cast.
 */
using System;
using System.Runtime.InteropServices;

namespace EvraRex.CANopen
{
    /// <summary>
    /// The native library's entry points that the wrappers call by name. Each returns a native
    /// status, which the wrappers cast to CanOpenStatus.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Module1 reads this constant as well. The DLL is found and bound on the first call to any
        /// entry, not when the class loads. A missing file therefore shows up at that call as
        /// DllNotFoundException, and a misspelt entry as EntryPointNotFoundException.
        /// </summary>
        internal const string Library = "evrarex.dll";

        //---* Objects: created by new_X, torn down by X_destructor, then freed by delete *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern CanMonitor* new_CanMonitor();
        /// <summary>
        /// Like new_CanMonitor above, each factory takes no arguments. Node ids, COB-IDs and the
        /// hardware port can only be given by the later calls that take the returned pointer.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern ClientSDO* new_ClientSDO();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern ServerSDO* new_ServerSDO();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern EmcyClient* new_EmcyClient();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern EmcyServer* new_EmcyServer();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern ReceivePDO* new_ReceivePDO();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern TransmitPDO* new_TransmitPDO();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern SyncProducer* new_SyncProducer();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern SyncServer* new_SyncServer();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern NMTMaster* new_NMTMaster();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern NMTSlave* new_NMTSlave();

        /// <summary>
        /// Entry names are matched against the exports exactly and case-sensitively, so spellings
        /// such as the lower-case c here must stay as they stand.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void canMonitor_destructor(CanMonitor* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ClientSDO_destructor(ClientSDO* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ServerSDO_destructor(ServerSDO* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void EmcyClient_destructor(EmcyClient* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void EmcyServer_destructor(EmcyServer* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ReceivePDO_destructor(ReceivePDO* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void TransmitPDO_destructor(TransmitPDO* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void SyncProducer_destructor(SyncProducer* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void SyncServer_destructor(SyncServer* p);
        /// <summary>
        /// Takes void*, so any typed object pointer converts implicitly. Once it returns, the
        /// pointer refers to freed memory and must not reach any other entry. Module1.delete binds
        /// the same export.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void delete(void* p);

        //---* CAN hardware connection *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus CanMonitor_NET_canHardwareConnect(CanMonitor* p, byte port, uint bitrate);
        /// <summary>
        /// Six object types have a typed connect entry of their own.
        /// canConnection_canHardwareConnect below takes the leading CanConnection part of any
        /// object. Port and bitrate are passed as they are, with no check on this side.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ClientSDO_canHardwareConnect(ClientSDO* p, byte port, uint bitrate);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ServerSDO_canHardwareConnect(ServerSDO* p, byte port, uint bitrate);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus EmcyServer_canHardwareConnect(EmcyServer* p, byte port, uint bitrate);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ReceivePDO_canHardwareConnect(ReceivePDO* p, byte port, uint bitrate);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus SyncServer_canHardwareConnect(SyncServer* p, byte port, uint bitrate);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canHardwareConnect(CanConnection* p, byte port, uint bitrate);
        /// <summary>
        /// Disconnect exists only in the CanConnection form, whichever entry made the connection.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canHardwareDisconnect(CanConnection* p);
        /// <summary>
        /// Both values travel as 32-bit ints unchanged, and nothing on this side checks their
        /// range.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canDispatcherPerformance(CanConnection* p, int sleepNoMessageFromCanInterface, int sleepProcessedCanInterface);

        //---* Receive filters *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canOpenFilter(CanConnection* p);
        /// <summary>
        /// The COB-ID travels as a full uint, so a 29-bit extended identifier fits as well as an
        /// 11-bit one.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canSetNodeIDFilter(CanConnection* p, uint cobid);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus canConnection_canCloseFilter(CanConnection* p);

        //---* SDO client *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ClientSDO_connect(ClientSDO* p, byte node_id);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ClientSDO_unregisterObjectReadWriteResultCallbacks(ClientSDO* p);
        /// <summary>
        /// These three setters return void, so no status reports whether the value was taken.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ClientSDO_setNodeResponseTimeout(ClientSDO* p, uint timeout);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ClientSDO_setReadObjectTimeout(ClientSDO* p, uint timeout);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void ClientSDO_setWriteObjectTimeout(ClientSDO* p, uint timeout);
        /// <summary>
        /// U1 reads the result as the single byte of a C++ bool. Without it the marshaller would
        /// read a four-byte Win32 BOOL and could take stray upper bytes for true.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal static extern bool ClientSDO_isObjectReadResultCallbackEnabled(ClientSDO* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] internal static extern bool ClientSDO_isObjectWriteResultCallbackEnabled(ClientSDO* p);

        //---* Node ids and COB-IDs *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ServerSDO_nodeSetId(ServerSDO* p, byte node_id);
        /// <summary>
        /// Node ids cross as one byte, and no range check happens on this side.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus EmcyClient_nodeSetId(EmcyClient* p, byte node_id);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ReceivePDO_setNodeID(ReceivePDO* p, byte node_id);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus SyncServer_setCobid(SyncServer* p, uint cobid);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus SyncProducer_setSyncCOBID(SyncProducer* p, uint cobid);

        //---* Transmission *
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ReceivePDO_requestPDO(ReceivePDO* p, uint cobid, byte dlc);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus TransmitPDO_transmit(TransmitPDO* p);
        /// <summary>
        /// The bool argument is likewise marshalled as one byte, so the native side gets 0 or 1
        /// rather than a four-byte BOOL.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus TransmitPDO_periodicTransmission(TransmitPDO* p, [MarshalAs(UnmanagedType.U1)] bool enabled);
        /// <summary>
        /// Takes the periodic part of a sync producer, a different pointer type from SyncProducer*,
        /// so a SyncProducer pointer needs a cast first. period_ms is milliseconds, as its name
        /// gives it.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus PeriodicTransmitter_setTransmissionPeriodTime(PeriodicTransmitter* p, uint period_ms);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus PeriodicTransmitter_startPeriodicTransmission(PeriodicTransmitter* p, [MarshalAs(UnmanagedType.U1)] bool enabled);
    }
}
