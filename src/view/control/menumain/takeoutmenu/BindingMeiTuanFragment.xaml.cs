/*
 * Shows a contact phone hint, a binding page address and the shop's binding status for a second
 * takeout platform, and lets the user open the binding dialog. InitData sends the phone request
 * through the callback-style Post. It then runs the address and status requests back to back on a
 * background task and applies both results to the UI in a single Dispatcher.Invoke. InitData
 * returns before any of this completes. Closing the dialog re-runs InitData, which refreshes the
 * status.
 */
namespace lorverel.view.control.menumain.takeoutmenu
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using lorverel.net;
    using lorverel.net.HttpRequester;
    using lorverel.net.result;
    using lorverel.util;
    using lorverel.view.dialog;

    /// <summary>
    /// 新页面
    /// </summary>
    /// <seealso cref="lorverel.BaseUserControl" />
    /// <seealso cref="System.Windows.Markup.IComponentConnector" />
    public partial class BindingMeiTuanFragment : BaseUserControl
    {
        private string Url = "";

        public BindingMeiTuanFragment()
        {
            InitializeComponent();
        }


        protected override void InitData()
        {
            pbLoading.Visibility = Visibility.Visible;
            Map<String, String> map = new Map<string, string>();

            //获取bd人员信息
            HttpRequester.Post<getPromotersTelResult>(ApiClient.GET_PROMOTERS_TEL, map, data =>
            {
                // On failure the hint text is left as it was.
                if (!data.IsSucceed()) return;
                tbOpenQianniuhua.Text = "(非餐饮外卖请联系安装人员开通美团官方的牵牛花，电话:" + data.result + ")";
            });
            map.Put("type", "美团");

            Task.Factory.StartNew(() =>
            {
                var result = HttpRequester.PostSync<GetThirdPartyResult>(ApiClient.GET_MT_MAP_URL, map, 10);
                var bdResult = HttpRequester.PostSync<GetThirdPartyStatusResult>(ApiClient.GET_SHOP_BIND_STATUS, map, 10);
                // Invoke is needed because the text blocks and the progress bar belong to the UI
                // thread, while both requests ran on a pool thread.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (result.IsSucceed())
                    {
                        Url = result.result;
                    }

                    if (bdResult.IsSucceed())
                    {
                        tbShopName.Text = "门店名称：" + bdResult.result.shop_name;
                        tbBdStatus.Text = "当前绑定状态：" + bdResult.result.status;
                    }
                    pbLoading.Visibility = Visibility.Collapsed;
                }));
            });
        }

        protected override void InitView()
        {
            btBingding.Click += (sender, args) =>
            {
                BingdingMT();
                args.Handled = true;
            };
        }

        private void BingdingMT()
        {
            MultifunctionDialogV2 dialog = new MultifunctionDialogV2("绑定美团外卖", Url)
            {
            };
            dialog.Closed += (sender, args) =>
            {
                InitData();
            };
            dialog.ShowDialog();

        }
    }
}
