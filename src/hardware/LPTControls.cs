/*
 * Writes raw bytes or encoded text to a parallel port through the Win32 CreateFile, WriteFile and
 * CloseHandle calls. A caller constructs it with a port name, calls Open to get a handle, writes
 * with Write or WriteBt, then calls Close. The handle is kept in iHandle, and both write methods
 * check it against -1, the value CreateFile returns on failure. Text is turned into bytes with
 * Global.TICKET_ENCODING before it is written.
 */
using System;
using System.Runtime.InteropServices;
using Global = lorverel.@global.Global;

namespace lorverel.hardware 
{
    public class LPTControls
    {
        /// <summary>
        /// 结构体变量
        /// </summary>
        private struct OVERLAPPED
        {
            /// <summary>
            /// These fields follow the Win32 OVERLAPPED layout that WriteFile takes by reference;
            /// WriteBt always passes a default instance.
            /// </summary>
            private int Internal;
            private int InternalHigh;
            private int Offset;
            private int OffSetHigh;
            private int hEvent;
        } 


        /// <summary>
        /// 打开一个文件
        /// </summary>
        /// <returns>返回文件描述符</returns>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        static extern int CreateFile(
                string lpFileName,
                uint dwDesiredAccess,
                int dwShareMode,
                int lpSecurityAttributes,
                int dwCreationDisposition,
                int dwFlagsAndAttributes,
                int hTemplateFile
                );

        [DllImport("kernel32.dll", EntryPoint = "WriteFile")]
        static extern bool WriteFile(
                int hFile,
                byte[] lpBuffer,
                int nNumberOfBytesToWrite,
                ref int lpNumberOfBytesWritten,
                ref OVERLAPPED lpOverlapped
                );

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        static extern bool CloseHandle(
                        int hObject      // handle to object
                    );


        /// <summary>
        /// Holds the handle from Open. It is 0 before Open runs and -1 after a failed open.
        /// </summary>
        private int iHandle;//文件句柄
        private string port = "lpt1";
        

        public LPTControls(string port = "lpt1")
        {
            this.port = port;
        }
        /// <summary>
        /// 打开端口
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // Opens for writing only (GENERIC_WRITE, 0x40000000), with share mode 0 and
            // OPEN_EXISTING (3). The port must already exist, and the open fails while another
            // handle holds it.
            iHandle = CreateFile(
                port,
                0x40000000,
                0,
                0,
                3,
                0,
                0
                );
            if (iHandle != -1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 写字符，编码使用Global中的TICKET_ENCODING
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool Write(string text)
        {
            // The bytes depend on the shared ticket encoding; the byte overload then throws if the
            // handle is -1.
            return Write(Global.TICKET_ENCODING.GetBytes(text));
        }

        /// <summary>
        ///  写入字节
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool Write(byte[] bytes)
        {
            if (iHandle != -1)
            {
                var result = WriteBt(bytes);
                return result;
            }
            else
            {
                throw new Exception("端口未打开!");
            }
        }


        public bool WriteBt(byte[] mybyte)
        {
            if (iHandle != -1)
            {
                int i = 0;
                OVERLAPPED lpOverlapped = default(OVERLAPPED);
                // Writes the whole buffer in one synchronous call. The bytes-written count in i is
                // discarded, so the result is only WriteFile's success flag.
                return WriteFile(iHandle, mybyte, mybyte.Length, ref i, ref lpOverlapped);
            }
            else
            {
                throw new Exception("端口未打开!");
            }
        }
        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Returns CloseHandle's success flag; iHandle keeps its old value afterwards.
            return CloseHandle(iHandle);
        }
    }
}
