/*
 * Shows the order's totals, the paid amount, the change due and the logged-in member, and toggles
 * member login from the member button. It registers on the PayActionEventBus and redraws totals
 * and member text after each payment, login and logout, while cash input changes update only the
 * change figure. Logins and logouts done here are broadcast back through the bus, so Subscriber
 * must be called before the member button is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hotkey;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.view.control.paywindow
{
    /// <summary>
    /// PayInfoControl.xaml 的交互逻辑
    /// </summary>
    public partial class PayInfoControl : UserControl, PayActionWatcher
    {
        private OrderManager mOrderMng;
        private Order mOrder;
        private PayActionEventBus mEventBus;

        public PayInfoControl()
        {
            InitializeComponent();
            Init();
        }
        private void Init()
        {
            mOrderMng = OrderManager.Get();
            mOrder = mOrderMng.GetOrder();
            btnMember.Click += (o, e) => { OnClickMemberContainer(); e.Handled = true; };
        }
        /// <summary>
        /// Phone numbers of 11 or more characters are masked, keeping the first three and
        /// characters 8 to 11, e.g. 13812345678 becomes 138****5678; balance and points are then
        /// appended on a new line.
        /// </summary>
        public void RefreshUI()
        {
            Order order = mOrder;
            tvTotalPrice.Text = order.getTotalPrice().Format();
            tvDiscountedPrice.Text = order.getDiscountsPrice().Format();
            tvRealPrice.Text = order.getUnpaidPrice().Format();
            tvRealPaidPrice.Text = order.GetRealPaidPrice().Format();
            tvChangePrice.Text = "￥" + order.change_price.Format();
            string tel = "未登录";
            if (order.isLogined())
            {
                tel = order.member.tel;
                if (tel.Length >= 11)
                {
                    tel = tel.Substring(0, 3) + "****" + tel.Substring(7, 4);
                }
                tel = tel + "\t\n余额:" + order.member.wallet + ",积分:" + order.member.bonus.ToString();
            }
            btnMember.Content = "会员号:" + tel;
        }

        public void OnPayOnce(PayMethod payMethod)
        {
            RefreshUI();
        }

        public void OnPayItemSelected(PayItemModel payItem)
        {
            // Change is shown only for cash, so selecting any other item resets it to zero.
            if (!payItem.Name.Equals("现金支付")) tvChangePrice.Text = "0.00";
        }

        public void OnMemberLogin(Member member)
        {
            RefreshUI();
        }

        public void OnMemberLogout(Member member)
        {
            RefreshUI();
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
        /// <summary>
        /// Change is the entered cash above the unpaid amount: 100 entered against 86.50 unpaid
        /// shows 13.50, while amounts at or below the unpaid amount show 0.
        /// </summary>
        public void OnInputPriceChanged(string payMethod, string value)
        {
            if (!payMethod.Equals("现金支付")) return;
            float unpaidPrice = mOrder.getUnpaidPrice();
            float inputPrice = value.Trim(2);
            float changePrice = 0;
            if (inputPrice > unpaidPrice)
            {
                changePrice = (inputPrice - unpaidPrice).Trim(2);
            }
            tvChangePrice.Text = changePrice.Format();
        }
        /// <summary>
        /// Works as a toggle. A logged-in member is logged out and announced using the member
        /// object captured before logout; otherwise the login dialog runs, and a successful login
        /// is applied and announced.
        /// </summary>
        public void OnClickMemberContainer()
        {
            Order order = mOrder;
            if (order.isLogined())
            {
                Member failMember = order.member;
                order.LogoutMenber();
                btnMember.FontSize = 17;
                mEventBus.NotifyForMemberLogout(failMember);
            }
            else
            {
                PayBsProxy.LoginMember(Window.GetWindow(this), (Member member) =>
                {
                    order.LoginMember(member);//登录会员
                    mEventBus.NotifyForMemberLogin(member);
                });
            }
        }

        public void Subscriber(PayActionEventBus eventBus)
        {
            mEventBus = eventBus;
            eventBus.Register(this);
            Map<Key, Action> map = new Map<Key, Action>();
            HotKeyManager.Get().Register(eventBus, map);
        }
    }
}
