/*
 * Drives the scale through ZKYTDll with a 200 ms timer. open first writes the configured port
 * (default COM1) and baud rate (default 9600) into the library's XML configuration, then opens the
 * device and starts the timer only if that succeeds. Each tick reads one frame, reports it through
 * OnGet, then calls OnFloating when it differs from the previous reading or OnKeep when it
 * repeats. close stops the timer, closes the device and drops the listener, so setListener must be
 * called again before reopening.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Xml.Linq;
using lorverel.util;
using lorverel.module.setting;

namespace lorverel.hardware.scale.zkyt
{
    public class ZkytScale : Scale
    {
        private bool mIsOpen = false;
        private Timer staTimer;
        private StringBuilder receivedDataBuffer = new StringBuilder();
        private bool mIsKeep;
        private bool mPause;
        private ScaleWeighListener mListener;

        public void open()
        {
            var portName = GlobalSetting.Get().DeviceSetting.ScalePort;
            if (portName.IsEmpty()) portName = "COM1";
            // XDocument.Load throws if the file is missing or malformed, before the device is
            // opened.
            var doc = XDocument.Load(getCurrPath());
            var portElement = doc.Descendants("PortName").FirstOrDefault();
            if (portElement!=null)
            {
                if (portElement.Value != portName) portElement.Value = portName;
            }

            var baudRateElement = doc.Descendants("BaudRate").FirstOrDefault();
            if (baudRateElement != null)
            {
                if (baudRateElement.Value != GetBaudRate()) baudRateElement.Value = GetBaudRate();
            }

            // Saved even when nothing changed, so the file must be writable.
            doc.Save(getCurrPath());

            mIsOpen = ZKYTDll.OpenADCom_stdcall(1, 1);
            LogHelper.Info($"中科英泰称打开:{mIsOpen}");
            
            if (!mIsOpen) return;
            // A timer from an earlier open is stopped before being replaced, so only one keeps
            // firing.
            staTimer?.Stop();
            staTimer = new Timer(200);
            staTimer.Elapsed += (o, e) =>
            {
                GetWeight();
            };
            staTimer.Start();
        }

        private void GetWeight()
        {
            var res = ZKYTDll.read_standard_stdcall(receivedDataBuffer);
            switch (res)
            {
                case 240:
                    var buffer = receivedDataBuffer.ToString();
                    // Cleared after each good read so the reused buffer starts empty on the next
                    // tick.
                    receivedDataBuffer.Clear();
                    // Keeps the text before the first 'P', minus its first character; text with no
                    // 'P' is used whole.
                    var gWeight = buffer.Split('P')[0].Substring(1);
                    // Paused or empty readings stop here, before any callback and before the
                    // previous reading is updated.
                    if (mPause || gWeight.IsEmpty()) return;
                    float weight = gWeight.Trim(4) * 1000;
                    mListener?.OnGet(weight);

                    // Stable means two successive good reads within 0.001 of each other: 1250 then
                    // 1250 gives OnFloating then OnKeep, while 1250 then 1260 gives OnFloating
                    // twice. FirstResult is static, so it carries over between instances.
                    if (Math.Abs(FirstResult - weight) > 0.001)
                    {
                        FirstResult = weight;
                        mIsKeep = false;
                        mListener?.OnFloating();
                    }
                    else
                    {
                        mListener?.OnKeep(weight);
                        mIsKeep = true;
                    }
                    break;
                // Other codes, including 255, -1 and -2, report nothing and leave the buffer as it
                // is.
                case 255:
                case -1:
                    break;
                case -2:
                    break;
            }
        }

        public string GetBaudRate()
        {
            var rate = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            return rate.IsEmpty() ? "9600" : rate;
        }

        public void openCashBox()
        {
            ZKYTDll.OpenCashDrawerEx_stdcall();
        }

        public void close()
        {
            mIsOpen = false;
            staTimer?.Stop();
            ZKYTDll.CloseADCom_stdcall();
            mListener = null;
        }

        public void reset()
        {
        }

        public void destroy()
        {
            close();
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
            ZKYTDll.send_tare_stdcall(new StringBuilder());
        }

        public void zero()
        {
            ZKYTDll.send_zero_stdcall();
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

        /// <summary>
        /// Built from the current working directory, so it depends on where the process was
        /// started.
        /// </summary>
        private static string getCurrPath()
        {
            return Directory.GetCurrentDirectory() + "\\extend\\zkyt\\WintecScalePOS.xml";
        }

        /// <summary>
        /// 上一次称重结果
        /// </summary>
        static float FirstResult;
    }
}
