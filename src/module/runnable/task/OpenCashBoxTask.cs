/*
 * Opens the cash drawer through one of three routes. For one scale brand it goes through the scale
 * device and returns. For the other scale brand it goes through the scale and then continues to
 * the printer route. Otherwise a USB printer is used, or a fixed byte sequence is written to a
 * configured port. A port passed to the constructor overrides the configured printer name or
 * cash-box port. Scale and port errors are logged rather than raised, and each path returns 0.
 */
using System;
using lorverel.hardware.printer.util;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class OpenCashBoxTask: BaseTask<int>
    {
        string mPort;
        public OpenCashBoxTask(string port=null)
        {
            mPort = port;
        }

        protected override int Go()
        {
            // A missing scale brand is treated as "无", which matches neither case and goes
            // straight to the printer route.
            string scaleBrand = GlobalSetting.Get().DeviceSetting.ScaleBrand ?? "无";
            switch(scaleBrand)
            {
                case "海石":
                    try
                    {
                        hardware.scale.ScaleManager.Get().OpenCashBox();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "海石开钱箱异常");
                    }
                    // This brand breaks out of the switch instead of returning, so the printer or
                    // port route below also runs for it.
                    break;
                case "中科英泰":
                    try
                    {
                        hardware.scale.ScaleManager.Get().OpenCashBox();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "中科英泰开钱箱异常");
                    }
                    return 0;
            }

            DeviceSetting deviceConfig = GlobalSetting.Get().DeviceSetting;
            if( deviceConfig.PrintType == SettingPrintType.USB ) {
                string usbPrinterName = mPort ?? GlobalSetting.Get().DeviceSetting.UsbPrinterName;
                if( !IsEmpty( usbPrinterName ) ) {
                    RawPrinterHelper.OpenCashBox( usbPrinterName );
                }
            }
            else {
              
                string deviceName = mPort ?? deviceConfig.CashBoxDevicePort;
                // With no configured port the method only logs a warning and returns.
                if( string.IsNullOrEmpty( deviceName ) ) {
                    LogHelper.Warn( "未配置钱箱口" );
                    return 0;
                }
                byte[] openBoxBytes = new byte[] { 27, 112, 0, 128, 128 };
                hardware.LPTControls lptControls = new hardware.LPTControls(deviceName);
                try
                {
                    lptControls.Open();
                    bool writeRes = false;
                    int count = 0;
                    // Tries the write up to four times (count 0 to 3 before each attempt), pausing
                    // 100 ms after each failure.
                    while( !writeRes && count <= 3)
                    {
                        count++;
                        writeRes = lptControls.WriteBt(openBoxBytes);
                        if (!writeRes)
                        {
                            Sleep(100);
                        }
                    }
                    if (!writeRes)
                    {
                        LogHelper.Warn( "打开钱箱失败" );
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "打开钱箱失败");
                }
                finally
                {
                    // Close is attempted even after a failed open or write, and any exception it
                    // throws is ignored.
                    try
                    {
                        lptControls.Close();
                    }catch (Exception) { }
                }
            }

            return 0;
        }

    }
}
