/*
 * Payment helpers for checkout: automatic rounding-off of the unpaid amount (抹零), the discount and
 * manual rounding dialogs, undoing a pay line with server refunds where needed, coupon entry and
 * member lookup. The rounding methods read CashierSetting from GlobalSetting, remove a previous
 * automatic 抹零 line and add a new amount through Order.Fraction. RemovePayMethod makes blocking
 * HttpRequester.PostSync calls and throws TaskException when a server step fails, so its callers
 * must catch it. The dialog helpers report outcomes only through the callbacks they are given.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using lorverel.module.coupon;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.view;
using lorverel.view.dialog;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.module.runnable.task;
using lorverel.net.HttpRequester;


namespace lorverel.util

{

    public static class PayBsProxy

    {

        /// <summary>

        /// 抹零

        /// </summary>

        /// <returns></returns>

        public static bool AutoErase(Order order, string curPayName = "") {

            // Returns true only when a nonzero amount was erased and applied to the order.
            CashierSetting s = GlobalSetting.Get().CashierSetting;

            if (!s.AutoEraseEnable)

                return false;

            if (string.IsNullOrEmpty(curPayName))

                curPayName = "";

            // EraseUnit -1 turns rounding off. Values 2 and 3 are mapped to 0 and 1, so 0 and 2
            // both erase below a tenth and 1 and 3 both erase below one yuan, while any other
            // value falls to the tens case below.
            int unit = s.EraseUnit;

            switch (unit) {

                case -1:

                    return false;

                case 2:

                    unit = 0;

                    break;

                case 3:

                    unit = 1;

                    break;

            }

            // With EraseOnlyCash set, erasing needs the current pay to be 现金支付; with
            // EraseAfterDiscount set, the order must already hold a 打折 line.
            if (s.EraseOnlyCash && !curPayName.Equals("现金支付"))

                return false;

            if (s.EraseAfterDiscount && !order.ContainPay("打折"))

                return false;

            // A manual 抹零 line blocks automatic erasing. An automatic one is removed so the amount
            // can be worked out again, unless cash has already been taken.
            PayMethod p = order.GetPayByName("抹零");

            if (p != null)

                if (!p.is_auto)

                    return false;

                else {

                    if (order.ContainPay("现金支付"))

                        return false;

                    order.RemovePay(p);

                }

            decimal erase;

            // lim is how many decimals the rounding branch keeps: 1 for tenths, 0 for yuan, and
            // negative in the tens case, where it is clamped to 0 below.
            int lim = 3 - unit - 2;

            decimal val;

            switch (unit)

            {

                case 0:

                    val = new decimal(System.Math.Round(0.1f, 1));

                    break;

                case 1:

                    val = new decimal(1f);

                    break;

                default:

                    val = new decimal(10f);

                    break;

            }



            // The unpaid float is turned into a decimal so the remainder arithmetic below is done
            // in decimal. Nothing is erased when the unpaid amount is at or below one unit, for
            // example 0.1 or less in the tenths case.
            decimal unpaid = new decimal(order.getUnpaidPrice());

            if (unpaid <= val)

                return false;

            // In round mode the erased amount is the unpaid amount minus what Trim2decimal keeps
            // at lim decimals. Otherwise it is the remainder by the unit: 12.37 % 0.1 gives 0.07
            // and 12.37 % 1 gives 0.37, leaving 12.30 or 12.00 to pay.
            if (s.EraseRound) {

                if (lim <= 0)

                    lim = 0;

                decimal sub = DecimalUtils.Trim2decimal(unpaid.ToString(CultureInfo.InvariantCulture), lim);

                erase = unpaid - sub;

            }

            else

                erase = unpaid % val;

            // Applied with Fraction's second flag set to true, whereas the manual path in
            // ShowEraseDialog passes false.
            if (erase != 0)

                order.Fraction((float) erase, true, false);

            return erase != 0;

        }

        /// <summary>
        /// Same rounding as AutoErase, but it also needs the 抹零 right from AuthManager, has no
        /// cash-only check at entry, and uses DecimalUtils.Trim in the round branch.
        /// </summary>
        public static bool AutoEraseOnlyMobile(Order order, string curPayName = "刷码支付") {

            CashierSetting s = GlobalSetting.Get().CashierSetting;

            if (!s.AutoEraseEnable)

                return false;

            if(!AuthManager.Get().able("抹零", false))

                return false;

            int unit = s.EraseUnit;

            switch (unit) {

                case -1:

                    return false;

                case 2:

                    unit = 0;

                    break;

                case 3:

                    unit = 1;

                    break;

            }

            if (s.EraseAfterDiscount && !order.ContainPay("打折"))

                return false;

            PayMethod p = order.GetPayByName("抹零");

            if (p != null)

                if (!p.is_auto)

                    return false;

                else {

                    // Here an automatic 抹零 line is kept when EraseOnlyCash is set and cash is
                    // present; otherwise it is removed and the amount is worked out again.
                    if (s.EraseOnlyCash && order.ContainPay("现金支付"))

                        return false;

                    order.RemovePay(p);

                }

            decimal erase;

            int lim = 3 - unit - 2;

            decimal val;

            switch (unit)

            {

                case 0:

                    val = new decimal(System.Math.Round(0.1f, 1));

                    break;

                case 1:

                    val = new decimal(1f);

                    break;

                default:

                    val = new decimal(10f);

                    break;

            }

            decimal unpaid = new decimal(order.getUnpaidPrice());

            if (unpaid <= val)

                return false;

            if (s.EraseRound) {

                if (lim <= 0)

                    lim = 0;

                decimal sub = new decimal(DecimalUtils.Trim(unpaid.ToString(CultureInfo.InvariantCulture), lim));

                erase = unpaid - sub;

            }

            else

                erase = unpaid % val;

            if (erase != 0)

                order.Fraction((float) erase, true, false);

            return erase != 0;

        }

        /// <summary>
        /// Picks the route to the discount dialog. Without the 打折 right an approval dialog is shown
        /// first; with it, an optional card swipe or typed password check applies.
        /// </summary>
        public static void ShowDiscountDialog(Window owner, Order order, System.Action<float> ac, System.Action<string>err)

        {
            //权限

            if (AuthManager.Get().unable("打折"))

            {

                ApplyForRightDialog dialog = new ApplyForRightDialog("打折", owner);

                dialog.SetListener(param => {

                    // The approval's parameter is read as a discount with three decimals and
                    // divided by 10 to give the limit, so "8.5" becomes 0.85.
                    ShowDiacountDialog(order, owner, ac, DecimalUtils.Trim(param, 3) / 10f);

                });

                dialog.ShowDialog();

            }

            else

            {

                var pwd = ShopConfigUtils.Get().GetDiscountRequiresPassword();

                if(pwd.NotEmpty())

                {

                    // A password set in ShopConfigUtils is checked either by card swipe or by
                    // typing; with no password the dialog opens directly.
                    if(ShopConfigUtils.Get().GetDiscountRequiresPasswordCard())

                    {

                        //刷卡

                        var d = new BrushCardInputPswDialog("整单打折", owner);

                        d.SetListing(isRight => {

                            if (isRight)

                                ShowDiacountDialog(order, owner, ac);

                        });

                        d.ShowDialog();

                    }

                    else

                    {

                        //手输密码

                        var d = new view.dialog.InputDialog.InputNumDialog(owner);

                        // The action returns false when the typed text differs from the stored
                        // password, and true after opening the discount dialog on an exact match.
                        d.SetAction(psw => {

                            if (!psw.Equals(pwd))

                                return false;

                            ShowDiacountDialog(order, owner, ac);

                            return true;

                        });

                        d.ShowDialog();

                    }

                }

                else

                {

                    ShowDiacountDialog(order, owner, ac);

                }

            }

        }


        public static void ShowDiacountDialog(Order order, Window owner, System.Action<float> ac, float limiting = 0)
        {
        }

        public static void ShowEraseDialog(Window window, Order order, System.Action<bool, string> ac) {

            // The largest amount that may be erased is the unpaid amount less 0.01, capped by
            // AuthManager's getMaxFraction, minus any 抹零 already on the order, and floored at 0.
            float able = 0;

            float unpaid = order.getUnpaidPrice();

            PayMethod erasePay = order.GetPayByName("抹零");

            if (able <= 0)

                able = AuthManager.Get().getMaxFraction();

            float max = unpaid - 0.01f;

            if (max > able)

                max = able;

            // For example unpaid 20, a max fraction of 5 and an existing 抹零 of 2 give min(19.99,
            // 5) - 2 = 3.
            if (erasePay != null)

                max = max - erasePay.price > 0 ? max - erasePay.price : 0;

            // When nothing is left to erase, a warning is shown and no dialog opens.
            if (max <= 0) {

                Toast.Waring("当前订单已不能抹零", 2);

                return;

            }

            view.dialog.InputDialog.InputNumDialog dialog = new view.dialog.InputDialog.InputNumDialog(window);

            dialog.SetLimit(max);

            dialog.tvHint.Text = "最高可抹零" + DecimalUtils.Format(max) + "元";

            dialog.SetAction(s => {

                // The typed amount is trimmed to two decimals and rejected only if it reaches the
                // unpaid total, with the upper cap left to SetLimit. An accepted value is applied
                // as a non-automatic erase and reported to ac as success.
                float val = DecimalUtils.Trim(s, 2);

                if (val >= unpaid)

                {

                    Toast.Waring("超出抹零限制", 2);

                    return false;

                }

                order.Fraction(val, false, false);

                ac?.Invoke(true, "");

                return true;

            });

            dialog.ShowDialog();

        }



        /// <summary>
        /// Undoes one pay line. Paid card, wallet, points and voucher pays are refunded on the
        /// server first. A failed refund throws TaskException and leaves the line in place.
        /// </summary>
        public static void RemovePayMethod(Window window, Order mOrder, PayMethod pay) {

            // A null pay, or one not in the order's pay_list, is ignored.
            if (pay == null || !mOrder.pay_list.Contains(pay))

                return;

            bool refund = false;

            string num;

            // Unpaid lines of any kind are dropped with no server call. The branches below run
            // only for paid lines, and their order decides which test wins when a line matches
            // more than one.
            if (!pay.paid)

                mOrder.pay_list.Remove(pay);

            else if (pay.isDiscount())

                mOrder.CancelDiscount();

            else if (pay.isGift())

                mOrder.CancelGift();

            else if(pay.isVipPriceDiscount())

                mOrder.CancelVipPrice();

            else if (pay.isShoppingCard()) {

                // A shopping card line without a pay_no is removed with no refund call. A null
                // reply is reported as a network failure; otherwise the server's errmsg is used.
                num = pay.pay_no;

                if (!string.IsNullOrEmpty(num)) {

                    ParamsMap map = new ParamsMap();

                    BaseResult baseResult = HttpRequester.PostSync<BaseResult>(ApiClient.REFUND_SHOPPING_CARD_PAY,

                        map.Put("no", num), 10);

                    if (baseResult == null) {

                        throw new TaskException("购物卡退款失败：网络不给力", "1");

                    }



                    if (!baseResult.IsSucceed()) {

                        throw new TaskException("购物卡退款失败：" + baseResult.errmsg, "1");

                    }



                }

                mOrder.pay_list.Remove(pay);

            }

            else if (pay.isWallet() || pay.isGiveWallet()) {

                // Wallet and gift-wallet lines are refunded by pay_no in the same way.
                string walletNo = pay.pay_no;

                if (!string.IsNullOrEmpty(walletNo)) {

                    ParamsMap map = new ParamsMap();

                    var baseResult =

                        HttpRequester.PostSync<BaseResult>(ApiClient.WALLET_PAY_REFUND, map.Put("pay_no", walletNo),

                            10);

                    if (baseResult == null) {

                        throw new TaskException("余额退款失败：网络不给力", "1");

                    }



                    if (!baseResult.IsSucceed()) {

                        throw new TaskException("余额退款失败：" + baseResult.errmsg, "1");

                    }



                }

                // If the refunded card belongs to the order's member, that member's local wallet
                // text goes up by the pay amount; for example 50 plus 20 becomes 70, formatted by
                // DecimalUtils.Format.
                Member order_member = mOrder.member;

                if (!string.IsNullOrEmpty(pay.card_no) && order_member != null &&

                    order_member.getCardNo().Equals(pay.card_no)) {

                    order_member.wallet = DecimalUtils.Format(DecimalUtils.Trim(order_member.wallet, 2) + pay.price);

                }

                mOrder.pay_list.Remove(pay);



            }

            else if (pay.isBonusPay()) {

                string bonusNo = pay.pay_no;

                // A points line with no pay_no is removed without a refund call.
                if (string.IsNullOrEmpty(bonusNo)) {

                    mOrder.pay_list.Remove(pay);

                    return;

                }

                ParamsMap map = new ParamsMap();

                LorsaliaResult<Member> baseResult = HttpRequester.PostSync<LorsaliaResult<Member>>(net.ApiClient.BONUS_REFUND,

                    map.Put("no", bonusNo),

                    10);

                if (baseResult == null) 
                {

                    throw new TaskException("积分退款失败：网络不给力", "1");

                }

                if (!baseResult.IsSucceed()) {

                    throw new TaskException("积分退款失败：" + baseResult.getErrMsg(), "1");

                }

                // The points line is removed only once its refund has succeeded.
                mOrder.pay_list.Remove(pay);



                // The refund reply carries a member; when its card number matches the order
                // member, the local points balance takes the server's value.
                Member curMMember = mOrder.member;

                if (baseResult?.data != null && baseResult.data.getCardNo().Equals(curMMember.getCardNo())) 

                    curMMember.bonus = baseResult.data.bonus;

            }

            else if (pay.is_coupon && pay.coupon_id.NotEmpty()) 
            {

                // Coupon lines are cancelled by shop id, order number and the pay's id; unlike the
                // refunds above, no timeout argument is passed.
                var map = new ParamsMap();

                map.Put("shop_id", ShopConfigUtils.Get().GetShopId());

                map.Put("no", pay.order_no);

                map.Put("verify_id", pay.id);

                var baseResult = HttpRequester.PostSync<BaseResult>(net.ApiClient.CANCEL_VERIFY, map);

                if (baseResult == null)

                    throw new TaskException("撤销团购券失败：" + pay.name, "1");

                if(!baseResult.IsSucceed())

                    throw new TaskException(baseResult.getErrMsg(), "1");

                mOrder.pay_list.Remove(pay);

            }

            else if(pay.isPromotionPay())

            {

                // Each promotion line first reverses its price difference on the order through the
                // matching Cancel method and is then removed from pay_list; the meet-price case
                // passes its promotion_id.
                mOrder.CancelPromotionPlanDiffPrice();

                mOrder.pay_list.Remove(pay);

            }

            else if (pay.isMeetCountReducePromotionPay())

            {

                mOrder.CancelPromotionStagedDiffPrice();

                mOrder.pay_list.Remove(pay);

            }
            else if(pay.isComboReducePromotionPay())

            {

                mOrder.CancelComboPromotionDiffPrice();

                mOrder.pay_list.Remove(pay);

            }

            else if (pay.isSpecialComboReducePromotionPay()) 
            {

                mOrder.CancelPromotionSpecialComboDiffPrice();

                mOrder.pay_list.Remove(pay);

            }
            else if (pay.isProExtraSpecialDiffPrice())
            {
                mOrder.CancelExtraSpecialDiffPrice();
                mOrder.pay_list.Remove(pay);

            }
            else if (pay.isProSecondSpecialPriceDiffPrice())
            {
                mOrder.CancelSecondSpecialPriceDiffPrice();
                mOrder.pay_list.Remove(pay);
            }

            else if (pay.isMeetPriceReducePromotionPay())

            {

                mOrder.CancelMeetPriceReducePrice(pay.promotion_id);

                mOrder.pay_list.Remove(pay);

            }

            else

                mOrder.pay_list.Remove(pay);

        }



        public static void ShowInputCouponDialog(Window window, Order order, System.Action<bool, PayMethod, string> ac) {

            // The dialog is built for OrderManager's current order, but the duplicate check walks
            // the order passed in. A coupon whose card_no matches an existing coupon line is
            // refused through ac with false.
            CouponCodeDialog dialog = new CouponCodeDialog(OrderManager.Get().GetOrder(), window) { ActionOk = coupon => {

                var card_no = coupon.card_no;

                foreach (var payMethod in order.pay_list)

                {

                    if (payMethod.is_coupon && payMethod.card_no.Equals(card_no))

                    {

                        ac?.Invoke(false, null, "不能使用相同优惠券：" + payMethod.name);

                        return;

                    }

                }

                ac?.Invoke(true, coupon, "");

            }

            };

            dialog.ShowDialog();

        }

        public static void LoginMember(Window window, System.Action<Member> action) {

            QueryMemberDialog dialog = new QueryMemberDialog("", window);

            // The chosen member is passed to action whether or not RightIsValid holds.
            dialog.setOKAction(member => {

                if (member.RightIsValid())

                {

                    action.Invoke(member);

                }

                else

                {

                    action.Invoke(member);

                }

            });

            dialog.ShowDialog();

        }



        public static void MemberSelectCoupon(Window window, string vipNo, System.Action<List<Voucher>> action) {

            // Returns silently when the window is inactive or no member number is given. Otherwise
            // it blocks on the coupon query, filtered to type 可用, and either passes the voucher
            // list to action or shows the server error as a toast.
            if (!window.IsActive)

                return;

            if (vipNo.IsEmpty())

                return;

            string company_id = ShopConfigUtils.Get().GetShop().company_id;

            string shopId = ShopConfigUtils.Get().GetShop().id;

            ParamsMap map = new ParamsMap();

            map.Put("company_id", company_id);

            map.Put("shop_id", shopId);

            map.Put("vip_no", vipNo);

            map.Put("type", "可用");

            QueryMemberCouponResult result = HttpRequester

                .PostSync<QueryMemberCouponResult>(ApiClient.QUERY_MEMBER_COUPON, map, 10);

            if (result.IsSucceed()) {

                List<Voucher> vouchers = result.result;

                action.Invoke(vouchers);

            }

            else

                Toast.Waring(result.getErrMsg(), 2);

        }

    }

}
