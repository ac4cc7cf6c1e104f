/*
 * Declares the native entry points of a card reader library as static P/Invoke methods. All of
 * them are loaded from one relative path and use the StdCall convention. The device functions take
 * the handle that rf_init returned, and ICReader treats a 0 return from rf_get_status and rf_card
 * as success. Buffer parameters are passed as arrays that the native side reads or writes, so
 * callers must allocate them at the needed size before each call.
 */
using System;
using System.Runtime.InteropServices;

namespace lorverel.hardware.reader
{
    public class ICReaderDll
    {
        public int icdev;
        /// <summary>
        /// Relative library path shared by every declaration below. If the file cannot be loaded,
        /// the first call to any of these methods throws DllNotFoundException.
        /// </summary>
        const string DLL_PATH = ("extend/mwrf32.dll");
        /*------------------Basic Function-------------------------------------------------*/
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int rf_init(Int16 port, Int64 baud);
        /// <summary>
        /// Closes the handle. ICReader calls it after a failed status check and then resets its own
        /// handle to -1.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_exit(int icdev);
        /// <summary>
        /// ICReader passes its handle and 25 as msec. Because SetLastError is true, the native
        /// error code can be read with Marshal.GetLastWin32Error after any of these calls.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_beep(int icdev, int msec);
        /// <summary>
        /// The native side writes into state. ICReader passes a 30-byte array and checks only the
        /// return value.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_get_status(int icdev, [MarshalAs(UnmanagedType.LPArray)] byte[] state);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_load_key(int icdev, int mode, int secnr, [MarshalAs(UnmanagedType.LPArray)] byte[] keybuff);
        /// <summary>
        /// Takes the same arguments as rf_load_key and differs only in the entry point it binds to.
        /// keybuff must be filled by the caller before the call.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_load_key_hex(int icdev, int mode, int secnr, [MarshalAs(UnmanagedType.LPArray)] byte[] keybuff);

        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 a_hex([MarshalAs(UnmanagedType.LPArray)] byte[] asc, [MarshalAs(UnmanagedType.LPArray)] byte[] hex, int len);
        /// <summary>
        /// a_hex and hex_a convert between two byte arrays over len units. ICReader calls hex_a
        /// with len 4 and sizes the output at twice that, 8 bytes.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 hex_a([MarshalAs(UnmanagedType.LPArray)] byte[] hex, [MarshalAs(UnmanagedType.LPArray)] byte[] asc, int len);


        /*-------------------Mifare1 Function---------------------------------------------*/
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_reset(int icdev, int msec);
        /// <summary>
        /// Unlike rf_card, rf_request, rf_anticoll and rf_select pass their results through out or
        /// value parameters marshalled as plain integers instead of filling a byte array.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_request(int icdev, int mode, out UInt16 tagtype);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_anticoll(int icdev, int bcnt, out UInt32 snr);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_select(int icdev, UInt32 snr, out byte size);
        /// <summary>
        /// Fills snr. ICReader passes mode 0 and a 5-byte array and reads only its first 4 bytes.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_card(int icdev, int mode, [MarshalAs(UnmanagedType.LPArray)] byte[] snr);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_authentication(int icdev, int mode, int secnr);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_authentication_2(int icdev, int mode, int keynr, int blocknr);
        /// <summary>
        /// databuff is a caller-allocated array passed by pointer, for reads and writes alike, so
        /// it must be at least as large as the library writes.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_read(int icdev, int blocknr, [MarshalAs(UnmanagedType.LPArray)] byte[] databuff);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_read_hex(int icdev, int blocknr, [MarshalAs(UnmanagedType.LPArray)] byte[] databuff);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_write_hex(int icdev, int blocknr, [MarshalAs(UnmanagedType.LPArray)] byte[] databuff);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_write(int icdev, int blocknr, [MarshalAs(UnmanagedType.LPArray)] byte[] databuff);
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_halt(int icdev);


        /* key B of Sector must not be 000000000000 before using this function */
        [DllImport(DLL_PATH, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_changeb3(int icdev, int sector, [MarshalAs(UnmanagedType.LPArray)] byte[] keya, int B0, int B1, int B2, int B3, int Bk, [MarshalAs(UnmanagedType.LPArray)] byte[] keyb);

    }

}
