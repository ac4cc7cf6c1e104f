/*
 * Callback contracts for order and payment events. OrderEventWatcher covers member login and
 * logout, added, deleted and edited items, added payments, data changes, finishing, clearing and
 * pay errors; LedUtils implements it and registers on OrderEventBus. PayActionWatcher covers
 * pay-screen actions, selected pay items and edited input amounts.
 */
using System;
using lorverel.module.member.model;
using lorverel.module.order.model;

namespace lorverel.module.order.@event
{
    public interface OrderEventWatcher
    {

        void OnMemberLogin(Member member);
        void OnMemberLogout(Member member);

        void OnAddedPro(OrderPro pro);
        void OnDelPro(OrderPro pro);
        void OnEditPro(OrderPro pro);

        void OnAddPayMethod(PayMethod payMethod);

        void OnOrderDataChanged();

        void OnPreFinish(Order order);

        void OnFinish(Order order);

        void OnClear(Order order);

        void OnManualClear(Order order);

        void OnPayError(PayMethod payMethod, string msg);

        void OnUnregister(OrderEventWatcher watcher);
    }

    public interface PayActionWatcher
    {
        void OnPayOnce(PayMethod payMethod);

        void OnPayItemSelected(PayItemModel payItem);

        void OnMemberLogin(Member member);

        void OnMemberLogout(Member member);

        void OnClickHangUp();

        void OnClickPay();

        void OnOrderDataChanged();

        void OnInputPriceChanged(String payMethod, String value);

    }

}
