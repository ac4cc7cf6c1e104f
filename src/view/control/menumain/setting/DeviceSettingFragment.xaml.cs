/*
 * Lets the user configure receipt and price-tag printers, the scale, the LED display and the cash
 * box, holding every value in the shared DeviceSetting object taken from GlobalSetting. InitData
 * fetches that object and groups the radio buttons, then InitView wires the buttons and panel
 * switches and calls RefreshUI, which fills the dropdowns and copies stored values into the
 * controls. Printer, LED, cash-box and feed-line edits flow back into the setting when the control
 * unloads, while scale port, brand and rate are written only by the save button. Network scales
 * are found by pinging the local subnet on a background task, and a clicked scale is sent data
 * through SycnScaleApi.Imort.
 */
using HandyControl.Data;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware.led;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.sync_scale;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.@global;

namespace lorverel.view.control.menumain.setting
{
    /// <summary>
    /// DeviceSettingFragment.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSettingFragment : BaseUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared device settings object from GlobalSetting; every property below and the Unloaded
        /// handler write straight into it, so it must be assigned in InitData before any of them
        /// run.
        /// </summary>
        private DeviceSetting mSetting;

        public bool CutPaper
        {
            get => mSetting.CutPaper;
            set
            {
                mSetting.CutPaper = value;
                OnPropertyChanged(nameof(CutPaper));
            }
        }

        public bool OrderFinishIsPrintReceive
        {
            get => mSetting.OrderFinishIsPrintReceive; set
            {
                mSetting.OrderFinishIsPrintReceive = value;
                OnPropertyChanged(nameof(OrderFinishIsPrintReceive));
            }
        }

        public string ExtraFeedLineCount
        {
            get => mSetting.ExtraFeedLineCount.ToString() ?? "";
            set
            {
                // Values above 20 are clamped, so typing "35" stores 20; the notification then
                // pushes the stored value back to the bound control.
                var feedLine = value.ParseInt();
                if (feedLine > 20)
                {
                    feedLine = 20;
                }

                mSetting.ExtraFeedLineCount = feedLine;
                OnPropertyChanged(nameof(ExtraFeedLineCount));
            }
        }

        /// <summary>
        /// The three paper-width and four connection-type radio buttons are kept in lists so
        /// RefreshUI can attach one shared Checked handler per group in a loop.
        /// </summary>
        private List<RadioButton> mListRadioButtonSpe;
        private List<RadioButton> mListRadioButtonType;
        /// <summary>
        /// Replaced wholesale by the result list of each subnet scan in GetOtherDevice.
        /// </summary>
        private List<SyncScale> mSyncScale;
        /// <summary>
        /// Callback supplied by the creator of this control; the restart-scale button invokes it
        /// with true.
        /// </summary>
        private Action<bool> Action;

        public string NetPrinterIp
        {
            get => mSetting.NetPrinterIp;
            set
            {
                mSetting.NetPrinterIp = value;
                OnPropertyChanged(nameof(NetPrinterIp));
            }
        }

        public int NetPrinterPort
        {
            get => mSetting.NetPrinterPort;
            set
            {
                mSetting.NetPrinterPort = value;
                OnPropertyChanged(nameof(NetPrinterPort));
            }
        }

        public int SerPrinterPort
        {
            get => mSetting.SerPrinterPort;
            set
            {
                mSetting.SerPrinterPort = value;
                OnPropertyChanged(nameof(SerPrinterPort));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Drives the branch of the install/restart button: while it holds the not-installed string
        /// the button launches the installer, otherwise it restarts the service; it starts as
        /// not-installed until CheckToledoServiceStatus runs.
        /// </summary>
        private string mToledoServiceStatus = "未安装";

        public DeviceSettingFragment(Action<bool> action = null)
        {
            Action = action;
            InitializeComponent();
        }

        protected override void InitData()
        {
            mSetting = GlobalSetting.Get().DeviceSetting;
            mListRadioButtonSpe = new List<RadioButton>()
            {
                rb58, rb80, rb76
            };
            mListRadioButtonType = new List<RadioButton>()
            {
                rbLpt, rbUsb, rbNet, rbSer
            };
            mSyncScale = new List<SyncScale>();
            // Reads the registry and process state once so the install/restart button shows the
            // right label on first display.
            CheckToledoServiceStatus();
        }

        protected override void InitView()
        {
            cbbFeedLineCount.PreviewTextInput += (sender, args) =>
            {
                // Typed text made only of digits passes through; anything else is swallowed by
                // setting Handled.
                if (args.Text.All(char.IsDigit))
                    return;
                args.Handled = true;
                if (!(sender is ComboBox comboBox))
                    return;
                var text = comboBox.Text;
                // Deferred so the warning and the reset of the feed-line value happen after the
                // current input event finishes; re-assigning the property raises PropertyChanged
                // so the combo shows the stored number again.
                PostDelay(() =>
                {
                    Toast.WaringGlobal("只能输入整数", 2);
                    ExtraFeedLineCount = mSetting.ExtraFeedLineCount.ToString() ?? "";
                });
            };

            btnTestLed.Click += (sender, args) =>
            {
                var port = cbbLedPort.Text;
                var rate = cbbLedBaudRate.Text;
                // Both an LED port and a baud rate are required before the test is sent.
                if (port.IsEmpty() || rate.IsEmpty())
                {
                    Toast.Waring("请先选择端口和波特率");
                    return;
                }

                LedUtils.Get().Test(port, rate);
            };

            // All five device tabs share one handler, which reads every tab's checked state and
            // shows only the matching panel.
            rbTitckPriint.Click += ShowCheckedDevicePanel;
            rbScale.Click += ShowCheckedDevicePanel;
            rbPriceTag.Click += ShowCheckedDevicePanel;
            rbGuestDisplay.Click += ShowCheckedDevicePanel;
            rbScaleTag.Click += ShowCheckedDevicePanel;

            btSave.Click += (sender, args) =>
            {
                SaveScale();
                args.Handled = true;
            };

            btRestartScale.Click += (sender, args) =>
            {
                // Resets the displayed weight to zero and asks the owner, through the constructor
                // callback, to restart the scale.
                Action?.Invoke(true);
                tbNowWeight.Text = "0.000";
                AlertDialog("重启电子秤成功");
                args.Handled = true;
            };

            bdRefreSync.OnClickDown(((sender, args) =>
            {
                GetOtherDevice();
                args.Handled = true;
            }));
            bdLinkScale.OnClickDown(((sender, args) =>
            {
                ShowMultifunctionDialog(Global.mRouterMap.map.barcodeScaleDevice);
                args.Handled = true;
            }));
            gExtraInfo1.OnClickDown(((sender, args) =>
            {
                ShowMultifunctionDialog(Global.mRouterMap.map.barcodeScaleGuide1);
                args.Handled = true;
            }));
            gExtraInfo2.OnClickDown(((sender, args) =>
            {
                ShowMultifunctionDialog(Global.mRouterMap.map.barcodeScaleGuide2);
                args.Handled = true;
            }));
            gExtraInfo3.OnClickDown(((sender, args) =>
            {
                ShowMultifunctionDialog(Global.mRouterMap.map.barcodeScaleGuide3);
                args.Handled = true;
            }));

            btInstallToledoService.Click += ((sender, args) =>
            {
                var text = mToledoServiceStatus;
                if (text.Equals("未安装"))
                {
                    // Launches the installer from the sync_scale folder under the current working
                    // directory; a launch error is shown as a warning.
                    FileUtils.OpenFile(Directory.GetCurrentDirectory() + @"\sync_scale\extend\toledo\ScaleKey.exe", err =>
                    {
                        Toast.Waring(err);
                    });
                    // The status is re-read after the delay so the button label and the stored
                    // status follow whatever the installer or restart did.
                    PostDelay(CheckToledoServiceStatus, 3 * 1000);
                }
                else
                {
                    var task = new RestartToledoServiceTask();
                    // The done action may run off the UI thread, so the toast is marshalled back
                    // through RunOnUiThread.
                    task.SetDoneAction(result =>
                    {
                        RunOnUiThread(() =>
                        {
                            if (result.IsSucceed)
                            {
                                Toast.Success("已重启托利多插件");
                            }
                            else
                            {
                                Toast.Waring(result.ErrMsg);
                            }
                        });
                    });
                    task.ExecAsync();
                    PostDelay(CheckToledoServiceStatus, 3 * 1000);
                    args.Handled = true;
                }
            });

            // On unload, the text of each printer, cash-box and LED control is copied back into
            // the setting, writing only fields whose value differs.
            Unloaded += ((sender, args) =>
            {
                if (!mSetting.CashBoxDevicePort.Equals(cbbCashBoxDevicePort.Text))
                {
                    mSetting.CashBoxDevicePort = cbbCashBoxDevicePort.Text;
                }

                if (!mSetting.NetPrinterIp.Equals(tbNetPrinterIp.Text))
                {
                    mSetting.NetPrinterIp = tbNetPrinterIp.Text;
                }

                // Port text boxes are written only when their text parses as an int, so a blank or
                // non-numeric entry leaves the stored port unchanged.
                if (int.TryParse(tbNetPrinterPort.Text, out var netPrinterPort) && !mSetting.NetPrinterPort.Equals(netPrinterPort))
                {
                    mSetting.NetPrinterPort = netPrinterPort;
                }

                if (int.TryParse(tbSerPrinterPort.Text, out var serPrinterPort) && !mSetting.SerPrinterPort.Equals(serPrinterPort))
                {
                    mSetting.SerPrinterPort = serPrinterPort;
                }

                if (!mSetting.PrinterDevicePort.Equals(cbbPrinterDevicePort.Text))
                {
                    mSetting.PrinterDevicePort = cbbPrinterDevicePort.Text;
                }

                if (!mSetting.UsbPrinterName.Equals(cbbUsbPrint.Text))
                {
                    mSetting.UsbPrinterName = cbbUsbPrint.Text;
                }

                if (!mSetting.UsbPriceTagPrinterName.Equals(cbbUsbPriceTagPrint.Text))
                {
                    mSetting.UsbPriceTagPrinterName = cbbUsbPriceTagPrint.Text;
                }

                if (!ExtraFeedLineCount.Equals(cbbFeedLineCount.Text))
                {
                    // Goes through the property setter rather than mSetting, so the 20-line clamp
                    // also applies to text typed into the combo.
                    ExtraFeedLineCount = cbbFeedLineCount.Text;
                }

                if (!mSetting.LedPort.Equals(cbbLedPort.Text))
                {
                    mSetting.LedPort = cbbLedPort.Text;
                }

                if (!mSetting.LedBaudRate.Equals(cbbLedBaudRate.Text))
                {
                    mSetting.LedBaudRate = cbbLedBaudRate.Text;
                }
            });
            
            RefreshUI();
        }

        /// <summary>
        /// Scans the local subnet for devices that answer a ping and lists each responder as a
        /// SyncScale.
        /// </summary>
        private void GetOtherDevice()
        {
            // 获取本机的IP地址
            var localIP = GetLocalIPAddress();
            // 根据本机IP地址计算子网
            var subnet = localIP.Substring(0, localIP.LastIndexOf('.') + 1);
            // 显示加载页面
            pbLoading.Visibility = Visibility.Visible;
            tbLoadingHint.Text = "正在扫描中，大约需要十几秒";
            var ipList = new List<SyncScale>();
            // 扫描子网中的所有IP地址
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                // The upper bound is exclusive, so hosts .1 through .254 are pinged in parallel,
                // each with a 100 ms timeout; the lock is needed because responders are added from
                // many threads.
                Parallel.For(1, 255, i =>
                {
                    string ip = subnet + i.ToString();

                    // 使用Ping类来判断IP是否可用
                    var pingSender = new Ping();
                    // 发送一个100毫秒的Ping包
                    try
                    {
                        PingReply reply = pingSender.Send(ip, 100);
                        if (reply?.Status == IPStatus.Success)
                            lock (ipList)
                                ipList.Add(new SyncScale(ip));
                    }
                    catch (Exception e)
                    {
                    }
                });
                // The list and loading overlay are UI elements, so the results are applied on the
                // UI thread once every ping has finished.
                RunOnUiThread(() =>
                {
                    mSyncScale = ipList;
                    lvSyncScale.ItemsSource = ipList;
                    lvSyncScale.Items.Refresh();
                    pbLoading.Visibility = Visibility.Collapsed;
                });
            }));
        }

        /// <summary>
        /// Opens a guide or device page in a modal dialog, adding the H5Types=1 query parameter.
        /// </summary>
        private void ShowMultifunctionDialog(string url)
        {
            // 需要打开电子秤指导
            if (!url.Contains("?"))
            {
                url += "?H5Types=1";
            }
            else
            {
                url += "&H5Types=1";
            }

            var dialog = new MultifunctionDialog(url);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns the first IPv4 address of this host, skipping IPv6 entries, and throws when the
        /// host has none.
        /// </summary>
        private string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// 检测托利多服务状态
        /// </summary>
        private void CheckToledoServiceStatus()
        {
            // A present registry key counts as installed; the status then becomes running only if
            // the process is also found, and stays not-installed otherwise regardless of the
            // process.
            bool installStatusSucc = ProcessUtils.CheckRegIsExist("SOFTWARE\\Mettler Toledo\\MTScaleKey");
            var status = installStatusSucc ? "未运行" : "未安装";
            var runSucc = ProcessUtils.isRunning("MTScaleKey");
            var text = "安装托利多插件";
            if (installStatusSucc)
            {
                text = "重启托利多插件";
                if (runSucc)
                    status = "运行中";
            }

            mToledoServiceStatus = status;
            btInstallToledoService.Content = text;
        }

        /// <summary>
        /// Writes the scale port, brand and baud rate chosen in the combos into the setting,
        /// changing only fields that differ, then confirms with a dialog.
        /// </summary>
        private void SaveScale()
        {
            if (!mSetting.ScalePort.Equals(cbbScalePort.Text))
            {
                mSetting.ScalePort = cbbScalePort.Text;
            }

            if (!mSetting.ScaleBrand.Equals(cbScaleBrand.Text))
            {
                mSetting.ScaleBrand = cbScaleBrand.Text;
            }

            if (!mSetting.EleScaleRate.Equals(cbbScaleRate.Text))
            {
                mSetting.EleScaleRate = cbbScaleRate.Text;
            }

            AlertDialog("保存成功");
        }

        private void RefreshUI()
        {
            // Serial port names are copied into separate lists for the scale and LED combos, so
            // the lpt entries inserted below appear only in the printer and cash-box lists.
            var portNames = new List<string>(SerialPort.GetPortNames());

            var setting = mSetting;
            cbbScalePort.ItemsSource = new List<string>(portNames);
            cbbLedPort.ItemsSource = new List<string>(portNames);
            cbbScaleRate.ItemsSource = new List<string>() { "无", "2400", "9600", "19200", "38400" };
            cbbLedBaudRate.ItemsSource = new List<string>() { "无", "2400", "9600", "19200", "38400" };
            cbScaleBrand.ItemsSource = new List<string>()
            {
                "无", "托利多", "顶尖", "海石", "大华通讯称", "大华通讯协议(净重：5位,单价：5位,总价：6位)",
                "大华通讯协议(净重：5位)",
                "大华通讯协议(计价通讯)", "大华应答式协议", "七华", "七华(新)", "中崎", "佰伦斯", "中科英泰", "辉宏"
            };
            // Inserting lpt2 first and then lpt1 at index 0 gives the order lpt1, lpt2, followed
            // by the serial ports; the printer and cash-box combos share this one list instance.
            portNames.Insert(0, "lpt2");
            portNames.Insert(0, "lpt1");
            cbbPrinterDevicePort.ItemsSource = portNames;
            cbbCashBoxDevicePort.ItemsSource = portNames;
            cbbFeedLineCount.ItemsSource = new List<string>() { "0", "2", "4", "6", "8" };
            try
            {
                // If the installed printers cannot be enumerated, both USB printer combos are left
                // without items and the form still loads.
                cbbUsbPrint.ItemsSource = PrinterSettings.InstalledPrinters;
                cbbUsbPriceTagPrint.ItemsSource = PrinterSettings.InstalledPrinters;
            }
            catch (Exception e)
            {
            }

            // Any stored width other than 58mm or 76mm selects the 80mm button.
            switch (setting.PrintSpe)
            {
                case "58mm":
                    rb58.IsChecked = true;
                    break;
                case "76mm":
                    rb76.IsChecked = true;
                    break;
                default:
                    rb80.IsChecked = true;
                    break;
            }

            // The handlers are attached after the initial IsChecked assignment, so restoring the
            // selection does not write the setting back; later clicks store the width matching the
            // sender.
            foreach (var rb in mListRadioButtonSpe)
                rb.Checked += (sender, args) =>
                {
                    if (sender == null || sender.Equals(rb58))
                    {
                        setting.PrintSpe = "58mm";
                        return;
                    }

                    if (sender.Equals(rb76))
                    {
                        setting.PrintSpe = "76mm";
                        return;
                    }

                    setting.PrintSpe = "80mm";
                };
            // A PrintType matching none of the four cases leaves all four connection buttons
            // unchecked.
            switch (setting.PrintType)
            {
                case SettingPrintType.LPT:
                    rbLpt.IsChecked = true;
                    break;
                case SettingPrintType.USB:
                    rbUsb.IsChecked = true;
                    break;
                case SettingPrintType.NET:
                    rbNet.IsChecked = true;
                    break;
                case SettingPrintType.SER:
                    rbSer.IsChecked = true;
                    break;
            }

            // Same pattern as the width group: any sender other than LPT, USB or NET is stored as
            // SER.
            foreach (var rb in mListRadioButtonType)
                rb.Checked += (sender, args) =>
                {
                    if (sender == null || sender.Equals(rbLpt))
                    {
                        setting.PrintType = SettingPrintType.LPT;
                        return;
                    }

                    if (sender.Equals(rbUsb))
                    {
                        setting.PrintType = SettingPrintType.USB;
                        return;
                    }

                    if (sender.Equals(rbNet))
                    {
                        setting.PrintType = SettingPrintType.NET;
                        return;
                    }

                    setting.PrintType = SettingPrintType.SER;
                };
            cbbUsbPrint.Text = setting.UsbPrinterName;
            cbbUsbPriceTagPrint.Text = setting.UsbPriceTagPrinterName;
            CutPaper = setting.CutPaper;
            OrderFinishIsPrintReceive = setting.OrderFinishIsPrintReceive;
            ExtraFeedLineCount = setting.ExtraFeedLineCount.ToString() ?? "";
            cbbCashBoxDevicePort.Text = setting.CashBoxDevicePort;
            cbbScalePort.Text = setting.ScalePort;
            cbScaleBrand.Text = setting.ScaleBrand;
            cbbLedPort.Text = setting.LedPort;
            cbbPrinterDevicePort.Text = setting.PrinterDevicePort;
            cbbLedBaudRate.Text = setting.LedBaudRate;
            cbbScaleRate.Text = setting.EleScaleRate;
            tbNetPrinterIp.Text = setting.NetPrinterIp;
            // Numeric settings are shown as text here; the Unloaded handler parses them back into
            // ints.
            tbNetPrinterPort.Text = setting.NetPrinterPort.ToString("0");
            tbSerPrinterPort.Text = setting.SerPrinterPort.ToString();
        }

        /// <summary>
        /// Finds the list item under the click from the original event source and, when it holds a
        /// SyncScale, sends data to that scale on a background task.
        /// </summary>
        private void OnClickSyncScale(object sender, MouseButtonEventArgs e)
        {
            if (!(ItemsControl.ContainerFromElement(lvSyncScale, e.OriginalSource as DependencyObject) is
                ListBoxItem item)) return;
            var data = item.DataContext;
            if (data is SyncScale scale)
            {
                pbLoading.Visibility = Visibility.Visible;
                tbLoadingHint.Text = scale.type + "正在传称中";
                TaskManager.Get().Add2Stack(new
                    SimpleTask(() =>
                    {
                        // Stays null when the import throws, so neither the failure alert nor the
                        // success toast below is shown in that case.
                        ImportResult result = null;
                        try
                        {
                            result = SycnScaleApi.Imort(scale);
                            RunOnUiThread(() => { pbLoading.Visibility = Visibility.Collapsed; });
                            LogHelper.Info(scale.type + "传称结果：" + result.ToJson());
                        }
                        catch (Exception exception)
                        {
                            RunOnUiThread(() =>
                            {
                                Toast.Waring(exception.Message);
                                pbLoading.Visibility = Visibility.Collapsed;
                            });
                        }

                        // Any failures take priority over successes: a result with both counts
                        // above zero shows the failure dialog with failInfo.
                        if (result is { failCount: > 0 })
                            RunOnUiThread(() => { AlertDialog("传称失败：" + result.failInfo); });
                        else if (result is { succCount: > 0 })
                            Toast.Success("传称成功");
                    }));
            }

            e.Handled = true;
        }

        /// <summary>
        /// Receives a weight reading and displays it divided by 1000, e.g. 1250 is shown as 1.25
        /// formatted by Format3.
        /// </summary>
        public void OnGet(float weight)
        {
            tbNowWeight.Text = (weight / 1000).Format3();
        }


        /// <summary>
        /// Shows exactly one of the five device panels according to the checked tab; when none of
        /// the first four tabs is checked, which is the case for the scale-tag tab, the last branch
        /// shows gScaleInfo.
        /// </summary>
        private void ShowCheckedDevicePanel(object sender, RoutedEventArgs args)
        {
            if (rbTitckPriint.IsChecked.GetValueOrDefault())
            {
                spScaleInfo.Visibility = Visibility.Collapsed;
                gPriceTageInfo.Visibility = Visibility.Collapsed;
                spGuestDisplayInfo.Visibility = Visibility.Collapsed;
                gScaleInfo.Visibility = Visibility.Collapsed;
                spTitckInfo.Visibility = Visibility.Visible;
            }
            else if (rbPriceTag.IsChecked.GetValueOrDefault())
            {
                spScaleInfo.Visibility = Visibility.Collapsed;
                spTitckInfo.Visibility = Visibility.Collapsed;
                spGuestDisplayInfo.Visibility = Visibility.Collapsed;
                gScaleInfo.Visibility = Visibility.Collapsed;
                gPriceTageInfo.Visibility = Visibility.Visible;
            }
            else if (rbScale.IsChecked.GetValueOrDefault())
            {
                spScaleInfo.Visibility = Visibility.Visible;
                spTitckInfo.Visibility = Visibility.Collapsed;
                spGuestDisplayInfo.Visibility = Visibility.Collapsed;
                gScaleInfo.Visibility = Visibility.Collapsed;
                gPriceTageInfo.Visibility = Visibility.Collapsed;
            }
            else if (rbGuestDisplay.IsChecked.GetValueOrDefault())
            {
                spScaleInfo.Visibility = Visibility.Collapsed;
                spTitckInfo.Visibility = Visibility.Collapsed;
                gScaleInfo.Visibility = Visibility.Collapsed;
                spGuestDisplayInfo.Visibility = Visibility.Visible;
                gPriceTageInfo.Visibility = Visibility.Collapsed;
            }
            else
            {
                gScaleInfo.Visibility = Visibility.Visible;
                spScaleInfo.Visibility = Visibility.Collapsed;
                spTitckInfo.Visibility = Visibility.Collapsed;
                spGuestDisplayInfo.Visibility = Visibility.Collapsed;
                gPriceTageInfo.Visibility = Visibility.Collapsed;
            }
        }
    }
}
