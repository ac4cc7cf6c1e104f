/*
 * Shows a bar of payment methods and turns a click or a hotkey on one of them into a
 * payment-method selection on a shared event bus. Init builds the fixed items, each with its
 * hotkey from PayShotCut. It also adds one extra item named after the first shop-configured method
 * when that list is non-empty. Every selection goes through SelectPayItem, which only notifies the
 * bus. The highlight changes in OnPayItemSelected, the watcher callback. Subscriber must be called
 * before selections have any effect, since it stores the bus and registers the hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hotkey;
using lorverel.module.member.model;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.view.control.paywindow
{
    /// <summary>
    /// PayMethodListBar.xaml 的交互逻辑
    /// </summary>
    public partial class PayMethodListBar : UserControl, PayActionWatcher
    {

        /// <summary>
        /// The order of these items fixes the ListBox indexes that OnPayItemSelected maps names to.
        /// </summary>
        private List<PayItemModel> mListPayItem { get; set; }
        //点击更多支付方式
        private PayItemModel PayItemMore;
        //当前选择的支付方式
        private PayItemModel mCurPayItem;

        /// <summary>
        /// Stays null until Subscriber runs, so earlier selections are silently dropped.
        /// </summary>
        private PayActionEventBus mEventBus;

        public PayMethodListBar()
        {
            InitializeComponent();
            this.Init();
        }



        /// <summary>
        /// 初始化支付方式
        /// </summary>
        private void Init()
        {
            var shotCut = PayShotCut.Get();
            this.mListPayItem = new List<PayItemModel>
            {
                 new PayItemModel() {Name="现金支付",HotKey=shotCut.CashPay , Url= "extend/payImg/ic_cash_pay.png" },
                 new PayItemModel() {Name="刷码支付",HotKey=shotCut.MicroPay , Url= "extend/payImg/ic_mobile_payment.png" },
                 new PayItemModel() {Name="购物卡支付",HotKey=shotCut.ShoppingCardPay , Url= "extend/payImg/ic_shoppingcard_pay.png" },
                 new PayItemModel() {Name="余额支付",HotKey=shotCut.WalletPay , Url= "extend/payImg/ic_member_pay.png" },
                 new PayItemModel() {Name="微信收款码记账",HotKey=shotCut.WechatAccounting , Url= "extend/payImg/ic_wx_pay.png" },
                 new PayItemModel() {Name="支付宝收款码记账",HotKey=shotCut.AlipayAccounting , Url= "extend/payImg/ic_zfb_pay.png" },
                 new PayItemModel() {Name="自定义支付",HotKey=shotCut.CustomPay1 , Url= "extend/payImg/ic_custom_pay.png" }
            };
            var payMethodList = ShopConfigUtils.Get().GetShopConfig().pay_method_list;
            // A null or empty configured list leaves only the seven fixed items.
            if (payMethodList != null && payMethodList.Count > 0)
            {
                //创建一个“更多”按钮
                this.mListPayItem.Add(new PayItemModel() { Name = payMethodList[0], HotKey = shotCut.MorePay, Url = "extend/payImg/ic_cash_pay.png" });
            }
            this.ListPayItem.ItemsSource = mListPayItem;
            //配置点击事件
            this.ListPayItem.PreviewMouseLeftButtonUp += (o, e) =>
            {
                // Walks up from the clicked element to its ListBoxItem, so a click on an icon or a
                // label still resolves; a click on empty list space gives null and is ignored.
                var item = ItemsControl.ContainerFromElement(this.ListPayItem, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item == null) return;

                var payItem = item.DataContext as PayItemModel;
                if (payItem != null)
                {
                    this.SelectPayItem(payItem);
                }
                // Marks the mouse-up handled only when it landed on an item.
                e.Handled = true;
            };
            this.ListPayItem.Items.Refresh();
        }



        /// <summary>
        /// 选放哪个支付方式
        /// </summary>
        /// <param name="item"></param>
        private void SelectPayItem(PayItemModel item)
        {
            if ((Object)item == (Object)PayItemMore)
            {
                return;
            }
            //分发支付方式选择
            this.mEventBus?.NotifyForPayItemSelected(item);
        }



        public void SelectPayItemByName(string name)
        {
            // Acts on the first item whose name matches exactly; an unknown name does nothing.
            foreach (var item in this.mListPayItem.Where(item=>item.Name.Equals(name)))
            {
                this.SelectPayItem(item);
                break;
            }
        }



        /// <summary>
        /// 当点击立即支付时，调起此方法
        /// </summary>
        public void OnPayOnce(PayMethod payMethod)
        {
        }

        public void OnPayItemSelected(PayItemModel payItem)
        {
            // Clears every flag first, so exactly one item ends up marked.
            this.mListPayItem.ForEach(p => p.Selected = false);
            // Maps names to their list positions, for example "余额支付" is the fourth item, index 3;
            // other names keep the current index.
            this.ListPayItem.SelectedIndex = payItem?.Name switch
            {
                "现金支付" => 0,
                "刷码支付" => 1,
                "余额支付" => 3,
                _ => this.ListPayItem.SelectedIndex
            };
            payItem.Selected = true;
            this.mCurPayItem = payItem;
            // Redraws the items so their templates pick up the changed Selected flags.
            this.ListPayItem.Items.Refresh();
        }

        public void OnMemberLogin(Member member)
        {
            // Jumps straight to wallet payment after a member logs in, if the cashier setting asks
            // for it.
            if (GlobalSetting.Get().CashierSetting.WalletPayAfterLogin) this.SelectPayItemByName("余额支付");
        }

        public void OnMemberLogout(Member member)
        {
        }

        public void OnClickHangUp()
        {
        }

        public void OnClickPay()
        {
        }

        public void OnOrderDataChanged()
        {
        }

        public void OnInputPriceChanged(string payMethod, string value)
        {
        }

        public void Subscriber(PayActionEventBus eventBus)
        {
            this.mEventBus = eventBus;
            // Registering makes this control receive the bus callbacks, including its own
            // selections.
            eventBus.Register(this);
            Map<Key, Action> keyMap = new Map<Key, Action>();
            foreach (var item in this.mListPayItem)
            {
                // Each lambda captures its own loop item, so every hotkey selects the item it was
                // built for.
                keyMap.Put(item.HotKey, () => this.SelectPayItem(item), KeyAlreadyExistAction.REPLACE);
            }
            HotKeyManager.Get().Register(eventBus, keyMap);
        }
    }
}
