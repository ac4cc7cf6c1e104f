/*
 * Drives a scale through the native SensorDll library and reports weights to a listener. open
 * registers DisplayIS1Info as the library's IS1INFO callback, opens the port at 9600 baud and
 * starts a 200 ms timer. Because the local djChecked is false, each tick only clears canInvoke,
 * which lets the next native callback through, so pushed readings are handled at most once per
 * tick. ActiveAcquirementWeight parses __GetWeight's comma-separated text instead, and both paths
 * treat "S" as keep and "U" as floating. tare and zero send the library's commands for instrument
 * ID "1", and DllClass holds the P/Invoke declarations and callback delegate types.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.scale.dj
{
    /// <summary>
    /// 顶尖秤
    /// </summary>
    public class DjScale : Scale
    { 
        /// <summary>
        /// 秤参数接收结构
        /// </summary>
        private DllClass.SensorInfo sendorinfo;

        /// <summary>
        /// IS1接收信息
        /// </summary>
        private DllClass.IS1Info is1Info; 
        /// <summary>
        /// While set, callbacks and polls are consumed without reporting anything to the listener.
        /// </summary>
        private bool mPause;
        private Timer staTimer;
        /// <summary>
        /// True only when __Open returned true; close clears it.
        /// </summary>
        private bool mIsOpen;
        private ScaleWeighListener mListener;
        /// <summary>
        /// Stability of the last reading that was processed.
        /// </summary>
        private bool mIsKeep;

        public void open()
        {
            // The delegate is kept in a field so it stays referenced while the native library
            // holds it as a callback; otherwise the garbage collector could reclaim it while
            // native code still calls it.
            is1Info = this.DisplayIS1Info;
            bool djChecked = false;
            // djChecked is false at this point, so registration always runs; a failure is logged
            // and open goes on to open the port.
            if (!djChecked)
            {
                //注册回调  
                try
                {
                    DllClass.__SetCallBackFunc("IS1INFO", is1Info);
                }
                catch (Exception e)
                {

                    LogHelper.Error("顶尖秤回调函数初始化失败");
                }
            }

            //打开秤的通讯口，COM1为RS232口，DeviceID为USB ID，  
            //传入空字符,本工具会自动挨个寻找,当前有效的设备 
            string commPort = GlobalSetting.Get().DeviceSetting.ScalePort;
            // An empty port setting falls back to COM1. Any exception from __Open is logged and
            // leaves mIsOpen false, so no timer starts.
            if (commPort.IsEmpty()) commPort = "COM1";
            try
            {
                mIsOpen = DllClass.__Open(commPort, GetBaudRate());
            }
            catch (Exception e)
            {
                LogHelper.Error("顶尖秤打开失败");
            }
            LogHelper.Info(string.Format("顶尖秤Open：{0}", mIsOpen));
            if (mIsOpen)
            {
                staTimer?.Stop();
                staTimer = new Timer(200);
                staTimer.Elapsed += (o, e) =>
                 { 
                     // With djChecked false the tick never polls. It only resets canInvoke, which
                     // reopens the gate for one native callback.
                     if (djChecked) ActiveAcquirementWeight();
                     else canInvoke = false;
                 };
                staTimer.Start();
            }
            else
            {
                LogHelper.Warn("顶尖秤打开失败");
            }

        }
         
        // ------------------------------------

        private int GetBaudRate()
        {
            // Fixed at 9600; no setting is read.
            return 9600;
        }

        public void openCashBox()
        {
        }

        public void close()
        {
            mIsOpen = false;
            staTimer?.Stop();
            // The timer stops first, then the native connection is closed.
            DllClass.__Close();
        }

        public void reset()
        {
        }

        public void destroy()
        {
            close();
            // The listener is dropped after closing, so later callbacks report to no one.
            mListener = null;
        }

        public void pause()
        {
            mPause = true;
        }

        public void @continue()
        {
            mPause = false;
        }

        public void setListener(ScaleWeighListener listener)
        {
            mListener = listener;
        }

        public void tare()
        {
            // The library's boolean result is discarded, so a failed tare is not reported.
            DllClass.__Tare("1");
        }

        public void zero()
        {
            // Zero targets instrument ID "1" and also discards the library's result.
            DllClass.__Zero("1");
        }

        public bool isWeighKeep()
        {
            return mIsKeep;
        }

        public void resetWeighKeep()
        {
        }

        public bool isRunning()
        {
            return mIsOpen;
        }

        /**
         * 打开串口后，得到的重量信息  ，
         * 均值信号，S为稳定（Stable），U为非稳定（Unstable）
         * 
        */
        public bool canInvoke = false;

        /// <summary>
        /// Native IS1INFO callback; listener calls are made directly from it, without a dispatcher.
        /// canInvoke is a one-shot gate: the first callback after a timer tick sets it and is
        /// processed, and later ones return until the next tick clears it. The gate is set before
        /// the pause check, so a paused callback still uses up the slot.
        /// </summary>
        public void DisplayIS1Info(string status, string sign, string Weight, string fUnit, int flag)
        {
            if (canInvoke)
                return;

            canInvoke = true;
            string average = status;
            string weight = sign + Weight;
            if (mPause)
            {
                return;
            }
            // Sign and digits are joined before parsing, so sign "-" and Weight "01244" give the
            // text "-01244". The value from DecimalUtils.Trim with 4 is then multiplied by 1000.
            float weightK = DecimalUtils.Trim(weight, 4) * 1000;
            mListener?.OnGet(weightK);
            // Only "S" reports keep. Any other status clears mIsKeep, and only "U" also reports
            // floating, so an unrecognised status reports neither.
            if (average == "S")
            {
                mListener?.OnKeep(weightK);
                mIsKeep = true;
            }
            else
            {
                mIsKeep = false;
            }
            if (average == "U") mListener?.OnFloating();
        }

        /// <summary>
        /// 主动获取重量
        /// </summary>
        public void ActiveAcquirementWeight()
        {
            // The polling path expects at least three comma-separated fields: status, sign and
            // weight. Empty text is ignored. Example: "S,-,01244" gives status "S" and weight text
            // "-01244"; any sign field other than "-" gives no sign.
            string wtresult = DllClass.__GetWeight();
            if (wtresult.IsEmpty()) return;

            //得到字符串结果后，根据逗号分隔出的数值位置，得到重量数据  
            string average = "", sign = "", weight = "";
            //分解数组
            string[] sArray = wtresult.Split(',');
            average = sArray[0];
            sign = (sArray[1].NotEmpty() && sArray[1].Equals("-")) ? "-" : "";
            weight = sArray[2];

            // ----------
            string weight2 = sign + weight;
            if (mPause)
            {
                return;
            }
            // Same scaling and status rules as DisplayIS1Info, but without the canInvoke gate.
            float weightK = DecimalUtils.Trim(weight2, 4) * 1000;
            // 回调信息  
            mListener?.OnGet(weightK);
            if (average == "S")
            {
                mListener?.OnKeep(weightK);
                mIsKeep = true;
            }
            else
            {
                mIsKeep = false;
            }
            if (average == "U") mListener?.OnFloating();
        }

    }


    /// <summary>
    /// DLL调用接口
    /// </summary>
    public class DllClass
    {
        /// <summary>
        /// Every import in DllClass binds to this one native library, which is given as a relative
        /// path.
        /// </summary>
        private const string DLL_PATH = "extend/scale/SensorDll.dll";
        /*
         * __Open 打开串口
         * CommName: 串口名，如，COM1
         * BaudRate: 波特率  
         */
        [DllImport(DLL_PATH, EntryPoint = "__Open", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool __Open(string CommName, int BaudRate);
        /*
         * __Close 关闭串口
        */
        [DllImport(DLL_PATH, EntryPoint = "__Close")]
        public static extern bool __Close();
        /*
         * __GetWeight() 获取重量+单位+状态  
        */
        [DllImport(DLL_PATH, EntryPoint = "__GetWeight")]
        public static extern string __GetWeight();
        /// <summary>
        ///  String方式的 __GetWeight方法
        /// </summary>
        /// <param name="ret"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, EntryPoint = "__GetWeightEx", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool __GetWeightEx(System.Text.StringBuilder ret);
        /// <summary>
        ///  获取UTF8结果
        ///  注意：指针的内容只有在下次使用__GetWeight才会改变，复制内容到动态数组，或对内容排序后输出结果
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, EntryPoint = "__GetUTF8", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr __GetUTF8();

        /// <summary>
        ///  获取UTF8结果
        /// </summary>
        /// <param name="ret"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, EntryPoint = "__GetUTF8EX", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool __GetUTF8EX(System.Text.StringBuilder temp);

        /*
         * __Weight：向仪表发送称重指令，当模式为COM时，Id为COM模式下的仪表ID，COM模式下ID为1~99，0为广播，当模式为USB时，ID为USB模式下的DeviceID，详见：通讯方式  
         */
        [DllImport(DLL_PATH, EntryPoint = "__Weight")]
        public static extern bool __Weight(string Id);
        /*
         * __SetUnitValue：通过UnitChar变量设定仪表单位，详见：单位类型 
         * ushort: Unsigned short integer is typically defined to have a size of at least 16 bits. 
         * More importantly, a short int must never contain more bits than an int. The minimum and maximum values it can store are SHRT_MIN and SHRT_MAX, respectively.
         */
        [DllImport(DLL_PATH, EntryPoint = "__SetUnitValue")]
        public static extern bool __SetUnitValue(ushort value, string Id);
        /*
         * __Zero：向仪表发送置零指令，注意：置零操作需避免秤盘负重较大情况下进行 
         */
        [DllImport(DLL_PATH, EntryPoint = "__Zero")]
        public static extern bool __Zero(string Id);
        /*
         * __Tare：向仪表发送清皮指令
         */
        [DllImport(DLL_PATH, EntryPoint = "__Tare")]
        public static extern bool __Tare(string Id);
        /*
         * __SetCallBackFunc: 当用户使用USB接口时，用户可通过该方法注册一个接收重量数据的回调函数，注意注册的回调函数将被动接收来自仪表及时刷新的重量信息
         * 该方法的使用请参考示例代码： 2、USB模型二 
         * void __SetCallBackFunc(const char *funcId,  void *funcInfo);
         * 
         * 需要定义说明：
         * funcId = "SENDORINFO"   回调函数完整参数集，详见isenpaserinfo结构体;
         * funcId = "DECIMALINFO"  回调函数常用参数集，详见isimpleinfo结构体;
         * funcId = "IS1INFO"      回调函数仅重量作为参数，详见is1info结构体、__GetWeight方法的说明。 
         */
        [DllImport(DLL_PATH, EntryPoint = "__SetCallBackFunc")]
        public static extern void __SetCallBackFunc(string funcId, Delegate funcInfo);
        /*
         * __ChangeProtocol：用于切换与不同应用场景相关的仪表工作模式，当value值为0时，协议切换为A0|AA；当value值为1时，协议工作在A5；当value值为2时，协议工作在A6
         * void __ChangeProtocol(ushort value);  
         */
        [DllImport(DLL_PATH, EntryPoint = "__ChangeProtocol")]
        public static extern bool __ChangeProtocol(ushort value);
        /*
         *__EnumUsbDeviceStr：传递一个字符串，用于获取当前计算机USB端口检查到的仪表设备ID号，该方法在测试仪表（驱动程序）是否正常工作时提供给应用程序使用，仅针对使用USB通讯方式使通讯方式 
         */
        [DllImport(DLL_PATH, EntryPoint = "__EnumUsbDeviceStr")]
        public static extern bool __EnumUsbDeviceStr(ref System.Text.StringBuilder devs);
        /*
         *__SetCommMode：设置进入仪表仅USB端口工作模式的方式，ipMode = 1使用SerialNo进入USB模式， ipMode = 2使用VID进入USB模式，ipMode = 3使用PID进入USB模式;  
         */
        [DllImport(DLL_PATH, EntryPoint = "__SetCommMode")]
        public static extern bool __SetCommMode(ushort iMode);
        /*
         *__SetUsbDeviceStr：设置进入仪表USB模式的文本ID，使用该方法进入到USB模式，可配合__EnumUsbDevicesStr方法使用，也可不使用方法__EnumUsbDevicesStr，当不使用__EnumUsbDeviceStr方法时，方法会搜索最近使用过的USB端口作为通讯端口   
         */
        [DllImport(DLL_PATH, EntryPoint = "__SetUsbDeviceStr")]
        public static extern bool __SetUsbDeviceStr(string sDev);

        /*
         * GetWeight: 打开COM口后，方法GetWeight()将返回UTF8编码的字符[数组],其结构为：重量+','+单位+','+'S' +'OL'或UL+CR+LF，其中'S'表示仪表稳定；'OL' 和 'UL'表示过载和不足，'UL'不足不表示错误但重量不可用，详细说明：
         * 其中CHAR*为返回的字符串，示例：125g，即重量为125,单位为g
         */
        [DllImport(DLL_PATH, EntryPoint = "GetWeight")]
        public static extern IntPtr GetWeight();


        #region 回调参数集

        /*
         * SensorDll.dll对外回调方法
         * 
         * isenpaserinfo 回调参数为整数输出，实际数据为曝20160511p_Step除以100，即实际数据可带2位小数，当小数位取0时，需带出带0标记，seg_attachedinfo为判断净、毛重及附加值6显示的标志，为5时显示净重（临时去皮），为6时显示附加值6，其他为1显示毛重，6显示附加值6。 
         */
        public delegate void SensorInfo(double NetWeight, double Tare, double Grossweight, int Mode, int DecimalDigit, int UnitChar, int OldAd, int FilterAd, int ZeroAd, int WeightAd, int flag);

        /*
         * is1info回调参数说明：
         * S【稳定标志，S表示仪表稳定，U表示仪表不稳定】U【欠载不表示错误但重量不可用】
         * +【+表示重量为正，其他（仅-)表示重量为负】
         * 01244【重量值】
         * g【重量单位】
         */
        public delegate void IS1Info(string status, string sign, string Weight, string fUnit, int flag);
        #endregion

    }
}
