/*
 * Hosts the member-list web page in a WebView2 control and serves the page's requests, including
 * member recharges. Startup, origin checking, message parsing and child-window handling follow the
 * same flow as the marketing page. A "payDialog" request runs OnClickRecharge synchronously inside
 * the message handler, so the reply is posted only after any authorization, payment or network
 * step has finished. OnClickRecharge validates the card, rights and amounts, then takes one of two
 * routes. It either shows a modal scan-payment dialog or posts the recharge to the server and
 * waits for the answer. Both routes end in OnRechargeResult, which clears the busy state, opens
 * the cash box for cash payments, prints a receipt and returns success.
 */
using System;
using System.Linq;
using System.Windows;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.module.setting;
using RestSharp;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.webview;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using lorverel.module.webview;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using lorverel.hardware;
using lorverel.hardware.printer;
using lorverel.hardware.printer.util;

namespace lorverel.view.control.menumain;

/// <summary>
/// Description for MemberMenuFragment.
/// </summary>
public partial class MemberMenuFragment : BaseUserControl
{
    /// <summary>
    /// Set just before a payment starts, and cleared by OnRechargeResult or by the scan dialog
    /// closing; while set, further recharge requests are refused.
    /// </summary>
    private bool mIsPaying = false;
    private const string PageUrl = "https://iot.shop.example/#/vipList?ic_enable=1&ic_interval=10000&H5Types=1";
    public MemberMenuFragment():base()
    {
        InitializeComponent();
    }
    protected override void InitData()
    {
        InitializeAsync();
    }
    protected override void InitView()
    {
        
    }
    
    /// <summary>
    /// Keys typed on the 会员 page belong to the web page: focus goes to it, so the key reaches it.
    /// </summary>
    public void HandleKeyDown(System.Windows.Input.Key key)
    {
        // Only focus is moved; the key argument itself is not used, and the already focused web
        // view receives the key.
        if (!webView.IsKeyboardFocusWithin)
            webView.Focus();
    }

    private async void InitializeAsync()
    {
        try
        {
            if(webView.CoreWebView2 != null) webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Navigate(PageUrl);
            webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
        }
        catch (Exception e)
        {
            LogHelper.Warn("界面初始化失败: " + e.Message);
            AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ", ProcessStartUtile.ProcessStart);
        }
    }

    private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Same origin gate as in the marketing page: only messages from the page's own server are
        // handled.
        if (!IsPageOrigin(e.Source)) return;
        string data;
        try
        {
            data = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            return;
        }
        // request.name selects the case, request.prop is echoed as the reply name, and request.url
        // usually serves as the key into request.parameter.
        RequestHttp request = JsonUtils.FromJson<RequestHttp>(data, false);
        string name = request.name;
        if(!name.NotEmpty()) return;
        switch (name)
        {
            case "getToken":
                webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                {
                    errcode = "0",
                    name = request.prop,
                    data = Frame.GetToken()
                }));
                break;
            case "getSn":
                webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                {
                    errcode = "0",
                    name = request.prop,
                    data = Frame.getSn()
                }));
                break;
            case "getKv":
                webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                {
                    errcode = "0",
                    name = request.prop,
                    data = Frame.getKv(request.url)
                }));
                break;
            case "putKv":
                Frame.putKv(request.url,request.parameter.Get(request.url));
                break;
            case "toast":
                Toast.InfoGlobal(request.parameter.Get(request.url));
                break;
            case "loading":
                var resultlading = request.parameter.Get(request.url);
                pbLoading.Visibility = resultlading.Equals("true") ? Visibility.Visible : Visibility.Collapsed;
                break;
            case "payDialog":
                // The value is the recharge JSON read under the key in request.url. The reply
                // carries errcode "0" with "成功" on success, or errcode "1" with "失败" otherwise.
                var json =  request.parameter.Get(request.url);
                if (OnClickRecharge(json))
                {
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = request.prop,
                        data = "成功"
                    }));
                }
                else
                {
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "1",
                        name = request.prop,
                        data = "失败"
                    }));
                }
                break;
            case "openWindow":
                // A URL without "?" gets "?H5Types=1", and one with a query gets "&H5Types=1".
                if (!request.url.Contains("?"))
                {
                    request.url += "?H5Types=1";
                }
                else
                {
                    request.url += "&H5Types=1";
                }
                ShowMultifunctionDialog(request.url);
                break;
            case "showConfirm":
                var result = request.parameter.Get(request.url);
                // The first callback answers "1" and the second answers "0", so the page can tell
                // the two choices apart.
                AlertDialog(result, () =>
                {
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = request.prop,
                        data = "1"
                    }));
                }, () =>
                {
                    webView.CoreWebView2.PostWebMessageAsString(JsonUtils.ToJson(new NewStringBaseResult()
                    {
                        errcode = "0",
                        name = request.prop,
                        data = "0"
                    }));
                });
                break;
        }
    }
    
    /// <summary>
    /// Returns true only when a recharge succeeded. Every refusal shows a warning toast and returns
    /// false, so the page receives the failure reply.
    /// </summary>
    private bool OnClickRecharge(string info)
    {
        if(info.IsEmpty()) return false;
        JObject parseObject = JObject.Parse(info);
        // Fields that are absent from the JSON become empty strings, so the checks below see ""
        // instead of null.
        string cardID = parseObject["card_no"]?.Value<string>() ?? "",
            payType = parseObject["pay_method"]?.Value<string>() ?? "",
            original = parseObject["price"]?.Value<string>() ?? "",
            promotion = parseObject["present_price"]?.Value<string>() ?? "";
        if (cardID.IsEmpty())
        {
            Toast.WaringGlobal("卡号为空，请稍后重试");
            return false;
        }
        
        // When the user lacks the recharge right, ApplyForRightDialog is shown modally. The flag
        // is read after ShowDialog returns and is true only if the dialog's listener fired.
        if (AuthManager.Get().unable("会员充值"))
        {
            bool comeOn = false;
            ApplyForRightDialog applyForRightDialog = new ApplyForRightDialog("会员充值");
            applyForRightDialog.SetListener((param) =>
            {
                comeOn = true;
            });
            applyForRightDialog.ShowDialog();
            if (!comeOn)
            {
                return false;
            }
        }
        if (payType.IsEmpty())
        {
            Toast.WaringGlobal("未选择支付方式");
            return false;
        }
        if (mIsPaying)
        {
            Toast.WaringGlobal("正在支付，请稍后");
            return false;
        }
        // DecimalUtils.Trim turns the price strings into numbers. d1 is the amount paid and d3 is
        // the amount credited, which includes the bonus.
        decimal d1 = new decimal(DecimalUtils.Trim(original));
        decimal d2 = new decimal(DecimalUtils.Trim(promotion));
        decimal d3 = d1 + d2;
        decimal d4 = new decimal(0.0d);
        // Both the paid amount and the total must be positive. For example, price "100" with
        // present_price "20" gives d1 = 100 and d3 = 120, which passes.
        if (d3 <= d4 || d1 <= d4)
        {
            Toast.WaringGlobal("错误的金额");
            return false;
        }
        // This holds only for a negative bonus. For example, price 100 with present_price -10
        // gives d3 = 90, which is below d1, so it is refused.
        if (d1 > d3)
        {
            Toast.WaringGlobal("充值金额不能小于支付金额");
            return false;
        }
        mIsPaying = true;
        if (payType.Equals("刷码支付"))
        {
            RechargeMicroPayDialog rechargeMicroPayDialog = new RechargeMicroPayDialog(d1, d3, cardID, "",
                Window.GetWindow(this));
            // For scan payments the busy flag is cleared when the dialog closes, whether or not
            // payment happened.
            rechargeMicroPayDialog.Closed += (sender, args) => { mIsPaying = false; };
            bool isSuccess = false;
            // ShowDialog blocks, so the listener's result is already set in isSuccess when the
            // method returns.
            rechargeMicroPayDialog.SetListener((result) =>
            {
                isSuccess = OnRechargeResult(result, d1);
            });
            rechargeMicroPayDialog.ShowDialog();
            return isSuccess;
        }
        else
        {
            pbLoading.Visibility = Visibility.Visible;
            ParamsMap paramsMap = new ParamsMap();
            paramsMap.Put("card_no", cardID);
            // Amounts are sent with two decimals ("F"). With the example above, original_price is
            // "120.00" and pay_detail has price "100.00" plus the chosen method.
            paramsMap.Put("original_price", d3.ToString("F"));
            JsonObject jsonObject = new JsonObject
            {
                ["pay_method"] = payType,
                ["price"] = d1.ToString("F")
            };
            string commitJson = jsonObject.ToString();
            paramsMap.Put("pay_detail", commitJson);
            MemberRechargeResult memberRechargeResult =
                HttpRequester.PostSync<MemberRechargeResult>(ApiClient.RECHARGE, paramsMap);
            // Only the method named "现金支付" counts as cash, which triggers opening the cash box on
            // success.
            return OnRechargeResult(memberRechargeResult, d1, payType.Equals("现金支付"));
        }
    }
    /// <summary>
    /// Shared end of both payment routes. It resets the busy flag and loading bar first, so they
    /// are cleared on success and on failure alike.
    /// </summary>
    private bool OnRechargeResult(MemberRechargeResult data, decimal payPrice, bool isCasePay = false)
    {
        mIsPaying = false;
        pbLoading.Visibility = Visibility.Collapsed;
        if (data.IsSucceed())
        {
            if (isCasePay) CashBoxUtils.OpenCashBox();
            try
            {
                string? temp = RechargeTicketFormat.MemberRechargeOrder(data);
                // Receipts go to ZkytPrintDll when the scale brand setting is "中科英泰". Otherwise a
                // print task is queued on "Printlpt" when PrintType > 0 or on "lpt" when it is 0
                // or less, with 50 as the last argument.
                if (GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("中科英泰"))
                {
                    ZkytPrintDll.ZkytPrint(temp);
                } else {
                    string str = GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "Printlpt" : "lpt";
                    TaskManager.Get().Add2Stack(new PrintTicketByFormatTextTask(temp), str, 50);
                }
            }
            catch (Exception e)
            {
                // A printing error is only toasted, and the method still returns true because the
                // recharge itself succeeded.
                Toast.WaringGlobal("打印失败," + e.Message);
            }
            return true;
        }
        // On a failed result the server's error message is shown and false is returned to the
        // page.
        Toast.WaringGlobal(data.getErrMsg());
        return false;
    }
    private static bool IsPageOrigin(string source)
    {
        // Scheme, host and port must match PageUrl, compared without case; sources that do not
        // parse as absolute URIs are rejected.
        return Uri.TryCreate(source, UriKind.Absolute, out Uri uri)
               && Uri.Compare(uri, new Uri(PageUrl), UriComponents.SchemeAndServer,
                   UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The handler is detached while the modal dialog is open, and the dialog's Closed event
    /// reloads the page and reattaches the handler through InitializeAsync.
    /// </summary>
    private void ShowMultifunctionDialog(string url)
    {
        if (webView.CoreWebView2 != null)
        {
            webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
        }
        PostDelay(() =>
        {
            MultifunctionDialog multifunctionDialog = new MultifunctionDialog(url);
            multifunctionDialog.Closed += (sender, args) => { InitializeAsync(); };
            multifunctionDialog.ShowDialog();
                      
        }, 100L, true);
    }
}
