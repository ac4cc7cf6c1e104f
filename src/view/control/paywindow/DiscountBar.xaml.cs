/*
 * Provides the pay window's row of whole-order actions: rounding the total down to a whole unit or
 * to a tenth, whole-order discount or bargained price, member points deduction, coupon redemption
 * and manual write-off. Each click handler on the row runs one of these actions and marks the
 * mouse event handled. All actions work on the current order taken from OrderManager at
 * construction. Actions that change the order or add a payment announce it through the
 * PayActionEventBus, which only Subscriber sets, so Subscriber must run before any such action.
 * Points and coupon payments are appended to the order's pay list and broadcast both as a new
 * payment and as an order change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.hotkey;
using static System.Convert;
using static lorverel.util.StringExtensions;
using static lorverel.util.DecimalExtensions;

namespace lorverel.view.control.paywindow
{
    /// <summary>
    /// DiscountBar.xaml 的交互逻辑
    /// </summary>
    public partial class DiscountBar : UserControl
    {
        /// <summary>
        /// Set only in Subscriber; the rounding, discount, points and coupon actions all call it,
        /// so it must be assigned before they run.
        /// </summary>
        private PayActionEventBus mEventBus;
        /// <summary>
        /// Fetched once at construction and never re-read, so every action works on whichever order
        /// object OrderManager returned then.
        /// </summary>
        private Order mOrder;
        /// <summary>
        /// Callback for the host: invoked with "手动核销" and 0 when the write-off item is clicked, and
        /// with "打折" and the applied rate after a whole-order discount.
        /// </summary>
        public Action<string, float> ActionAfterDiscount;
        public DiscountBar()
        {
            InitializeComponent();
            InitData();
            InitView();
        }
        private void InitData()
        {
            mOrder = OrderManager.Get().GetOrder();
        }
        private void InitView()
        {
            // Each handler sets Handled after its action so the click goes no further along the
            // same routed event.
            crlDiscount.PreviewMouseLeftButtonUp += (o, e) =>
            {
                OrderDiscountOrBargain();
                e.Handled = true;
            };
            crlErasePenny.PreviewMouseLeftButtonUp += (o, e) =>
            {
                ErasePenny();
                e.Handled = true;
            };
            crlEraseDime.PreviewMouseLeftButtonUp += (o, e) =>
            {
                EraseDime();
                e.Handled = true;
            };
            crlMemberBouns.PreviewMouseLeftButtonUp += (o, e) =>
            {
                MemberBounsPay();
                e.Handled = true;
            };
            SpWriteOffThis.PreviewMouseLeftButtonUp += (o, e) =>
            {
                ActionAfterDiscount?.Invoke("手动核销", 0);
                e.Handled = true;
            };
            crlCoupon.PreviewMouseLeftButtonUp += (o, e) =>
            {
                ShowCouponCodeDialog();
                e.Handled = true;
            };
        }
        /// <summary>
        /// Stores the bus for later notifications and registers an empty key map with
        /// HotKeyManager; this control does not register itself as a watcher, so it only sends
        /// events on the bus.
        /// </summary>
        public void Subscriber(PayActionEventBus eventBus)
        {
            mEventBus = eventBus;
            Map<Key, Action> map = new Map<Key, Action>();
            HotKeyManager.Get().Register(eventBus, map);
        }

        /// <summary>
        /// Rounds the total down to a whole unit by passing its fractional part to Fraction, e.g. a
        /// total of 23.47 gives 23.47 % 1 = 0.47. Totals of 0.01 or less are refused with a
        /// warning, and totals of 1 or less return without a message.
        /// </summary>
        public void EraseDime()
        {
            if (AuthManager.Get().unable("抹零"))
            {
                Toast.WaringGlobal("该员工没有抹零权限", 2);
                return;
            }
            float totalPrice = mOrder.getTotalPrice();
            var nextPrcie = totalPrice - (0.01f);
            if (nextPrcie <= 0)
            {
                Toast.WaringGlobal("当前订单已不能抹零", 2);
                return;
            }
            decimal a = 1;//抹零的精度设置
            a = Math.Round(a, 1);
            // The float total is converted to decimal so the remainder is computed in decimal
            // arithmetic rather than float.
            decimal r = (decimal)totalPrice;
            if (r <= a)
            {
                return;
            }
            decimal remainder = r % a;//获取 r按给的精度值处理后的余数 
            mOrder.Fraction((float)remainder, false, true);//（不再要求整单抹零由最后改动的商品来承担）
            // Announce the change so registered watchers refresh from the order.
            mEventBus.NotifyForOrderDataChanged();
        }
        /// <summary>
        /// Same flow as EraseDime with a precision of 0.1: a total of 23.47 gives 23.47 % 0.1 =
        /// 0.07, so only the part below the tenth is removed; totals of 0.1 or less return without
        /// a message.
        /// </summary>
        private void ErasePenny()
        {
            if (AuthManager.Get().unable("抹零"))
            {
                Toast.WaringGlobal("该员工没有抹零权限", 2);
                return;
            }
            float totalPrice = mOrder.getTotalPrice();
            float nextPrcie = totalPrice - (0.01f);
            if (nextPrcie <= 0)
            {
                Toast.WaringGlobal("当前订单已不能抹零", 2);
                return;
            }
            decimal feat = (decimal)0.1;//抹零的精度设置 1角
            feat = Math.Round(feat, 1);
            decimal totalPriceCompute = (decimal)totalPrice;
            if (totalPriceCompute <= feat)
            {
                return;
            }
            decimal remainder = totalPriceCompute % feat;//获取 r按给的精度值处理后的余数 
            mOrder.Fraction((float)remainder, false, true);
            mEventBus.NotifyForOrderDataChanged();
        }

        /// <summary>
        /// Needs the order-discount staff permission. It refuses while any pay list entry has type
        /// "支付", and names every product whose IsUnDiscount is true in one warning before refusing.
        /// Otherwise it opens the dialog, whose listener applies the chosen action and then
        /// announces an order change, even for an unrecognised action name.
        /// </summary>
        public void OrderDiscountOrBargain()
        {
            if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_ORDER_FOR_DISSCOUNT))
            {
                if (mOrder.pay_list.Any(method => method.type.Equals("支付")))
                {
                    Toast.WaringGlobal("当前已有支付项，不允许打折、议价", 2);
                    return;
                }
                //判断商品是否有允许全折扣
                string val = "商品";
                bool allow = true;
                foreach (var item in mOrder.pro_list.Where(pro => pro.IsUnDiscount()))//判断商品是否强制不打折 
                {
                    allow = false;
                    val += item.Name + ",";
                }
                if (!allow)
                {
                    val += "为强制不打折商品，禁止使用整单打折与议价功能";
                    Toast.WaringGlobal(val, 2);
                    return;
                }
                //dialog
                var dialog = new DiscountOrBargainDialog(null, mOrder);
                dialog.SetListener(//后台统计折扣
                    (string s, float v) =>
                    {

                        switch (s)
                        {

                            case "整单打折":
                                // The dialog value is on a tenths scale, so 8.5 becomes a rate of
                                // 0.85, trimmed to three decimals, before it is applied, reported
                                // and passed to the callback.
                                float rate = DecimalUtils.Trim(v / 10f, 3);
                                mOrder.Discount(rate, false, "整单打折");
                                Reporter.Get().discountForOrder(rate);
                                ActionAfterDiscount?.Invoke("打折", rate);
                                break;
                            case "整单议价":
                                // Strips each product's own price reductions before the new price
                                // is spread. The discount rate, promotion id and "tip" attachment
                                // are reset on every product, but only the first matching branch
                                // of the chain below is cleared per product, e.g. a product using
                                // the member price keeps its promotion difference.
                                foreach (var item in mOrder.pro_list)
                                {
                                    item.PromotionId = "";//2021年9月8日 去除整单议价活动和会员价和商品折扣
                                    item.RemoveAttachValue("tip");
                                    item.DiscountRate = 1f;
                                    if (item.UseVipPrice())
                                    {
                                        item.CancelVipPrice();
                                    }
                                    else if (item.PromotionDiffPrice > 0)
                                    {
                                        item.PromotionDiffPrice = 0;
                                    }
                                    else if (item.PromotionStagedDiffPrice > 0)
                                    {
                                        item.PromotionStagedDiffPrice = 0;
                                    }
                                    else if (item.PromotionComboDiffPrice > 0)
                                    {
                                        item.PromotionComboDiffPrice = 0;
                                    }
                                    else if (item.PromotionSpecialComboDiffPrice > 0)
                                    {
                                        item.PromotionSpecialComboDiffPrice = 0;
                                    }
                                    else if (item.use_trade)
                                    {
                                        item.trade_price = 0;
                                    }
                                    else if (item.SecondSpecialPriceDiffPrice > 0)
                                    {
                                        item.SecondSpecialPriceDiffPrice = 0;
                                    }
                                }
                                // Payments already in the pay list are discarded here, before the
                                // total is rescaled.
                                mOrder.pay_list.Clear();
                                // Scale factor from the total taken after the resets above: a
                                // total of 100 bargained to 90 gives 0.9, and each price is
                                // multiplied by it and trimmed to two decimals.
                                float times = DecimalUtils.Trim(v / mOrder.getTotalPrice(), 5);
                                foreach (var item in mOrder.pro_list)
                                {
                                    item.Price = DecimalUtils.Trim(item.Price * times, 2);
                                }
                                // Trimming each price can leave the new total a few cents off the
                                // bargained value; if the gap exceeds 0.001, a single line absorbs
                                // it.
                                if (Math.Abs(mOrder.getTotalPrice() - v) > 0.001)
                                {
                                    float de = v - mOrder.getTotalPrice();
                                    OrderPro op = null;
                                    try
                                    {
                                        // Prefers a line with quantity 1; First throws when none
                                        // matches, which moves on to the fallback.
                                        op = mOrder.pro_list.First(orderPro => Math.Abs(orderPro.Num - 1) < 0.0001);
                                    }
                                    catch (Exception)
                                    {
                                        try
                                        {
                                            //拆分商品为2行（一份商品为正常价格 一份商品为议价优惠后的价格 避免出现零元产品）
                                            OrderPro orderPro = mOrder.pro_list.First(pro => pro.Num > 1);
                                            // One unit is split off a line with quantity above 1
                                            // into a copy of quantity 1, and the copy takes the
                                            // whole difference.
                                            orderPro.Num -= 1;
                                            op = orderPro.Copy();
                                            op.Num = 1;
                                            mOrder.pro_list.Add(op);
                                        }
                                        catch (Exception)
                                        {
                                            // With no line of quantity above 1 either, the last
                                            // line is adjusted.
                                            op = mOrder.pro_list.Last();
                                        }
                                    }
                                    // Sets the unit price so the line total becomes its original
                                    // total plus the gap, e.g. an original 10.00 with a gap of
                                    // -0.03 and quantity 1 gives 9.97.
                                    op.Price = DecimalUtils.Trim((DecimalUtils.Trim(op.GetTotalOriginalPrice(), 2) + de) / op.Num, 2);
                                }
                                // Logs the order number, the order's reality price and the
                                // bargained value, then flags the order as bargained.
                                Reporter.Get().TypeOrderBargining("整单议价," + "单号" + mOrder.getNo() + ",原订单金额：" +
                                                                  DecimalUtils.Format(mOrder.orderRealityPrice) + ",议价金额：" + Format(v));
                                mOrder.isSetOrderBargain = true;
                                break;
                        }
                        mEventBus.NotifyForOrderDataChanged();
                    });

                dialog.ShowDialog();

            }
            else
            {
                Toast.WaringGlobal("没有打折的权限", 2);
            }
        }

        /// <summary>
        /// With no member logged in, payments of type "支付" must be cleared first. A login dialog
        /// then runs and, on success, logs the member in, announces it and continues to the points
        /// deduction. A logged-in member goes straight to the deduction.
        /// </summary>
        public void MemberBounsPay()
        {
            if (!mOrder.isLogined())
            {
                if (mOrder.pay_list.Any(method => method.type.Equals("支付")))
                {
                    Toast.WaringGlobal("当前已有支付项，请先清空支付后登录会员使用积分支付", 2);
                    return;
                }
                PayBsProxy.LoginMember(Window.GetWindow(this), 
                    (Member member) =>
                    {
                        mOrder.LoginMember(member, false);
                        mEventBus.NotifyForMemberLogin(member);
                        ComputeDeductionbouns();
                    }
                    );
            }
            else
            {
                ComputeDeductionbouns();
            }
        }
        /// <summary>
        /// Fetches the points conversion rate for the current shop, then offers the deduction in a
        /// confirmation dialog; confirming queues a BonusPayTask for the capped amount. Example:
        /// 500 points at a rate of 100 are worth 5.00, an unpaid amount of 3.20 caps the deduction
        /// at 3.20, and 320 points are charged.
        /// </summary>
        private void ComputeDeductionbouns()
        {
            Member member = mOrder.member;
            Map<string, string> param = new Map<string, string>();
            param.Put("shopId", ShopConfigUtils.Get().GetShop().id, KeyAlreadyExistAction.REPLACE);
            HttpRequester.Post<LorsaliaResult<Dictionary<string, string>>>(ApiClient.GET_BONUS_CONVERSION_RATE, param, 
                data =>
                {
                    if (data.IsSucceed())
                    {
                        float rate = data.data["rate"].ToFloat();
                        float unpaidPrice = mOrder.getUnpaidPrice();
                        // rate is points per yuan: points are worth bonus / rate. The deduction is
                        // capped at the unpaid amount, and the points charged are rate × limit.
                        float bouns = (member.bonus / rate).Trim(4);
                        float limit = Math.Min(unpaidPrice, bouns);
                        float needBonus = rate * limit;
                        var dialog = new AlertDialog((Window)null);
                        dialog.SetClickListener(()=>
                        {
                            // The task charges by order number, member card number and the yuan
                            // amount; the payment is added only after the task reports success.
                            TaskManager.Get().Enqueue(new BonusPayTask(mOrder.getNo(), member.getCardNo(), limit, ""), (TaskResult<BonusPayOrder> result) =>
                            {
                                if (result.IsSucceed)
                                {

                                    BonusPayOrder bonusPayOrder = result.Data;
                                    PayMethod method = PayMethod.newBonusPayMethod(bonusPayOrder);
                                    // The member's remaining points come from the server result,
                                    // trimmed to two decimals, rather than being computed locally.
                                    member.bonus = DecimalUtils.Trim(bonusPayOrder.left_amount.ToFloat(), 2);
                                    mOrder.pay_list.Add(method);
                                    mEventBus.NotifyForPayOnce(method);
                                    mEventBus.NotifyForOrderDataChanged();
                                }
                                else
                                {
                                    Toast.WaringGlobal(result.ErrMsg, 2);
                                }
                            });
                        });
                        dialog.SetHint(string.Format("当前会员积分可抵扣金额{0}元,需扣除{1}积分", limit, needBonus.Format())).SetText("抵扣", "取消");
                        dialog.ShowDialog();
                    }
                    else 
                    {
                        // A failed result and a request error both end with a warning, and no
                        // dialog is shown.
                        Toast.WaringGlobal("获取积分兑换比率异常：" +data.getErrMsg(),2);
                    }
                }
                , 
                (err) =>
                {
                    Toast.WaringGlobal("获取积分兑换比率异常：" + err, 2);
                });
        }

        /// <summary>
        /// Opens the coupon input dialog for the current order. A successful coupon becomes a
        /// payment that is added and announced like a points payment, while a failure shows the
        /// dialog's message.
        /// </summary>
        public void ShowCouponCodeDialog()
        {
            PayBsProxy.ShowInputCouponDialog(null, mOrder, (bool suc, PayMethod method, string msg) =>
            {
                if (suc)
                {
                    mOrder.pay_list.Add(method);
                    mEventBus.NotifyForPayOnce(method);
                    mEventBus.NotifyForOrderDataChanged();
                }
                else
                {
                    Toast.WaringGlobal(msg,2);
                }
            });
        }
    }
}
