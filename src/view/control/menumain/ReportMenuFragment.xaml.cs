/*
 * Hosts the report web page in a WebView2 control and acts as a bridge between the page and the
 * app. Each string message the page posts is parsed as a JSON request and dispatched by its name.
 * Replies are posted back as JSON carrying the request's prop in their name field, so the page can
 * match them to its requests. Network requests are made synchronously through HttpRequester, and a
 * successful refund also prints a receipt. Separately, shortly after the view is built, offline
 * orders stored in the local database are uploaded by a background task, and the mSyncing flag
 * keeps a second task from starting while one runs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Windows;
using lorverel.hardware.printer;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.webview;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.view.control.menumain
{
    /**
     * 报表
     **/
    public partial class ReportMenuFragment : BaseUserControl
    {
        /// <summary>
        /// This is the page loaded into the web view, and its scheme and server also define which
        /// message sources IsReportOrigin accepts.
        /// </summary>
        private const string ReportUrl = "https://report.example/#/report?H5Types=1";

        private SyncOfflineOrderTask mTaskSyncOfflineOrder;
        /// <summary>
        /// It is set before the task starts and cleared in the task's done action, and while it is
        /// true SyncOfflineOrder returns at once without creating another task.
        /// </summary>
        private bool mSyncing = false;

        public ReportMenuFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // InitializeAsync is async void, so InitData returns before the web view is ready, and
            // failures are handled inside it rather than here.
            InitializeAsync();
        }

        protected override void InitView()
        {
            // 启动后延时检查离线订单，保证离线订单上传
            PostDelay(() =>
            {
                // The check runs later through PostDelay and skips the upload if the control was
                // closed in the meantime.
                if (isClosed) return;
                var countOfflineOrder = DaoManager.Get().OfflineOrderDao().QueryAll().Count;
                if (countOfflineOrder > 0)
                    SyncOfflineOrder();//线程同步订单
            }, 100, true);
        }

        private void SyncOfflineOrder()
        {
            if (mSyncing) return;
            var offlineOrderDao = DaoManager.Get().OfflineOrderDao();
            var offlineOrders = offlineOrderDao.QueryAll();
            var count = offlineOrders.Count;
            // With no offline orders, no task is created, no toast is shown and mSyncing stays
            // false.
            if (count <= 0) return;
            mTaskSyncOfflineOrder = new SyncOfflineOrderTask(offlineOrders)
            {
                ProgressAction = (cur, total) =>
                {
                    mSyncing = true;
                    if (isClosed) return;
                    RunOnUiThread(() => { });
                }
            };
            // Data holds two counts: index 0 is orders that succeeded and index 1 is orders that
            // failed, so [3,0] gives a success toast and [2,1] gives a warning.
            mTaskSyncOfflineOrder.SetDoneAction((TaskResult<int[]> res) =>
            {
                if (res.IsSucceed)
                {
                    var result = res.Data;
                    var succeed = result[0];
                    var fail = result[1];
                    var msg = $"订单同步完成：成功{succeed}笔，失败{fail}笔";
                    if (fail == 0)
                    {
                        Toast.SuccessGlobal(msg);
                    }
                    else {
                        Toast.WaringGlobal(msg);
                    }
                    RunOnUiThread(() =>
                    {
                        if (isClosed) return;
                    });
                }
                else
                {
                    Toast.WaringGlobal(res.ErrMsg);
                }
                // The flag is cleared on both the success and failure paths, which lets a later
                // call start a new sync.
                mSyncing = false;
            });
            // The flag is set before ExecAsync, so a call that arrives while the task runs is
            // turned away by the guard above.
            mSyncing = true;
            Toast.InfoGlobal($"正在同步离线订单..");
            mTaskSyncOfflineOrder.ExecAsync();
        }

        /// <summary>
        /// webview异步初始化
        /// </summary>
        async void InitializeAsync()
        {
            try
            {
                // The handler is detached before it is attached, so repeated initialization of an
                // already created CoreWebView2 does not register it twice.
                if (webView.CoreWebView2 != null) webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
                // This creates the CoreWebView2, and if creation throws, the catch below offers
                // the install prompt.
                await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.Navigate(ReportUrl);
                webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"界面初始化失败: {ex.Message}");
                AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ", ProcessStartUtile.ProcessStart);
            }
        }

        private static bool IsReportOrigin(string source)
        {
            Uri report = new Uri(ReportUrl);
            // Only scheme, host and port are compared, case-insensitively, so any path or fragment
            // on the report server passes, while a relative or malformed source fails TryCreate
            // and is rejected.
            return Uri.TryCreate(source, UriKind.Absolute, out Uri uri)
                && Uri.Compare(uri, report, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsReportOrigin(e.Source)) return;
            string v;
            try
            {
                // This throws ArgumentException when the page posted something other than a
                // string, and such messages are dropped with no reply.
                v = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            var h = JsonUtils.FromJson<RequestHttp>(v);
            var message = h.name;
            // A request with an empty name ends handling here with no reply.
            if (!message.NotEmpty()) return;

            switch (message)
            {
                case "requestWwj"://websocket 请求网络数据
                    // The URL suffix picks the call: orderScrap and refund are parsed as
                    // RefundResult and anything else as OrderDetailResult. Each call is
                    // synchronous, so the handler waits for the response.
                    if (h.url.EndsWith("orderScrap"))
                    {
                        //撤单
                        var orderscrap = HttpRequester.PostSync<RefundResult>(h.url, h.parameter, 10, "WWJ");
                        if (orderscrap.IsSucceed())
                        {
                            // Copying prop into name lets the page route the reply to the request
                            // that asked for it.
                            orderscrap.name = h.prop;
                            webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(orderscrap));
                        }
                        else
                        {
                            // On failure no reply is posted, so the loading bar is hidden here and
                            // the error is shown as a toast.
                            pbLoading.Visibility = Visibility.Collapsed;
                            Toast.WaringGlobal("撤单操作异常：" + orderscrap.getErrMsg());
                            LogHelper.Warn("撤单操作异常：" + orderscrap.getErrMsg());
                        }
                    }
                    else if (h.url.EndsWith("refund"))
                    {
                        //退款
                        var refund = HttpRequester.PostSync<RefundResult>(h.url, h.parameter, 10, "WWJ");
                        if (refund.IsSucceed())
                        {
                            // The receipt is printed using the refund number from the server's
                            // result before the reply is posted.
                            PrintManager.Get().PrintOnlineOrderByNo(refund?.refund_no, true, false, "");
                            refund.name = h.prop;
                            webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(refund));
                        }
                        else
                        {
                            pbLoading.Visibility = Visibility.Collapsed;
                            LogHelper.Warn("退款操作异常：" + refund.getErrMsg());
                            Toast.WaringGlobal("退款操作异常：" + refund.getErrMsg());
                        }
                    }
                    else
                    {
                        //普通报表查询
                        var q = HttpRequester.PostSync<OrderDetailResult>(h.url, h.parameter, 10, "WWJ");
                        if (q.IsSucceed())
                        {
                            q.name = h.prop;
                            webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(q));
                        }
                        else
                        {
                            pbLoading.Visibility = Visibility.Collapsed;
                            LogHelper.Warn("请求网络操作异常：" + q.getErrMsg());
                            Toast.WaringGlobal("请求网络操作异常：" + q.getErrMsg());
                        }
                    }

                    break;
                case "getToken":
                    // getToken, getSn and getKv all reply with errcode "0", the requested value in
                    // data, and prop as the name.
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult
                    {
                        errcode = "0",
                        name = h.prop,
                        data = Frame.GetToken()
                    }));
                    break;
                case "getSn":
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult
                    {
                        errcode = "0",
                        name = h.prop,
                        data = Frame.getSn()
                    }));
                    break;
                case "getKv":
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult
                    {
                        errcode = "0",
                        name = h.prop,
                        data = Frame.getKv(h.url)
                    }));
                    break;
                case "putKv":
                    // The key is taken from url and the value from the parameter entry under that
                    // same key, and no reply is sent.
                    Frame.putKv(h.url, h.parameter.Get(h.url));
                    break;
                case "print":
                    // The order number to print is read from the "print" parameter entry.
                    var printStr = h.parameter.Get("print");
                    PrintManager.Get().PrintOnlineOrderByNo(printStr, true, false, "");
                    break;
                case "toast"://http请求toast,不需要返回
                    Toast.InfoGlobal(h.parameter.Get(h.url));
                    break;
                case "loading":
                    var loading = h.parameter.Get(h.url);
                    // Only the exact string "true" shows the loading bar, and any other value
                    // hides it.
                    pbLoading.Visibility = loading.Equals("true") ? Visibility.Visible : Visibility.Collapsed;
                    break;

            }

        }

    }
}
