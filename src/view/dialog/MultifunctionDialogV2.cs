/*
 * Shows a titled dialog that hosts a web page in WebView2. InitView sets the title and makes the
 * back control close the dialog, and InitData creates the browser, navigates to Url and subscribes
 * to page messages. Incoming string messages are parsed as RequestHttp and dispatched on name, but
 * the switch has no cases, so every message ends without effect.
 */
using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using lorverel.module.webview;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// MultifunctionDialogV2.xaml 的交互逻辑
    /// </summary>
    public partial class MultifunctionDialogV2 : BaseDialog
    {
        /// <summary>
        /// Text shown in tbTitle; Url is navigated to as given, with no token added.
        /// </summary>
        private string Title;
        private string Url;

        public MultifunctionDialogV2(string title = "", string url = "", Window win = null) : base(win)
        {
            this.Title = title;
            this.Url = url;
            InitializeComponent();
        }

        protected override void InitData()
        {
            InitializeAsync();
        }

        protected override void InitView()
        {
            FullScreen(false);
            tbTitle.Text = this.Title;
            crlBack.OnClickDown((sender, args) =>
            {
                this.Close();
                // Marking the event handled stops the press from bubbling further up the element
                // tree.
                args.Handled = true;
            });
        }

        /// <summary>
        /// Any earlier subscription is removed before a new one is added, so repeated calls leave
        /// one handler; on failure the full Url goes into the warning log.
        /// </summary>
        private async void InitializeAsync()
        {
            if (this.webView.CoreWebView2 != null)
                this.webView.CoreWebView2.WebMessageReceived -= WebView2WebMessageReceived;
            try
            {
                await this.webView.EnsureCoreWebView2Async();
                this.webView.CoreWebView2.Navigate(Url);
                this.webView.CoreWebView2.WebMessageReceived += WebView2WebMessageReceived;
            }
            catch (Exception e)
            {
                LogHelper.Warn("初始化多功能界面失败：" + e.Message + ",路径：" + Url);
                this.AlertDialog("界面初始化失败，可能是缺少运行环境，是否前往安装? ",
                    ProcessStartUtile.ProcessStart, null, "确定", "取消");
            }
        }

        private void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string str;
            try
            {
                // Non-string messages throw ArgumentException and are ignored.
                str = e.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                return;
            }
            var param = JsonUtils.FromJson<RequestHttp>(str, false);
            string p1Name = param.name;

            // Empty names stop here; any other name reaches the empty switch.
            if (!p1Name.NotEmpty())
            {
                return;
            }

            switch (p1Name)
            {
            }
        }
    }
}
