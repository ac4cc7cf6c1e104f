/*
 * Hosts a marketing web page in a WebView2 control and answers the requests that page posts to it.
 * InitData starts InitializeAsync, which loads the fixed page and subscribes
 * WebView2WebMessageReceived. That handler drops messages from other origins, parses the JSON text
 * into a RequestHttp and switches on its name. Replies go back through PostWebMessageAsString as a
 * NewStringBaseResult whose name repeats request.prop, so the page can match each reply to its
 * call. Opening a child window unsubscribes the handler, and closing that window runs
 * InitializeAsync again, which reloads the page and subscribes again.
 */
using System;
using System.Linq;
using System.Windows;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.module.setting;
using lorverel.module.webview;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using lorverel.module.webview;
using System.Windows.Forms;
using lorverel.net.result;
using Newtonsoft.Json.Linq;

namespace lorverel.view.control.menumain;

/// <summary>
/// MarketingMenuFrament.xaml 的交互逻辑
/// </summary>
public partial class MarketingMenuFrament : BaseUserControl
{
    /// <summary>
    /// Besides being the page that is loaded, this URL's scheme, host and port are the only origin
    /// IsPageOrigin accepts messages from.
    /// </summary>
    private const string PageUrl = "https://iot.shop.example/#/marketing?ic_enable=1&ic_interval=10000&H5Types=1";
    public MarketingMenuFrament() : base()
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
    /// As an async void method its exceptions cannot reach the caller, so every failure is caught
    /// and reported here.
    /// </summary>
    private async void InitializeAsync()
    {
        try
        {
            // This method also runs after each child dialog closes, so the handler is removed
            // before it is added; otherwise one message could be handled twice.
            if(webView.CoreWebView2 != null) webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            // CoreWebView2 is only usable after this await completes, so Navigate and the
            // subscription must come after it.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Navigate(PageUrl);
            webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
        }
        catch (Exception e)
        {
            LogHelper.Warn("界面初始化失败: " + e.Message);
            // Creating the WebView2 core can fail when its runtime is absent; confirming this
            // prompt runs ProcessStartUtile.ProcessStart.
            AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ", ProcessStartUtile.ProcessStart);
        }
    }

    private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are handled only from the page's own server, whatever path or route the page is
        // on.
        if (!IsPageOrigin(e.Source)) return;
        string data;
        try
        {
            // TryGetWebMessageAsString throws ArgumentException when the page posted a JSON value
            // rather than a string, so such messages are ignored.
            data = e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            return;
        }
        // In the parsed request, name picks the action, prop is echoed back in replies, and url
        // often serves as the key under which the value is read from parameter.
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
            case "toast":
                // For example, url "msg" with parameter holding msg = "Saved" shows the toast
                // "Saved".
                Toast.InfoGlobal(request.parameter.Get(request.url));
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
                // putKv stores the value and sends no reply.
                Frame.putKv(request.url,request.parameter.Get(request.url));
                break;
            case "loading":
                var resultlading = request.parameter.Get(request.url);
                // Only the exact string "true" shows the progress bar; any other value hides it.
                pbLoading.Visibility = resultlading.Equals("true") ? Visibility.Visible : Visibility.Collapsed;
                break;
            case "openWindow":
                // H5Types=1 is appended with the correct separator: "pay" becomes "pay?H5Types=1",
                // and "pay?id=3" becomes "pay?id=3&H5Types=1".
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
                // The first callback replies "1" and the second replies "0", both under
                // request.prop, so the page learns which button was chosen.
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
    /// Only scheme, host and port are compared, ignoring case; a malformed or relative source fails
    /// TryCreate and is rejected.
    /// </summary>
    private static bool IsPageOrigin(string source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out Uri uri)
               && Uri.Compare(uri, new Uri(PageUrl), UriComponents.SchemeAndServer,
                   UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The handler stays detached while the modal dialog is open. ShowDialog blocks until the
    /// dialog closes, and its Closed event then reloads the page and reattaches the handler through
    /// InitializeAsync.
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
