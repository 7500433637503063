/*
 * Declares more P/Invoke bindings into the same native DLL as NativeMethods, each with the Cdecl
 * convention and named as the library exports it. Apart from raw allocation and release, the
 * entries group by the native pointer type they take: the shared CanConnection part, LSSMaster,
 * LSSSlave, NMTMaster and NMTSlave. 23 of the 33 return the native canOpenStatus. The pointer
 * types are empty structs, so a caller can only pass pointers it got from the library back into
 * it; reading or writing through them from C# means nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace EvraRex.CANopen
{
    /// <summary>
    /// The native library's module-level entry points, under the names the library exports them
    /// by. The LSS objects are allocated with @new and built in place; delete frees any object.
    /// </summary>
    internal static unsafe class Module1
    {
        /// <summary>
        /// Taken from NativeMethods rather than written as a second literal, so both classes always
        /// load the same DLL and a rename changes one line.
        /// </summary>
        private const string Library = NativeMethods.Library;

        /// <summary>
        /// canAdapter has the default int underlying type, so the adapter number crosses as a
        /// 32-bit value. Passing a CanAdapter needs a cast, which keeps the number unchanged.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void setAdapter(canAdapter adapter);
        /// <summary>
        /// new is a C# keyword: the @ prefix lets it serve as the method name, and EntryPoint
        /// spells the export explicitly. size is a byte count, and the untyped result must be cast
        /// to the object's pointer type before the calls below accept it.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, EntryPoint = "new")] internal static extern void* @new(uint size);
        /// <summary>
        /// C# converts any typed pointer to void* implicitly, so this one binding takes an LSS, NMT
        /// or any other object pointer without a cast. NativeMethods.delete binds the same export.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void delete(void* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus gt(CanConnection* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus gs(CanConnection* p, int a, int b);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern LSSMaster* ds(LSSMaster* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void dr(LSSMaster* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dq(LSSMaster* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dp(LSSMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dn(LSSMaster* p, uint a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dm(LSSMaster* p, uint a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dl(LSSMaster* p, uint a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dk(LSSMaster* p, uint a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dh(LSSMaster* p, ushort a);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern LSSSlave* df(LSSSlave* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void de(LSSSlave* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dd(LSSSlave* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void dc(LSSSlave* p, uint a, uint b, uint c, uint d);

        /// <summary>
        /// NativeMethods declares new_NMTMaster and new_NMTSlave, which return pointers of the
        /// types these entries and the NMTSlave group below take.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void el(NMTMaster* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ek(NMTMaster* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ej(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ei(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus eh(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus eg(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ef(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ee(NMTMaster* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ed(NMTMaster* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus ec(NMTMaster* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus eb(NMTMaster* p, byte a);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void dx(NMTSlave* p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dw(NMTSlave* p, byte a, uint b);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus dv(NMTSlave* p, byte a);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern canOpenStatus du(NMTSlave* p, byte a);
    }
}
