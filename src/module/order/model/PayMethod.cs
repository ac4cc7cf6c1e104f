/*
 * Models one row of an order's settlement, either a payment ("支付") or a discount ("优惠"), and the
 * isXxx checks recognise a row only when both its name and its type match. The parameterless
 * constructor leaves type "支付" and paid false; the three-argument constructor sets paid true, and
 * every discount factory goes through NewDiscount, which reuses that constructor and then switches
 * type to "优惠". Voucher, group-buy voucher and points-redemption rows are returned with paid
 * false, so they still have to be settled before the order is finished. Each factory fixes the
 * row's name, so renaming a factory's literal breaks the matching isXxx check. copy gives a
 * shallow clone.
 */
using System.Collections.Generic;
using lorverel.module.coupon;
using lorverel.module.member.model;
using lorverel.net.result;
using lorverel.util;
using Newtonsoft.Json;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 订单中的一条支付或优惠。type "支付" 是收款，type "优惠" 是减免（抹零、打折、会员价、促销、券...）；
    /// 优惠行按 name 区分，isXxx() 判断用的就是这些名称。
    /// </summary>
    public class PayMethod
    {
        public string id { get; set; }
        public string name { get; set; }

        /// <summary>
        /// "支付" 或 "优惠"
        /// </summary>
        public string type { get; set; } = "支付";

        /// <summary>
        /// 支付(或优惠)金额
        /// </summary>
        public float price { get; set; }

        /// <summary>
        /// 收银员输入的金额(现金支付时可能大于 price, 差额是找零)
        /// </summary>
        public float inputPrice { get; set; }

        /// <summary>
        /// 是否已经完成支付(扣款/核销)
        /// </summary>
        public bool paid { get; set; }

        public string pay_no { get; set; }
        public string first_no { get; set; }
        public string third_no { get; set; }
        public string transaction_id { get; set; }
        public string auth_code { get; set; }
        public string order_no { get; set; }

        /// <summary>
        /// 会员卡号/购物卡号/券号
        /// </summary>
        public string card_no { get; set; }

        /// <summary>
        /// 团购券(美团/抖音)的券id
        /// </summary>
        public string coupon_id { get; set; }
        public string promotion_id { get; set; }

        public bool is_coupon { get; set; }

        /// <summary>
        /// 扫码/输码得到的券, 结算时逐张核销
        /// </summary>
        public bool is_scan_voucher { get; set; }

        /// <summary>
        /// 自动抹零
        /// </summary>
        public bool is_auto { get; set; }
        public bool is_face_pay { get; set; }

        /// <summary>
        /// 扫顾客付款码收的款
        /// </summary>
        public bool is_barcode_pay { get; set; }

        /// <summary>
        /// 抵扣的积分
        /// </summary>
        public float deduct_bonus { get; set; }
        public float fee { get; set; }
        public float fee_back_price { get; set; }
        public int direct_payment { get; set; }

        /// <summary>
        /// 购物卡余额说明(打印小票用)
        /// </summary>
        public string balance { get; set; }
        public ICollection<Map<string, object>> shoppingcardinfo { get; set; }

        /// <summary>
        /// Name and Type are PascalCase views over the same backing fields and are kept out of
        /// JSON, so serialized output has only the lowercase keys.
        /// </summary>
        [JsonIgnore]
        public string Name { get => name; set => name = value; }

        [JsonIgnore]
        public string Type { get => type; set => type = value; }

        /// <summary>
        /// Display string produced by DecimalUtils.Format from price; it is read-only and not
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public string UIPrice { get => DecimalUtils.Format(price); }

        /// <summary>
        /// Leaves every field at its default: type "支付", paid false, amounts zero and strings null.
        /// </summary>
        public PayMethod()
        {
        }

        /// <summary>
        /// 已收的一笔款; 还要在结算时扣款/核销的(购物卡、积分换购...)由调用方置 paid=false
        /// </summary>
        public PayMethod(string name, float price, float inputPrice)
        {
            this.name = name;
            this.price = price;
            this.inputPrice = inputPrice;
            // The row counts as settled unless a caller or factory resets paid afterwards.
            paid = true;
        }

        /// <summary>
        /// 订单自身算出的优惠(已生效), 取消它就是取消对应的折扣/赠送/促销
        /// </summary>
        private static PayMethod NewDiscount(string name, float price)
        {
            // The one amount is used for both price and inputPrice, and type is overwritten after
            // the constructor has already set paid true, so for example NewDiscount("打折", 5) gives
            // a paid discount of 5 with inputPrice 5.
            return new PayMethod(name, price, price) { type = "优惠" };
        }

        /// <summary>
        /// Each payment check also requires type "支付", so a row named "现金支付" but typed "优惠" returns
        /// false.
        /// </summary>
        public bool isCashPay() => IsPay("现金支付");
        public bool isWallet() => IsPay("余额支付");
        public bool isGiveWallet() => IsPay("会员赠送余额支付");
        public bool isShoppingCard() => IsPay("购物卡");
        public bool isBonusPay() => IsPay("积分支付");

        /// <summary>
        /// Discount checks require type "优惠"; voucher rows keep the voucher's own name, so they
        /// match none of these and are told apart by is_coupon instead.
        /// </summary>
        public bool isDiscount() => IsDiscountOf("打折");
        public bool isGift() => IsDiscountOf("赠送");
        public bool isVipPriceDiscount() => IsDiscountOf("会员价");
        public bool isPromotionPay() => IsDiscountOf("满额优惠");
        public bool isMeetCountReducePromotionPay() => IsDiscountOf("阶梯优惠");
        public bool isMeetPriceReducePromotionPay() => IsDiscountOf("满减优惠");
        public bool isComboReducePromotionPay() => IsDiscountOf("组合优惠");
        public bool isSpecialComboReducePromotionPay() => IsDiscountOf("组合特价");
        public bool isBonusTrade() => IsDiscountOf("积分换购");
        public bool isVipDiscountQuotaReduce() => IsDiscountOf("会员折扣额度");
        public bool isProVipDiacountDatePay() => IsDiscountOf("会员日折扣");
        public bool isProExtraSpecialDiffPrice() => IsDiscountOf("超量特价");
        public bool isProSecondSpecialPriceDiffPrice() => IsDiscountOf("第二件特价");
        public bool isMassRetailPriceDiffPrice() => IsDiscountOf("量贩特价");

        private bool IsPay(string payName)
        {
            // The literal is the receiver, so a null name gives false instead of throwing.
            return payName.Equals(name) && "支付".Equals(type);
        }

        private bool IsDiscountOf(string discountName)
        {
            return discountName.Equals(name) && "优惠".Equals(type);
        }

        /// <summary>
        /// 抹零
        /// </summary>
        public static PayMethod newCleanFractionPaymethod(float price, bool isAuto = false)
        {
            // The amount goes through DecimalUtils.Trim with 2 first; the vip-price, promotion,
            // tier, combo and similar factories below store the amount exactly as given.
            var method = NewDiscount("抹零", DecimalUtils.Trim(price, 2));
            // isAuto defaults to false, so a call without it gives a manual write-off.
            method.is_auto = isAuto;
            return method;
        }

        /// <summary>
        /// 整单议价的优惠
        /// </summary>
        public static PayMethod newNegotiatedPricePaymethod(float price)
        {
            return NewDiscount("议价优惠", DecimalUtils.Trim(price, 2));
        }

        public static PayMethod newFriendVipPricePaymethod(float price)
        {
            return NewDiscount("好友会员价优惠", DecimalUtils.Trim(price, 2));
        }

        public static PayMethod newDiscountPaymethod(float price)
        {
            return NewDiscount("打折", DecimalUtils.Trim(price, 2));
        }

        public static PayMethod newGiftPaymethod(float price)
        {
            return NewDiscount("赠送", DecimalUtils.Trim(price, 2));
        }

        public static PayMethod newVipPricePaymethod(float price)
        {
            // No Trim here, unlike the write-off, negotiated, friend-price, discount and gift
            // factories.
            return NewDiscount("会员价", price);
        }

        /// <summary>
        /// 满额特价(促销计划)的差价
        /// </summary>
        public static PayMethod newPromotionPaymethod(float price)
        {
            return NewDiscount("满额优惠", price);
        }

        /// <summary>
        /// 阶梯(满件)减价的差价
        /// </summary>
        public static PayMethod newMeetCountReducePayMethod(float price)
        {
            return NewDiscount("阶梯优惠", price);
        }

        /// <summary>
        /// 满减活动, 记下活动id以便取消
        /// </summary>
        public static PayMethod newMeetPriceReducePayMethod(float price, string promotionId)
        {
            // This is the only factory that sets promotion_id.
            var method = NewDiscount("满减优惠", DecimalUtils.Trim(price, 2));
            method.promotion_id = promotionId;
            return method;
        }

        public static PayMethod newComboReducePayMethod(float price)
        {
            return NewDiscount("组合优惠", price);
        }

        public static PayMethod newSpecialComboReducePayMethod(float price)
        {
            return NewDiscount("组合特价", price);
        }

        /// <summary>
        /// 积分换购: price 是换购抵扣的金额, bonus 是需扣的积分
        /// </summary>
        public static PayMethod newBonusTradePayMethod(float price, float bonus, string orderNo)
        {
            // NewDiscount has already set paid true; it is reset to false below.
            var method = NewDiscount("积分换购", price);
            method.deduct_bonus = bonus;
            method.order_no = orderNo;
            // The points are deducted on the server when the order is paid (FinalPayTask).
            method.paid = false;
            return method;
        }

        public static PayMethod NewProVipDiacountDatePayMethodrice(float price)
        {
            return NewDiscount("会员日折扣", price);
        }

        public static PayMethod NewProExtraSpecialDiffPrice(float price)
        {
            return NewDiscount("超量特价", price);
        }

        public static PayMethod NewProSecondSpecialPriceDiffPrice(float price)
        {
            return NewDiscount("第二件特价", price);
        }

        public static PayMethod NewProMassRetailPriceDiffPrice(float price)
        {
            return NewDiscount("量贩特价", price);
        }

        /// <summary>
        /// 积分支付(已在服务端扣除积分)
        /// </summary>
        public static PayMethod newBonusPayMethod(BonusPayOrder order)
        {
            // The trimmed amount fills both price and inputPrice, and the points deducted are
            // trimmed the same way.
            var price = DecimalUtils.Trim(order.price, 2);
            return new PayMethod("积分支付", price, price)
            {
                pay_no = order.no,
                order_no = order.order_no,
                card_no = order.vip_no,
                deduct_bonus = DecimalUtils.Trim(order.bonus, 2),
                paid = true
            };
        }

        /// <summary>
        /// 优惠券; 未核销(paid=false), 结算时核销. isScanVoucher: 扫码/输码得到的券逐张核销, 否则按会员券批量核销
        /// </summary>
        public static PayMethod newVoucherPaymethod(Voucher voucher, string orderNo, bool isScanVoucher = false)
        {
            // The row takes the voucher's own name, not a fixed one, and is typed "优惠" with paid
            // false until redemption.
            var price = DecimalUtils.Trim(voucher.price, 2);
            return new PayMethod(voucher.name, price, price)
            {
                type = "优惠",
                id = voucher.id,
                card_no = voucher.no,
                order_no = orderNo,
                is_coupon = true,
                is_scan_voucher = isScanVoucher,
                paid = false
            };
        }

        /// <summary>
        /// 团购券(美团/抖音): 券的实收金额作为一笔收款, 核销成功后 paid=true; coupon_id 用于撤销核销
        /// </summary>
        public static PayMethod NewDYVoucherPaymethod(MtAndDy voucher, string couponId, string orderNo, float price)
        {
            // type is left at "支付", so the group-buy voucher counts as a payment of price, and
            // price is stored without Trim.
            return new PayMethod(voucher.title, price, price)
            {
                card_no = voucher.code,
                coupon_id = couponId,
                order_no = orderNo,
                is_coupon = true,
                is_scan_voucher = true,
                paid = false
            };
        }

        /// <summary>
        /// 团购券面值高于券实收时的差额优惠
        /// </summary>
        public static PayMethod NewDYVoucherDiscountPaymethod(MtAndDy voucher, string orderNo, float price)
        {
            // The discount shares card_no with the matching payment row from
            // NewDYVoucherPaymethod, which ties both rows to the same voucher code.
            var method = NewDiscount("团购券优惠", DecimalUtils.Trim(price, 2));
            method.card_no = voucher.code;
            method.order_no = orderNo;
            return method;
        }

        public PayMethod copy()
        {
            // MemberwiseClone copies field by field, so the shoppingcardinfo collection is shared
            // between the copy and the original.
            var method = (PayMethod)MemberwiseClone();
            return method;
        }
    }
}
