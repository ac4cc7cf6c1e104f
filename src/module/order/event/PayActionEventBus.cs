/*
 * Each NotifyFor method turns one event into a call to the matching PayActionWatcher method
 * through the inherited Notify. The bus holds no state beyond the inherited watcher list.
 */
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.order.@event
{
    /// <summary>
    /// 支付窗口内的事件总线：每个 PayWindow 新建一个，窗口和它的各栏(PayMethodListBar、InputPriceBar、
    /// PayInfoControl、DiscountBar)登记为 PayActionWatcher，彼此通过它通知收款、选中支付方式、
    /// 会员登录/登出、确认支付和订单数据变化。窗口关闭时 Clear。
    /// </summary>
    public class PayActionEventBus : EventBus<PayActionWatcher>
    {
        /// <summary>
        /// Public, unlike the single OrderEventBus, so each payment window gets its own bus and
        /// watchers in different windows never hear each other's events.
        /// </summary>
        public PayActionEventBus()
        {
        }

        public void NotifyForPayOnce(PayMethod payMethod)
        {
            Notify(watcher => watcher.OnPayOnce(payMethod));
        }

        public void NotifyForPayItemSelected(PayItemModel payItem)
        {
            Notify(watcher => watcher.OnPayItemSelected(payItem));
        }

        public void NotifyForMemberLogin(Member member)
        {
            Notify(watcher => watcher.OnMemberLogin(member));
        }

        public void NotifyForMemberLogout(Member member)
        {
            Notify(watcher => watcher.OnMemberLogout(member));
        }

        public void NotifyForOnClickPay()
        {
            Notify(watcher => watcher.OnClickPay());
        }

        public void NotifyForOrderDataChanged()
        {
            Notify(watcher => watcher.OnOrderDataChanged());
        }

        /// <summary>
        /// Both the payment method and the entered amount are passed on as the raw strings
        /// received, without parsing.
        /// </summary>
        public void NotifyForInputPriceChanged(string payMethod, string value)
        {
            Notify(watcher => watcher.OnInputPriceChanged(payMethod, value));
        }
    }
}
