/*
 * Fetches a binding page address and the shop's current binding status for one takeout platform,
 * and shows them in a user control. InitData runs the two requests one after the other on the
 * thread pool. Each await resumes on the UI thread, so the results are written to the controls
 * directly. Closing the binding dialog calls InitData again to refresh the shown status.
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
    public partial class BindingELeMoFragment : BaseUserControl
    {
        /// <summary>
        /// Address passed to the binding dialog. It stays empty until an address request succeeds,
        /// and a later failed request keeps the previous value.
        /// </summary>
        private string Url = "";

        public BindingELeMoFragment()
        {
            InitializeComponent();
        }

        protected override async void InitData()
        {
            pbLoading.Visibility = Visibility.Visible;
            Map<String, String> map = new Map<string, string>();
            map.Put("type", "饿了么");

            var result = await Task.Run(() => HttpRequester.PostSync<GetThirdPartyResult>(ApiClient.GET_ELM_MAP_URL, map, 10));
            if (result.IsSucceed())
            {
                Url = result.result;
            }

            var bdResult = await Task.Run(() => HttpRequester.PostSync<GetThirdPartyStatusResult>(ApiClient.GET_SHOP_BIND_STATUS, map, 10));
            if (bdResult.IsSucceed())
            {
                tbShopName.Text = "门店名称：" + bdResult.result.shop_name;
                tbBdStatus.Text = "当前绑定状态：" + bdResult.result.status;
            }
            // The bar is hidden only after both requests return; if either request throws, this
            // line is not reached and the bar stays visible.
            pbLoading.Visibility = Visibility.Collapsed;
        }

        protected override void InitView()
        {
            btBingding.Click += (sender, args) =>
            {
                BingdingELM();
                args.Handled = true;
            };
        }

        /// <summary>
        /// 饿了么的绑定
        /// </summary>
        private void BingdingELM()
        {
            MultifunctionDialogV2 dialog = new MultifunctionDialogV2("绑定饿了么外卖", Url)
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
