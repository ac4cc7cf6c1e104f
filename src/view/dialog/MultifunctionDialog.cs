/*
 * Hosts a web page in a WebView2 control inside a dialog and serves as the native end of a
 * string-message bridge with that page. The constructor adds the login token to the page URL.
 * InitData then creates the browser, navigates to the page and subscribes
 * WebView2WebMessageReceived. Each message from the page's own origin is parsed as a RequestHttp,
 * and its name selects an action: answering with token, store number or local values, printing,
 * saving settings, showing loading, toast or confirm, opening a nested dialog, zeroing the scale,
 * or refunding a member recharge. Answers go back named with the request's prop, and OnGet pushes
 * scale weights the same way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using lorverel.hardware.printer;
using lorverel.hardware.scale;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.webview;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.payresult;
using lorverel.net.RestCsharp;
using lorverel.net.result;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// MultifunctionDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MultifunctionDialog : BaseDialog
    {
        /// <summary>
        /// Page address including the token query; it is also the reference origin that IsOwnOrigin
        /// checks message sources and openWindow targets against.
        /// </summary>
        private string Url;
        /// <summary>
        /// Optional callback invoked with "更新" when the page sends upData; nested dialogs are given
        /// null.
        /// </summary>
        private Action<string> Action;
        /// <summary>
        /// Message name used when OnGet pushes weights; a weightEvent request sets it, and OnGet
        /// falls back to "weightEvent" while it is empty.
        /// </summary>
        private string Prop = "";
            

        public MultifunctionDialog(string url, Action<string> action = null, Window window = null) : base(window)
        {
            if (!url.Contains("?"))
            {
                url = url + "?token=" + Frame.GetToken();
            }
            else
            {
                url = url + "&token=" + Frame.GetToken();
            }
            this.Url = url;
            this.Action = action;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // InitializeAsync is async void, so InitData returns before the browser is ready, and
            // failures surface only through its own catch.
            InitializeAsync();
        }

        protected override void InitView()
        {
            FullScreen(false);
        }

        /// <summary>
        /// Can run more than once, because it is called again after a nested dialog closes. The
        /// handler is removed first so only one subscription remains, and the page is navigated to
        /// Url afresh.
        /// </summary>
        private async void InitializeAsync()
        {
            if (this.webView.CoreWebView2 != null)
                this.webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            try
            {
                // CoreWebView2 stays null until this completes, so Navigate and the subscription
                // must come after it.
                await this.webView.EnsureCoreWebView2Async();
                this.webView.CoreWebView2.Navigate(Url);
                this.webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
            }
            catch (Exception e)
            {
                // Only the part before '?' is logged, which keeps the token query out of the log;
                // confirming the alert runs ProcessStartUtile.ProcessStart.
                LogHelper.Warn("初始化多功能界面失败：" + e.Message + ",路径：" + Url.Split('?')[0]);
                this.AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ",
                    ProcessStartUtile.ProcessStart, null, "确定", "取消");
            }

        }
        

        private bool IsOwnOrigin(string url)
        {
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var own) ||
                !Uri.TryCreate(url, UriKind.Absolute, out var other))
                return false;
            return string.Equals(own.GetLeftPart(UriPartial.Authority), other.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Handles one page message in four steps: source check, string extraction, JSON parsing
        /// into RequestHttp, then dispatch on name. Names with no matching case fall through the
        /// switch and are ignored.
        /// </summary>
        private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages whose source lies on another origin are dropped before any parsing.
            if (!IsOwnOrigin(e.Source))
            {
                return;
            }
            string str;
            try
            {
                // WebView2 throws ArgumentException when the page posted a non-string value, such
                // as an object, so such messages are ignored.
                str = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            var param = JsonUtils.FromJson<RequestHttp>(str, false);
            string p1Name = param.name;
            string p2Url = param.url;

            // A missing or empty name stops here, so no case runs.
            if (!p1Name.NotEmpty())
            {
                return;
            }

            switch (p1Name)
            {
                //token
                case "getToken":
                    // Naming the reply with the request's prop lets the page match this answer to
                    // its request.
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = param.prop,
                        data = Frame.GetToken()
                    }));
                    break;
                //店铺编号
                case "getSn":
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = param.prop,
                        data = Frame.getSn()
                    }));
                    break;
                //获取本地kv值
                case "getKv":
                    // Here url carries the key to read, not an address.
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = param.prop,
                        data = Frame.getKv(param.url)
                    }));
                    break;
                //打印在线订单
                case "print":
                    // The order number is read from parameter under the key given in url. putKv,
                    // the label print cases, loading and toast use url as a key in the same way.
                    var printOrderNo = param.parameter.Get(param.url);
                    PrintManager.Get().PrintOnlineOrderByNo(printOrderNo);
                    break;
                //修改本地kv值
                case "putKv":
                    var putKvJson = param.parameter.Get(p2Url);
                    // The JSON for two keys is also applied to the in-memory device settings;
                    // every key, these two included, is then stored by Frame.putKv.
                    switch (p2Url)
                    {
                        case "TICKET_SET":
                            var ticketConfig = JsonUtils.FromJson<TicketConfigModel>(putKvJson, false);
                            // auto must be exactly "true" to turn on printing when an order
                            // finishes.
                            GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive =
                                ticketConfig.auto.Equals("true");
                            // The append code maps to the suffix setting: "1" gives bar_code, "2"
                            // gives serialnum, and "0" or any other value gives 否.
                            var tvalueForKey = ticketConfig.append switch
                            {
                                "0" => "否",
                                "1" => "bar_code",
                                "2" => "serialnum",
                                _ => "否"
                            };
                            LocalData.Put("TICKET_PRO_SUFFIX", tvalueForKey);
                            GlobalSetting.Get().DeviceSetting.DisplayUnits =
                                ticketConfig.loose_goods_show_num.Equals("true") ? "是" : "否";
                            // extra_linefeed arrives as text and is parsed into an integer line
                            // count.
                            GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount =
                                DecimalUtils.ParseInt(ticketConfig.extra_linefeed);
                            GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo = ticketConfig.bottom_text.IsEmpty()
                                ? ""
                                : ticketConfig.bottom_text;
                            break;
                        case "priceLabelConfig":
                            // Each price label field is copied to DeviceSetting as it is, with no
                            // conversion.
                            var priceLabelConfig = JsonUtils.FromJson<PriceLabelConfigModel>(putKvJson, false);
                            GlobalSetting.Get().DeviceSetting.TEemplateId = priceLabelConfig.template_id;
                            GlobalSetting.Get().DeviceSetting.PrintPriceSizeFontSize =
                                priceLabelConfig.print_price_font_size;
                            GlobalSetting.Get().DeviceSetting.PrintVipPriceSizeFontSize = priceLabelConfig
                                .print_vip_price_font_size;
                            GlobalSetting.Get().DeviceSetting.PrintDirection = priceLabelConfig.print_direction;
                            GlobalSetting.Get().DeviceSetting.PrintProductBarCode =
                                priceLabelConfig.print_product_bar_code;
                            GlobalSetting.Get().DeviceSetting.PrintProductZZType =
                                priceLabelConfig.print_product_ZZ_type;
                            break;
                    }
                    // The raw JSON string is stored, not the parsed model.
                    Frame.putKv(p2Url, param.parameter.Get(p2Url));
                    break;
                //打印测试
                case "labelPrintTest":
                    var old = param.parameter.Get(p2Url);
                    var data = JsonUtils.FromJson<CustomPagePrintModel>(old, false);
                    // Test print built from a single page model; the two leading arguments are
                    // passed as null.
                    CreateAndPrintTagFormat.CreateAndPrintTagV2(null, null, data);
                    break;
                // Both names share one handler: a JSON list of LabelPrintProduct printed through
                // CreateAndPrintTag.
                case "labelPrintRang":
                case "labelPrint":
                    //标签打印
                    var old1 = param.parameter.Get(p2Url);
                    var listData = JsonUtils.FromJson<List<LabelPrintProduct>>(old1);
                    CreateAndPrintTagFormat.CreateAndPrintTag(listData);
                    break;
                case "labelPrintPackage":
                    //大包装标签打印
                    var old2 = param.parameter.Get(p2Url);
                    var listData3 = JsonUtils.FromJson<List<LabelPrintProduct>>(old2);
                    CreateAndPrintTagFormat.LabelPrintPackage(listData3);
                    break;
                //加载
                case "loading":
                    var isShowLoading = param.parameter.Get(param.url);
                    // Only "true" shows the progress bar; any other value hides it.
                    pbLoading.Visibility = isShowLoading.Equals("true") ? Visibility.Visible : Visibility.Collapsed;
                    break;
                //返回
                case "onBack":
                    this.Close();
                    break;
                //更新
                case "upData":
                    // Lets the opener refresh; nothing happens when no callback was given.
                    Action?.Invoke("更新");
                    break;
                //打开窗口
                case "openWindow":
                    // Only addresses on this dialog's origin are opened; the nested dialog appends
                    // the token to whatever URL it receives.
                    if (!IsOwnOrigin(param.url))
                    {
                        break;
                    }
                    if (!param.url.Contains("?"))
                    {
                        param.url = param.url + "?H5Types=1";
                    }
                    else
                    {
                        param.url = param.url + "&H5Types=1";
                    }
                    ShowMultifunctionDialog(param.url);
                    break;
                //去皮
                case "weightZero":
                    ScaleManager.Get().Zero();
                    break;
                //退款
                case "rechargeRefundEvent":
                    // Refunds a member recharge described by the JSON in parameter["payDialog"].
                    // An exception anywhere in this block is logged by the catch below, and no
                    // toast is shown for it.
                    try
                    {
                        var payDialog = param.parameter.Get("payDialog");
                        JObject json = JObject.Parse(payDialog);
                        var vipNo = (string)json["vip_no"];
                        var payMethod = (string)json["payMethod"];
                        var inPrice = (string)json["inPrice"];
                        var inOrigPrice = (string)json["inOrigPrice"];
                        var recharNo = (string)json["recharNo"];
                        var payNo = (string)json["pay_no"];

                        // map is the request body for the plain refund and also the data printed
                        // on the refund ticket in both branches, which is why it carries
                        // create_time.
                        ParamsMap map = new ParamsMap();
                        map.Put("vip_no", vipNo);
                        map.Put("no", recharNo);
                        map.Put("pay_method", payMethod);
                        map.Put("price", inPrice);
                        map.Put("original_price", inOrigPrice);
                        map.Put("create_time", DateUtils.GetCurFormatDate() ?? "");

                        //如果是天阙，先退款
                        if (Debug.isSyviRio && payMethod.EqualsAnyOne("支付宝支付", "微信支付", "银联支付", "数字人民币支付", "移动支付", "云闪付"))
                        {
                            var paramsMap = Map();
                            paramsMap.Put("mno", DirectPayChannelUtils.Get().GetMno());
                            paramsMap.Put("origOrderNo", payNo);
                            // A fresh order number for the refund itself; origOrderNo points to
                            // the original payment's pay_no.
                            var orderNo = GetPayNoUtile.GetPayNo();
                            paramsMap.Put("orderNo", orderNo);
                            paramsMap.Put("amt", inPrice);
                            var storeId = DirectPayChannelUtils.Get().storeId;
                            if (storeId.NotEmpty())
                                paramsMap.Put("storeId", storeId);
                            paramsMap.Put("refundPass", "000000");
                            paramsMap.Put("trmIp", NetInfo.GetLocalIPAddress());
                            GetRefundResult result;
                            try
                            {
                                // This is a synchronous call. On failure it is logged and rethrown
                                // with a new message, which then reaches the outer catch.
                                result = RequesterPostUtils.PostSync<GetRefundResult>(ApiClient.SYVIRIO_ORDER_REFUND,
                                    paramsMap);
                            }
                            catch (Exception e2)
                            {
                                LogHelper.Warn("天阙发起退款失败，原支付单号：" + recharNo + "，金额：" + inPrice, e2);
                                throw new Exception("天阙发起退款失败:" + e2.Message);
                            }

                            var isSuccess = result.respData.tranSts;
                            var isSuccess2 = result.respData.bizCode.Equals("0000");
                            // && binds before ||. The refund counts as failed when bizCode is not
                            // "0000", or when tranSts is non-empty and not REFUNDSUC. For example,
                            // tranSts "" with bizCode "0000" passes, while tranSts "REFUNDSUC"
                            // with bizCode "1001" fails.
                            if (isSuccess.NotEmpty() && !isSuccess.Equals("REFUNDSUC") || !isSuccess2)
                            {
                                Toast.WaringGlobal("天阙发起退款失败：" + result.respData.bizMsg, 2);
                                return;
                            }

                            // Second request to the backend after the channel refund; it sends
                            // wallet_price in place of original_price and has no create_time.
                            ParamsMap map1 = new ParamsMap();
                            map1.Put("vip_no", vipNo);
                            map1.Put("no", recharNo);
                            map1.Put("pay_method", payMethod);
                            map1.Put("price", inPrice);
                            map1.Put("wallet_price", inOrigPrice);
                            try
                            {
                                HttpRequester.Post<BaseResult>(ApiClient.VIP_RECHARGE_REFUND, map1,
                                    new Success<BaseResult>(data =>
                                    {
                                        // The response can arrive after the dialog has closed, and
                                        // the isClosed checks then drop it.
                                        if (isClosed)
                                            return;
                                        if (data.IsSucceed())
                                        {
                                            ToastSuccess("退款成功", 2);
                                            // The ticket is printed from map, the first parameter
                                            // set, so it includes create_time.
                                            PrintManager.Get().PrintMemberRefundTicket(map);
                                            this.Close();
                                        }
                                        else
                                        {
                                            ToastWaring(data.getErrMsg(), 2);
                                        }
                                    }), new Error(err =>
                                    {
                                        if (isClosed)
                                            return;
                                        ToastWaring(err, 2);
                                    }));
                            }
                            catch (Exception)
                            {
                            }

                            // Returns here so the plain RECHARGE_REFUND request below is not sent
                            // as well.
                            return;
                        }


                        // Default path: one asynchronous request with map. Success shows a global
                        // toast, prints the ticket and closes the dialog; failure shows the error
                        // message.
                        HttpRequester.Post<BaseResult>(ApiClient.RECHARGE_REFUND, map,
                            new Success<BaseResult>(data2 =>
                            {
                                if (isClosed)
                                    return;
                                if (data2.IsSucceed())
                                {
                                    Toast.SuccessGlobal("退款成功", 2);
                                    PrintManager.Get().PrintMemberRefundTicket(map);
                                    this.Close();
                                }
                                else
                                {
                                    Toast.WaringGlobal(data2.getErrMsg(), 2);
                                }
                            }), new Error(err =>
                            {
                                if (isClosed)
                                    return;
                                Toast.WaringGlobal(err, 2);
                            }));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn(ex, "会员充值退款失败");
                    }
                    break;
                case "weightEvent":
                    // Only records the name for later OnGet pushes; no reply is sent.
                    this.Prop = param.prop;
                    break;
                case "toast":
                    var val = param.parameter.Get(param.url);
                    Toast.InfoGlobal(val);
                    break;
                case "showConfirm":
                    var val1 = param.parameter.Get(param.url);
                    // Confirming posts data "1" and cancelling posts "0"; both replies are named
                    // with the request's prop.
                    this.AlertDialog(val1, () =>
                    {
                        webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                        {
                            errcode = "0",
                            name = param.prop,
                            data = "1"
                        }));
                    }, () =>
                    {
                        webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                        {
                            errcode = "0",
                            name = param.prop,
                            data = "0"
                        }));
                    });
                    break;
            }
        }

        /// <summary>
        /// This dialog stops handling messages while the nested one is open. The nested dialog is
        /// shown modally after PostDelay, and when it closes InitializeAsync resubscribes and
        /// reloads Url.
        /// </summary>
        private void ShowMultifunctionDialog(string url)
        {
            if (this.webView.CoreWebView2 != null)
            {
                this.webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            }

            PostDelay(() =>
            {
                // The nested dialog gets no callback, so upData messages sent inside it do
                // nothing.
                var dialog = new MultifunctionDialog(url, null);
                dialog.Closed += (sender, args) =>
                {
                    InitializeAsync();
                };
                dialog.ShowDialog();
            });
        }

        // 重量变化时，向页面推送重量
        public void OnGet(float weight)
        {
            // Pushes weight divided by 1000, so 1250 becomes 1.25, then formatted by Format3. The
            // null-conditional chain skips the post while the browser has not been created.
            if (Prop.IsEmpty())
                Prop = "weightEvent";

            webView?.CoreWebView2?.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
            {
                errcode = "0",
                name = Prop,
                data = (weight / 1000).Format3()
            }));
        }
    }
}
