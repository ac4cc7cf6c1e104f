/*
 * Declares the native entry points of a 32-bit weight protocol library loaded from the relative
 * extend\scale folder; each byte buffer is passed as ref to its first element, so the native code
 * reads from or writes into the caller's array.
 */
using System.Runtime.InteropServices;

namespace lorverel.hardware.scale.qh
{
    public class QhDll
    {
        private const string DllPath = @"extend\scale\QiHuaWeightProtocalDll_32bit.dll";

        [DllImport(DllPath, EntryPoint = "initLib")]
        public static extern int initLib(int protocalType);

        [DllImport(DllPath, EntryPoint = "getLibVersion")]
        public static extern void getLibVersion(ref byte str);

        [DllImport(DllPath, EntryPoint = "getKeyTare")]
        public static extern int getKeyTare(ref byte b, int length);

        [DllImport(DllPath, EntryPoint = "getKeyZero")]
        public static extern int getKeyZero(ref byte b, int length);

        [DllImport(DllPath, EntryPoint = "getKeyClearTare")]
        public static extern int getKeyClearTare(ref byte b, int length);

        [DllImport(DllPath, EntryPoint = "paraseWeight")]
        public static extern int paraseWeight(ref byte data, int length, ref byte result);
    }
}
