/*
 * Hosts the settings screen: a side menu picks a tag, and each tag shows either a native WPF panel
 * in crlContainer or an H5 page in the embedded WebView2 control. ReplaceFragment drives the
 * switch through GetFragmentByTag, which caches native panels by tag and, for web tags, starts
 * InitializeAsync to navigate the web view. The page then talks back through
 * WebView2WebMessageReceived: each JSON message names a command, the host runs it, and it replies
 * with a message carrying the request's prop as its name. In offline mode the screen also starts
 * one background upload of stored offline orders, guarded by the shared mSyncing flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Data;
using Microsoft.Web.WebView2.Core;
using lorverel.@global;
using lorverel.hardware.printer;
using lorverel.module.database.dbhelper;
using lorverel.module.listdata;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.module.webview;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.menumain.setting;
using lorverel.view.dialog;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Frame = lorverel.module.webview.Frame;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;

namespace lorverel.view.control.menumain
{
    public partial class SettingMenuFragment : BaseUserControl
    {
        /// <summary>
        /// Tag last passed to GetFragmentByTag, set even when that tag shows a web page; it starts
        /// at the same tag that InitData opens first.
        /// </summary>
        public string NowTag = "交接班";

        /// <summary>
        /// Panel now placed in crlContainer; null while a web tag is showing, because
        /// GetFragmentByTag returns null for those.
        /// </summary>
        UIElement mCurFragment;

        /// <summary>
        /// Cache of native panels by tag, rebuilt empty on each InitData call, so panels from an
        /// earlier init are not reused.
        /// </summary>
        Map<String, UIElement> mMapFragment;

        /// <summary>
        /// Object exposed to page scripts as the host object "frame"; created only once, so later
        /// InitData calls keep the same instance.
        /// </summary>
        Frame mFrame;

        /// <summary>
        /// Optional callback from the constructor; the device settings panel only reaches it with
        /// true.
        /// </summary>
        Action<bool> Action;

        /// <summary>
        /// Scheme, host and port of the last page loaded; incoming web messages must match it
        /// before they are handled.
        /// </summary>
        private string mPageOrigin;


        public SettingMenuFragment(Action<bool> action = null)
        {
            Action = action;
            InitializeComponent();
        }

        /// <summary>
        /// Builds the side menu and opens the first entry; the extra staff management entry is
        /// added only when the stored STAFF_NO is exactly "01".
        /// </summary>
        protected override void InitData()
        {
            if (mFrame == null)
                mFrame = new Frame();

            mMapFragment = new Map<string, UIElement>();

            var listDatas = new List<SideMenuDataSoure>()
                {
                    new SideMenuDataSoure("交接班"),
                    new SideMenuDataSoure("外接设置"),
                    new SideMenuDataSoure("打印设置"),
                    new SideMenuDataSoure("收银设置"),
                    new SideMenuDataSoure("AI识别设置"),
                    new SideMenuDataSoure("快捷键"),
                    new SideMenuDataSoure("支付设置"),

                };

            if (LocalData.Get("STAFF_NO", "").NotEmpty() && LocalData.Get("STAFF_NO", "").Equals("01"))
            {
                listDatas.Add(new SideMenuDataSoure("员工管理"));
            }
            lvSideMenuItem.ItemsSource = listDatas;
            // Opens the first menu entry so the screen is never blank after init.
            ReplaceFragment("交接班");
           
        }

        protected override void InitView()
        {
            // Gives keyboard focus to the first side menu item.
            ViewUtils.Focus(lvSideMenuItem, 0);

           


            // The 100 ms delay lets the screen finish showing first; the isClosed check drops the
            // work if the screen closed during the delay.
            if (Global.sOfflineMode)
            {
                PostDelay(() =>
                {
                    if (isClosed)
                        return;

                    var cnt = DaoManager.Get().OfflineOrderDao().QueryAll().Count;
                    if (cnt > 0)
                        SyncOfflineOrder();
                }, 100);
            }
        }

        public void OnPreviewKeyDown(KeyEventArgs e)
        {
            MainHotKeySettingControl fragment = mCurFragment as MainHotKeySettingControl;
            if (fragment != null)
                fragment.OnPreviewKeyDown(e);
        }

        private SyncOfflineOrderTask mTaskSyncOfflineOrder;
        private bool mSyncing = false;
        /// <summary>
        /// Uploads all stored offline orders at most one batch at a time: mSyncing is set before
        /// ExecAsync and cleared only in the done action, so a second call during an upload returns
        /// at once.
        /// </summary>
        private void SyncOfflineOrder()
        {
            if (mSyncing)
                return;

            OfflineOrderDao odao = DaoManager.Get().OfflineOrderDao();
            var offlineOrders = odao.QueryAll();
            int oCnt = offlineOrders.Count;
            // Nothing to upload, so no task or toast is made.
            if (oCnt <= 0)
                return;

            mTaskSyncOfflineOrder = new SyncOfflineOrderTask(offlineOrders)
            {
                ProgressAction = (cur, total) =>
                {
                    // Marks a sync as running again on every progress report from the task.
                    mSyncing = true;

                    if (!isClosed)
                    {
                        RunOnUiThread(() =>
                        {
                           
                        });
                    }
                }
            };

            // On success the task's data holds two counts, successes first and failures second;
            // for example {5, 0} shows a success toast and {4, 1} shows a warning toast.
            mTaskSyncOfflineOrder.SetDoneAction((TaskResult<int[]> res) =>
            {
                if (res.IsSucceed)
                {
                    int[] data = res.Data;
                    int succ = data[0];
                    int failed = data[1];

                    var toastMsg = $"订单同步完成：成功{succ}笔，失败{failed}笔";
                    if (failed == 0)
                        Toast.SuccessGlobal(toastMsg);
                    else
                        Toast.WaringGlobal(toastMsg);

                    RunOnUiThread(() =>
                    {
                        if (isClosed)
                        {
                            return;
                        }

                       
                    });
                }
                else
                {
                    Toast.WaringGlobal(res.ErrMsg);
                }

                // Cleared on both the success and failure paths, so a later call can start a new
                // upload.
                mSyncing = false;
            });

            mSyncing = true;
            Toast.InfoGlobal("正在同步离线订单..");
            mTaskSyncOfflineOrder.ExecAsync();
        }

        /// <summary>
        /// Swaps the panel in crlContainer; for web tags the old panel is removed and nothing is
        /// added, leaving the web view visible.
        /// </summary>
        public void ReplaceFragment(string tag)
        {
            if (mCurFragment != null)
                crlContainer.Children.Remove(mCurFragment);

            mCurFragment = GetFragmentByTag(tag);

            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        /// <summary>
        /// Returns a native panel for local tags, or null after switching to the web view for all
        /// other tags.
        /// </summary>
        private UIElement GetFragmentByTag(string tag)
        {
            NowTag = tag;

            // Any tag outside this list is treated as an H5 page: the container is hidden and the
            // web view is shown.
            if (!tag.EqualsAnyOne("外接设置", "收银设置", "AI识别设置", "设备信息","交接班", "快捷键"))
            {
                this.crlContainer.Visibility = Visibility.Hidden;
                this.webView.Visibility = Visibility.Visible;
                try
                {
                    var url = tag switch
                    {
                        "交接班" => "https://h5.pos-cloud.example/#/handover",
                        "打印设置" => "https://h5.pos-cloud.example/#/NewprinterSetting",
                        "支付设置" => "https://h5.pos-cloud.example/#/payList",
                        "员工管理" => "https://h5.pos-cloud.example/#/staffManagement",
                        _ => ""
                    };                      
                    // The page gets H5Types=1 as a query parameter; a tag without a mapped address
                    // ends up with only that query string.
                    url += "?H5Types=1";

                    // Runs asynchronously; navigation errors are handled inside InitializeAsync,
                    // not by this catch.
                    InitializeAsync(url);
                }
                catch (Exception ex)
                {
                }
                return null;
            }
            else
            {
                this.crlContainer.Visibility = Visibility.Visible;
                this.webView.Visibility = Visibility.Hidden;
                UIElement fragment = mMapFragment.Get(tag);
                // These four tags reuse their cached panel when one exists; every other local tag,
                // the handover panel included, gets a fresh instance each time.
                if (fragment != null && tag.EqualsAnyOne("外接设置", "收银设置", "AI识别设置", "快捷键"))
                {
                }
                else
                {
                    fragment = tag switch
                    {
                        "快捷键" => new MainHotKeySettingControl(),
                        "交接班" => new HandoverFragment(),
                        "收银设置" => new CashierSettingFragment(),
                        "外接设置" => new DeviceSettingFragment((bool b) =>
                        {
                            // The device settings panel's result is forwarded to the owner only
                            // when it is true; false is dropped.
                            if (b)
                            { 
                                Action?.Invoke(true);
                            }
                        }),
                        "AI识别设置" => new AISettingFragment(),
                        _ => fragment,
                    };

                    // REPLACE lets a freshly built panel overwrite the older cached one under the
                    // same tag.
                    if (fragment != null)
                        mMapFragment.Put(tag, fragment, KeyAlreadyExistAction.REPLACE);

                }

                return fragment;
            }
        }


        /// <summary>
        /// Loads a page into the shared web view; being async void, any exception must be handled
        /// here, so failures are logged and the user is offered an install prompt.
        /// </summary>
        private async void InitializeAsync(string url)
        {
            if (url.IsEmpty())
                return;

            try
            {
                // Unsubscribing before subscribing again below keeps exactly one handler attached
                // however many times a web tag is opened.
                if (webView.CoreWebView2 != null)
                    webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;

                await webView!.EnsureCoreWebView2Async(null);

                // Records only scheme, host and port, so later messages are checked by origin and
                // not by path or hash route.
                mPageOrigin = new Uri(url).GetLeftPart(UriPartial.Authority);
                webView.CoreWebView2.Navigate(url);
                webView.CoreWebView2.AddHostObjectToScript("frame", mFrame);
                webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
            }
            catch (Exception e)
            {
                LogHelper.Warn("界面初始化失败: " + e.Message);
                AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ", ProcessStartUtile.ProcessStart);
            }

        }

        /// <summary>
        /// Compares the message source's scheme, host and port with the recorded page origin,
        /// ignoring case; it returns false when no page has loaded yet or the source is not an
        /// absolute URI.
        /// </summary>
        private bool IsFromPageOrigin(string source)
        {
            if (string.IsNullOrEmpty(mPageOrigin) || !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri))
                return false;

            return string.Equals(sourceUri.GetLeftPart(UriPartial.Authority), mPageOrigin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dispatches page commands by name. Replies go back through PostWebMessageAsString with
        /// name set to the request's prop, so the page can match replies to requests. For most
        /// commands the url field is also the key used to read the value from parameter.
        /// </summary>
        private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsFromPageOrigin(e.Source))
                return;

            // 获取传递对象，将传递过来的进行JSON序列化
            string json;
            try
            {
                // A message that is not a plain string throws ArgumentException here and is
                // ignored.
                json = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            // 序列化自定义对象
            RequestHttp requestHttp = JsonUtils.FromJson<RequestHttp>(json);

            String name = requestHttp.name;
            if (!name.NotEmpty())
                return;

            String url = requestHttp.url;
            switch (name)
            {
                case "requestWwj":
                    // Synchronous request with a timeout of 10, so this handler waits for the
                    // reply before the page gets an answer.
                    HandoverReportResult handoverReport = HttpRequester.PostSync<HandoverReportResult>(url, requestHttp.parameter, 10, "WWJ");
                    if (handoverReport.IsSucceed())
                    {
                        // Reply is renamed to the request's prop so the page can tell which
                        // request it answers.
                        handoverReport.name = requestHttp.prop;
                        var jsonString = JsonUtils.ToJson(handoverReport);
                        webView.CoreWebView2.PostWebMessageAsString(jsonString);
                    }
                    else
                    {
                        Toast.WaringGlobal("请求交接班数据异常");
                    }

                    break;
                case "getToken":

                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = requestHttp.prop,
                        data = Frame.GetToken()
                    }));
                    break;

                case "getSn":
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = requestHttp.prop,
                        data = Frame.getSn()
                    }));
                    break;
                case "getKv":
                    var valueKv = Frame.getKv(url);
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = requestHttp.prop,
                        data = valueKv
                    }));
                    break;
                case "loading":
                    var status = requestHttp.parameter.Get(url);
                    if("true".Equals(status))
                    {
                        this.pbLoading.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.pbLoading.Visibility = Visibility.Collapsed;
                    }
                    break;
                case "putKv":
                    // Here url names the setting key and parameter[url] holds its JSON value.
                    var value = requestHttp.parameter.Get(url);
                    switch (url)
                    {
                        case "TICKET_SET":
                            TicketConfigModel ticketConfigModel = JsonUtils.FromJson<TicketConfigModel>(value);
                            GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = ticketConfigModel.auto.Equals("true");
                            // Maps the page's append code to the stored suffix: "1" and "2" pick a
                            // field, while "0" and any other value store 否.
                            var ticketType = ticketConfigModel.append switch
                            {
                                "0" => "否",
                                "1" => "bar_code",
                                "2" => "serialnum",
                                _ => "否"
                            };
                            LocalData.Put("TICKET_PRO_SUFFIX", ticketType);
                            GlobalSetting.Get().DeviceSetting.DisplayUnits = ticketConfigModel.loose_goods_show_num.Equals("true") ? "是" : "否";
                            GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount = DecimalUtils.ParseInt(ticketConfigModel.extra_linefeed);
                            // An empty bottom text keeps the receipt footer already stored.
                            if (ticketConfigModel.bottom_text.NotEmpty())
                            {
                                GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo = ticketConfigModel.bottom_text;
                            }
                            break;
                        case "priceLabelConfig":
                            CustomPagePrintModel customPagePrintModel = JsonUtils.FromJson<CustomPagePrintModel>(value);
                            GlobalSetting.Get().DeviceSetting.TEemplateId = customPagePrintModel.template_id;
                            GlobalSetting.Get().DeviceSetting.PrintPriceSizeFontSize = customPagePrintModel.print_price_font_size;
                            GlobalSetting.Get().DeviceSetting.PrintVipPriceSizeFontSize = customPagePrintModel.print_vip_price_font_size;
                            GlobalSetting.Get().DeviceSetting.PrintDirection = customPagePrintModel.print_direction;
                            GlobalSetting.Get().DeviceSetting.PrintProductBarCode = customPagePrintModel.print_product_bar_code;
                            GlobalSetting.Get().DeviceSetting.PrintProductZZType = customPagePrintModel.print_product_ZZ_type;
                            GlobalSetting.Get().DeviceSetting.CustomPagePrintModel = value;
                            break;
                        case "handoverPrintConfig": 
                            GlobalSetting.Get().DeviceSetting.PrintHandOver = value;
                            break;

                    }
                    // Every putKv value is also saved through Frame, including keys with no local
                    // handling above.
                    Frame.putKv(url, requestHttp.parameter.Get(url));
                    break;
                case "print":
                    // Unlike other commands, the print payload is read under the command name, not
                    // under url; it is a list of rows, each a list of strings.
                    var order = requestHttp.parameter.Get(name);
                    var printList = JsonUtils.FromJson<List<List<string>>>(order);
                    PrintManager.Get().PrintHandoverTicket(printList);
                    break;
                case "labelPrintTest":
                    var labelPrint = requestHttp.parameter.Get(url);
                    PriceLabelConfigModel priceLabelConfigModel = JsonUtils.FromJson<PriceLabelConfigModel>(labelPrint);
                    CreateAndPrintTagFormat.CreateAndPrintTagV2(priceLabelConfigModel, null, null);
                    break;
                case "ticketPrintTest":

                    // Fixed sample order: 1 × 50 plus 2 × 25 makes 100, matching the single paid
                    // cash payment of 100.
                    Order orderDetail = new Order()
                    {
                        pro_list = new List<OrderPro>()
                        {
                            new OrderPro()
                            {
                                Name = "测试商品",
                                Num = 1,
                                Price = 50,
                                UnitName = "个"
                            },
                            new OrderPro()
                            {
                                Name = "散称测试",
                                Num = 2,
                                Price = 25,
                                UnitName = "kg"
                            }
                        },
                        pay_list = new List<PayMethod>()
                        {
                            new PayMethod()
                            {
                                name = "现金支付",
                                paid = true,
                                price = 100
                            }
                        }
                    };
                    orderDetail.finish_time = DateUtils.getTimeStampSeconds().ToString() ?? "";
                    orderDetail.create_time = DateUtils.getTimeStampSeconds().ToString() ?? "";
                    orderDetail.remark = "测试打印";
                    PrintManager.Get().PrintOrderTicket(orderDetail);
                    break;
                case "logout":
                    App.CloseApp();
                    break;
                case "openCashBox":
                    Frame.openCashBox();
                    break;
                case "toast":
                    Toast.InfoGlobal(requestHttp.parameter.Get(requestHttp.url));
                    break;
                case "showConfirm":
                    var content = requestHttp.parameter.Get(requestHttp.url);
                    // Replies data "1" when the user confirms and "0" when they cancel, both under
                    // the request's prop.
                    AlertDialog(content, () =>
                    {
                        webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                        {
                            errcode = "0",
                            name = requestHttp.prop,
                            data = "1"
                        }));
                    }, () =>
                    {
                        webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                        {
                            errcode = "0",
                            name = requestHttp.prop,
                            data = "0"
                        }));
                    }, "确定", "取消");
                    break;
                case "openWindow":
                    // Adds H5Types=1 with the right separator: a url with no query gets
                    // "?H5Types=1", and one like "page?a=1" becomes "page?a=1&H5Types=1".
                    if(!requestHttp.url.Contains("?"))
                    {
                        requestHttp.url = requestHttp.url+ "?H5Types=1";
                    }
                    else
                    {
                        requestHttp.url = requestHttp.url + "&H5Types=1";
                    }

                    ShowMultifunctionDialog(requestHttp.url);
                    break;
            }
        }

        /// <summary>
        /// Opens a page in a modal dialog while this web view stops handling messages, then resumes
        /// handling once the dialog closes.
        /// </summary>
        void ShowMultifunctionDialog(String url)
        { 
            //先移除消息处理，避免两个弹窗同时处理消息
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            }
            // The 100 ms delay lets the current message handler return before the modal dialog
            // blocks.
            PostDelay(() =>
            {
                MultifunctionDialog getDeviceKeyDialog = new MultifunctionDialog(url);
                getDeviceKeyDialog.Closed += (object sender, EventArgs args) =>
                {
                    // Subscribes again on close so this view takes page messages back.
                    webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;

                };
                getDeviceKeyDialog.ShowDialog();
            }, 100);
        }

        /// <summary>
        /// Finds the ListBoxItem that holds the clicked element and opens its tag; clicks outside
        /// any item are left unhandled.
        /// </summary>
        private void OnClickSelectMenu(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem toggleBtn = ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (toggleBtn == null)
                return;

            SideMenuDataSoure dataItem = toggleBtn.DataContext as SideMenuDataSoure;
            if (dataItem != null)
            {
                ReplaceFragment(dataItem.name);
            }

            // Marks the click handled so the list does not also process it.
            e.Handled = true;
        }
        /// <summary>
        /// Passes a weight reading to the device settings panel only while that panel is the one
        /// showing; otherwise the reading is dropped.
        /// </summary>
        public void OnGet(float weighr)
        {
            DeviceSettingFragment fragment = mCurFragment as DeviceSettingFragment;
            if (fragment != null)
            {
                fragment.OnGet(weighr);
            }
        }

       
    }
}
