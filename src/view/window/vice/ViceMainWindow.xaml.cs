/*
 * Drives a second-screen display: a banner carousel of advertising pictures, the shop name, scale
 * readings, the current order's lines and totals, and masked member details. Pictures are fetched
 * at start and every five minutes by a System.Timers.Timer, merged into one list and handed to
 * ReplaceAdList, which rebuilds the carousel only when the list has changed. Order, scale and
 * product text are pushed in from outside through RefreshOrder, ShowScaleStatus and ShowOrderPro.
 * The timer is stopped when the window closes.
 */
using lorverel.module.order.model;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using lorverel.util;
using lorverel.module.shop;
using Brushes = System.Windows.Media.Brushes;
using lorverel.module.setting;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net;

namespace lorverel.view.window.vice
{
    /// <summary>
    /// ViceMainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ViceMainWindow : BaseViceWindow
    {
        /// <summary>
        /// Last URL list shown in the banner; ReplaceAdList compares each new list against it to
        /// skip unchanged reloads.
        /// </summary>
        private List<string> mListPic;
        private System.Timers.Timer mTimer;
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, which is five minutes between ad reloads.
        /// </summary>
        private const long MINTERVAL_LOAD_AD = 5 * 60 * 1000;
        private bool isFullScreen = false;
        public ViceMainWindow()
        {
            InitializeComponent();
            ShowActivated = false;
        }

        protected override void InitData()
        {
            LoadAdList();
            var broadcastText = "";
            tbRollText.Text = broadcastText.IsEmpty() ? "欢迎光临!" : broadcastText;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, and
            // keeps firing until it is stopped in OnClosed.
            mTimer = new System.Timers.Timer(MINTERVAL_LOAD_AD);
            mTimer.Elapsed += (o, e) =>
            {
                LoadAdList();
            };
            mTimer.Start();
        }

        private void LoadAdList()
        {
            // In offline mode no request is made and the banner keeps what it already shows.
            if (@global.Global.sOfflineMode) return;
            HttpRequester.Post<GetAdListResult>(ApiClient.GET_AD_LIST, Map(), (GetAdListResult res) =>
            {
                if (res.IsSucceed())
                {
                    var picList = new List<string>();
                    if (res.result != null)
                    {
                        try
                        {
                            // Each source is added in its own try, so a null list (AddRange throws
                            // on null) is skipped without losing the others. The order is
                            // half_screen_pic, then pic, then poster.
                            picList.AddRange(res.result.half_screen_pic);
                        }
                        catch (System.Exception)
                        {
                            // ignored
                        }
                        try
                        {
                            picList.AddRange(res.result.pic);
                        }
                        catch (System.Exception)
                        {
                            // ignored
                        }
                        try
                        {
                            picList.AddRange(res.result.poster);
                        }
                        catch (System.Exception)
                        {
                            // ignored
                        }

                    }
                    ReplaceAdList(picList);
                }
                else
                {
                    // A failed result falls back to the default picture, while a transport error
                    // below only shows a toast and keeps the current banner.
                    ReplaceAdList(null);
                }
            }, err =>
            {
                ToastWaring(err, 2);
            });
        }

        protected override void InitView()
        {
            // Keeps the base class's move to the second screen on load.
            base.InitView();
            try
            {
                // The carousel advances every 10 seconds.
                Banner.Interval = new System.TimeSpan(0, 0, 10);
            }
            catch (System.Exception)
            {

            }

            tbShopName.Text = ShopConfigUtils.Get().GetShop().name;
            // When a scale brand is set and is not "无", the scale panel is shown; otherwise the
            // alternative panel takes its place.
            if (GlobalSetting.Get().DeviceSetting.ScaleBrand.NotEmpty() && !GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("无"))
            {
                gScaleInfo.Visibility = Visibility.Visible;
                bdScalaeInfo.Visibility = Visibility.Collapsed;
            }
            else
            {
                gScaleInfo.Visibility = Visibility.Collapsed;
                bdScalaeInfo.Visibility = Visibility.Visible;
            }
        }

        public void ShowOrderPro(string proPrices, string weightProPrice, string mWeight)
        {
            tbProUnitPrice.Text = proPrices;
            tbProTotailPrice.Text = weightProPrice;
            tbScaleWeight.Text = mWeight;
        }

        public void ShowScaleStatus(int status)
        {
            // Only 0 means the weight is not yet stable; any other value shows the stable state.
            if (status == 0)
            {
                tbScaleStatus.Text = "未稳重";
                tbScaleStatus.Foreground = Brushes.Gray;
            }
            else
            {
                tbScaleStatus.Text = "稳重";
                tbScaleStatus.Foreground = Brushes.LimeGreen;
            }
        }

        public void RefreshOrder(Order order)
        {
            if (order == null) return;
            // In full-screen mode an empty order hides the item panel and returns before the
            // totals and member fields are updated.
            if(order.pro_list.Count <= 0)
            {
                if (isFullScreen)
                {
                    gLeftInfo.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            gLeftInfo.Visibility = Visibility.Visible;
            lvPro.ItemsSource = order.pro_list;
            if (lvPro.HasItems)
                ScrollToBottom();//滚动到底部
            // Refresh makes the view re-read the list, so changes inside the same pro_list object
            // still show when it is bound again.
            lvPro.Items.Refresh();

            tvTotalRealPrice.Text = order.getRealPrice().Format();
            tbDissCountPrice.Text = order.getDiscountsPrice().Format();

            var member = order.member;
            if (member == null)
            {
                crlMemberInfo.Visibility = Visibility.Collapsed;
                crlMemberInfoV2.Visibility = Visibility.Visible;
            }
            else
            {
                crlMemberInfo.Visibility = Visibility.Visible;
                crlMemberInfoV2.Visibility = Visibility.Collapsed;
                tvMemberWallet.Text = "￥" + member.wallet.Format();
                tvMemberBonus.Text = member.bonus.Trim2Str();
                // Phone numbers of 11 or more characters keep the first 3 characters and
                // characters 8 to 11, so "13812345678" becomes "138****5678"; shorter numbers are
                // shown unchanged.
                var tel = member.tel;
                if (tel.Length >= 11)
                {
                    tel = tel.Substring(0, 3) + "****" + tel.Substring(7, 4);
                }

                var cardNo = member.getCardNo();
                // Card numbers are masked by length, keeping a short head and tail around "****".
                // For 10 characters "1234567890" gives "123****890", for 8 "12345678" gives
                // "12****78", and for 4 "1234" gives "12****4". Lengths 0 and 1 fall through
                // unchanged, and 11 or more use the phone rule.
                switch (cardNo.Length)
                {
                    case 10:
                        cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 3);
                        break;
                    case 9:
                        cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 2);
                        break;
                    case 8:
                        cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(6, 2);
                        break;
                    case 7:
                        cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(5, 2);
                        break;
                    case 6:
                        cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(4, 2);
                        break;
                    case 5:
                        cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(3, 2);
                        break;
                    case 4:
                        cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(3, 1);
                        break;
                    case 3:
                        cardNo = cardNo.Substring(0, 2) + "****";
                        break;
                    case 2:
                        cardNo = cardNo.Substring(0, 1) + "****";
                        break;
                    default:
                        if (cardNo.Length >= 11)
                        {
                            cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 4);
                        }
                        break;
                }
                tvMemberTel.Text = tel;
                tvMemberNo.Text = cardNo;
            }
        }

        private void ScrollToBottom()
        {
            // The ListBox template's first child is expected to hold the ScrollViewer as its own
            // first child. If the template is not applied yet or is shaped differently, the
            // exception is swallowed and no scrolling happens.
            DependencyObject border = null;
            ScrollViewer scrollViewer = null;
            try
            {
                border = VisualTreeHelper.GetChild(lvPro, 0);
                scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                scrollViewer.ScrollToBottom();
            }
            catch (System.Exception e)
            {
                
            }
            finally
            {
                border = null;
                scrollViewer = null;
            }
        }

        private void ReplaceAdList(List<string> picList)
        {
            // A missing or empty list is replaced by a single default picture, so the carousel
            // always has at least one item.
            if (picList == null) picList = new List<string>();
            if (!(picList != null && picList.Count > 0))
                picList.Add("https://cdn.example/software/windows/img_second_screen.png");
            // Lists are compared by their JSON text, so the same URLs in the same order leave the
            // carousel and its current page untouched.
            if (mListPic != null)
                if (JsonUtils.ToJson(mListPic).Equals(JsonUtils.ToJson(picList))) return;
            try
            {
                mListPic = picList;
                Banner?.Items?.Clear();
#pragma warning disable CS0612 // 类型或成员已过时
                // Creates one Image per URL, sized to the banner's current ActualWidth and
                // ActualHeight and stretched to fill it.
                foreach (var imgUrl in from url in picList select new Image()
                {
                    Height = Banner.ActualHeight,
                    Width = Banner.ActualWidth,
                    Stretch = System.Windows.Media.Stretch.Fill,
                    Source = new BitmapImage(new System.Uri(url))
                })
                {
                    Banner?.Items.Add(imgUrl);
                }
                if (Banner == null) return;//不知道下面为什么空异常 
                // Restarts at the first picture and refreshes the page buttons for the new item
                // count.
                Banner.PageIndex = 0;
                Banner?.UpdatePageButtons();//刷新轮播
#pragma warning restore CS0612 // 类型或成员已过时
            }
            catch (System.Exception e)
            {
                // Any failure while building the carousel, such as a URL that System.Uri cannot
                // parse, is logged as a warning instead of thrown.
                LogHelper.Warn("加载副屏广告异常：" + e.Message);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // Stops the reload timer so that LoadAdList is not called after the window closes.
            mTimer?.Stop();
        }
    }
}
