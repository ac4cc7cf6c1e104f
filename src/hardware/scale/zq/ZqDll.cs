/*
 * Declares the StdCall exports of the native SDK loaded from extend/scale; ZqScale uses
 * EB_Connect, EB_Disconnect, EB_SetZero, EB_ClearTare and EB_GetWeight2. String arguments marshal
 * as ANSI by default, and StringBuilder or byte[] parameters are caller buffers the native side
 * writes into.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace lorverel.hardware.scale.zq
{
    public class ZqDll
    {
        const string DLL_PATH = @"extend/scale/ZQEBSDK.dll";

        [DllImport(DLL_PATH, EntryPoint = "EB_Connect", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_Connect(string strPort, int nBaudrate);

        [DllImport(DLL_PATH, EntryPoint = "EB_Disconnect", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_Disconnect();

        [DllImport(DLL_PATH, EntryPoint = "EB_SetNetWeight", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_SetNetWeight();

        [DllImport(DLL_PATH, EntryPoint = "EB_SetZero", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_SetZero();

        [DllImport(DLL_PATH, EntryPoint = "EB_ClearTare", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_ClearTare();

        [DllImport(DLL_PATH, EntryPoint = "EB_SetTare", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_SetTare(double dTare);

        [DllImport(DLL_PATH, EntryPoint = "EB_SetAnimal", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_SetAnimal(int bOn);

        [DllImport(DLL_PATH, EntryPoint = "EB_SetStable", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_SetStable(int bOn);

        [DllImport(DLL_PATH, EntryPoint = "EB_GetWeight", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_GetWeight(byte[] pstrWeight, byte[] pstrTare);

        /// <summary>
        /// ZqScale reads weight text from the first seven characters of pstrWeight, treats bit 3
        /// (value 8) of a non-negative return as stable, and maps -1 to -3 to error codes.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "EB_GetWeight2", CallingConvention = CallingConvention.StdCall)]
        public static extern int EB_GetWeight2(StringBuilder pstrWeight, StringBuilder pstrTare);

        [DllImport(DLL_PATH, EntryPoint = "SendData", CallingConvention = CallingConvention.StdCall)]
        public static extern int SendData(byte[] psz, int nLen);

        [DllImport(DLL_PATH, EntryPoint = "ReadData", CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadData(byte[] psz, int nLen, int nTimeout);

        /// <summary>
        /// Shares the ReadData name but binds EB_GetParameter; a two-argument call reaches this
        /// export and a three-argument call reaches ReadData.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "EB_GetParameter", CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadData(byte[] pstrParam, int type);

    }
}
