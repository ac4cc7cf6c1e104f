/*
 * A top status bar that shows a clock to the minute, the shop name with the shop id and staff
 * number, the product library version from local data, and the machine model from WMI. InitData
 * draws the time at once, waits until the next full minute, then starts a one-minute
 * System.Timers.Timer. The timer's ticks are passed to the UI thread, and the closed flag is
 * checked before the timer starts and on each tick so a closed bar stops it. Click handlers swap
 * the receipt icons, toggle the menu popup and open the cash box.
 */
using System;
using System.Management;
using System.Timers;
using System.Windows;
using lorverel.hardware;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.util;
using lorverel.util;
using Application = System.Windows.Forms.Application;

namespace lorverel.view.control.maindow
{
    /// <summary>
    /// TopInfoBar.xaml 的交互逻辑
    /// </summary>
    public partial class TopInfoBar : BaseUserControl
    {
        private Timer mTimer;

        public TopInfoBar()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            var now = DateTime.Now;
            // This is the delay to the next full minute. At 12:00:45, second is 15, so the timer
            // is set up 15000 ms later at 12:01:00. At exactly :00 the wait is a full 60000 ms.
            int second = 60 - now.Second;

            // 先启动一次，然后根据秒数来定时
            RefreshTime();
            PostDelay(() =>
            {
                if (isClosed) return;
                RefreshTime();
                // Drops any earlier timer before creating a new one, so only one keeps ticking.
                ReleaseTimer();
                mTimer = new Timer(60000); // 1 分钟
                mTimer.Elapsed += (sender, args) =>
                {
                    if (isClosed)
                    {
                        ReleaseTimer();
                        return;
                    }

                    // Elapsed runs on a thread-pool thread, so the text update goes through
                    // RunOnUiThread.
                    RunOnUiThread(RefreshTime);
                };
                mTimer.Start();
            }, second * 1000, true);
            
        }

        private void RefreshTime()
        {
            tbShowTime.Text = DateUtils.FormatDate(DateTime.Now, "yyyy-MM-dd HH:mm");
        }

        private void ReleaseTimer()
        {
            mTimer?.Stop();
            mTimer?.Close();
            mTimer = null;
        }

        protected override void InitView()
        {
            var shopid = Config.Get("SHOP_ID", "", "lorsalia_lorverel");
            var staffNo = LocalData.Get("STAFF_NO", "");
            tbShopName.Text = $"{ShopConfigUtils.Get().GetShop().name}({shopid} {staffNo})";
            tvProVerId.Text = "商品库版本：" + LocalData.Get("PRO_VER_ID_TEMP", "");
            tbMachineModel.Text = "型号:" + GetMachineModel();

            // Each press hides the image that was pressed and shows the other one.
            imgPrintReceipt.OnClickDown((sender, args) =>
            {
                imgNotPrintReceipt.Visibility = Visibility.Visible;
                imgPrintReceipt.Visibility = Visibility.Collapsed;
            });
            imgNotPrintReceipt.OnClickDown((sender, args) =>
            {
                imgNotPrintReceipt.Visibility = Visibility.Collapsed;
                imgPrintReceipt.Visibility = Visibility.Visible;
            });
            tbShowOtherMenu.OnClickDown((sender, args) =>
            {
                // 显示菜单
                tbShowOtherMenu.Text = tbShowOtherMenu.Text.Equals("∨") ? "＞" : "∨";
                Pop.IsOpen = !Pop.IsOpen;
            });
            imgOpenCashBox.OnClickDown((sender, args) =>
            {
                // 开钱箱
                CashBoxUtils.OpenCashBox();
                Reporter.Get().openCashBoxManual();
            });
        }

        private string GetMachineModel()
        {
            ManagementClass cimobject1 = new ManagementClass();
            string str = "";
            try
            {
                cimobject1 = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc1 = cimobject1.GetInstances();
                // If several instances come back, the last one's model is kept. A missing or null
                // model value throws and falls back to the text in the catch block.
                foreach (var o in moc1)
                {
                    var mo1 = (ManagementObject) o;
                    str = mo1["model"].ToString();
                }
            }
            catch (Exception)
            {
                str = "未能成功加载型号";
            }

            return str;
        }

    }
}
