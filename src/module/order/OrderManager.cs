/*
 * Owns the single till Order and is the path by which lines and payments change it. Each change is
 * made while holding a lock on the Order. Product changes then recompute promotions and discounts,
 * and the event bus is notified after the lock is released. addPro applies plan pricing first,
 * then merges or appends, and runs the member-pricing pass only on a newly appended line. Lines
 * appended while the Order is recounting skip all of this.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.promotion.promotionplan;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.module.order
{
    /// <summary>
    /// 收银台当前订单(单例)。购物车、支付窗口、促销和支付任务都经它读写同一张 Order；
    /// 商品或收款变动后重算促销与优惠，并通过 OrderEventBus 通知观察者(客显、操作日志、收银页)。
    /// </summary>
    public class OrderManager
    {
        private static OrderManager sInstance;

        /// <summary>
        /// Also used as the lock object for every change made through this class.
        /// </summary>
        private readonly Order mOrder;

        private OrderManager()
        {
            mOrder = new Order();
        }

        public static OrderManager Get()
        {
            return sInstance ?? (sInstance = new OrderManager());
        }

        /// <summary>
        /// 重新登录时丢弃上一位收银员的订单
        /// </summary>
        public static void SetEmpty()
        {
            if (sInstance != null)
            {
                sInstance.mOrder.clear();
                sInstance.mOrder.gift_pro_list.Clear();
            }
            // The next Get builds a new manager with a new Order. Code still holding the old Order
            // sees it emptied, and no clear event is raised here, unlike in Clear.
            sInstance = null;
        }

        public Order GetOrder()
        {
            return mOrder;
        }

        /// <summary>
        /// 购物车商品行(就是订单里的列表，促销会直接改动它)
        /// </summary>
        public List<OrderPro> GetPros()
        {
            // Returns the live list and not a copy, so changes made through it skip the lock, the
            // recount and the events.
            return mOrder.pro_list;
        }

        /// <summary>
        /// 促销送出的赠品
        /// </summary>
        public List<OrderPro> GetGiftPros()
        {
            return mOrder.gift_pro_list;
        }

        /// <summary>
        /// 支付与优惠行
        /// </summary>
        public List<PayMethod> GetPays()
        {
            return mOrder.pay_list;
        }

        /// <summary>
        /// 加入商品。merge 时与已有的同一行(OrderPro.Equals)合并数量，否则总是新起一行；
        /// 之后重算促销、新行的会员折扣/会员价和各项优惠。订单重算时拆出来的行
        /// (Order.recountDiscountPrice 的积分换购)原样加入，不再重算，也不算收银员加购。
        /// </summary>
        public void addPro(OrderPro pro, bool merge = true)
        {
            // While Order.recountDiscountPrice runs, an added line goes straight into the list, so
            // a line added from inside a recount does not start another recount or raise an event.
            if (mOrder.IsRecounting)
            {
                mOrder.pro_list.Add(pro);
                return;
            }
            // The line reported to watchers: the existing line when the new one was merged into
            // it, otherwise the new line.
            OrderPro target = pro;
            lock (mOrder)
            {
                // 促销计划(特价方案)的价格记为差价和方案号，先于合并，与已记方案价的同一行相同
                PromotionUtils.get().onSale(pro);
                // Example: the cart already holds one unit of an item on the same plan, and two
                // more are added. The existing line becomes 3 and the passed object is not stored.
                OrderPro same = merge ? mOrder.pro_list.FirstOrDefault(item => IsSameLine(item, pro)) : null;
                if (same != null)
                {
                    same.AddNum(pro.Num);
                    target = same;
                }
                else
                {
                    mOrder.pro_list.Add(pro);
                }
                // A merged line gets no member-pricing pass here; only a newly appended line is
                // passed on.
                Recount(same == null ? pro : null);
            }
            // Raised after the lock is released, so watchers run without holding it.
            OrderEventBus.Get().NotifyForAddedPro(target);
        }

        /// <summary>
        /// 商品行被修改(数量、价格、赠品)后重算
        /// </summary>
        public void editPro(OrderPro pro)
        {
            // The caller changes the line first. Recount takes the lock itself.
            Recount();
            OrderEventBus.Get().NotifyForEditPro(pro);
        }

        public void delPro(OrderPro pro)
        {
            bool removed;
            lock (mOrder)
            {
                // List.Remove compares with OrderPro.Equals, so it removes the first line equal to
                // pro, which may be a different instance.
                removed = mOrder.pro_list.Remove(pro);
            }
            // When nothing was removed there is no recount and no event.
            if (!removed) return;
            // 删掉的行可能带着整单促销，剩下的行要重新计算
            if (!string.IsNullOrEmpty(pro.PromotionId)) PromotionManager.Get().cancelAllPromotion();
            Recount();
            OrderEventBus.Get().NotifyForDelPro(pro);
        }

        /// <summary>
        /// 记入一笔支付或优惠
        /// </summary>
        public void AddPay(PayMethod payMethod)
        {
            lock (mOrder)
            {
                // Only appends and notifies. No promotion or discount recount runs for a payment.
                mOrder.pay_list.Add(payMethod);
            }
            OrderEventBus.Get().NotifyForAddPayMethod(payMethod);
        }

        /// <summary>
        /// 清空当前订单(结账完成、挂单、清空购物车)
        /// </summary>
        public void Clear()
        {
            lock (mOrder)
            {
                // Watchers receive the same Order instance, now empty.
                mOrder.clear();
                mOrder.gift_pro_list.Clear();
            }
            OrderEventBus.Get().NotifyForClear(mOrder);
        }

        /// <summary>
        /// 促销取消或拆分后整理商品行：merge 把相同的行合并回一行；resort 让同一商品的行排在一起
        /// (按各商品第一次出现的先后)。列表在原处修改；促销计算中途调用，不单独通知。
        /// </summary>
        public void MergeAndResortPros(bool merge, bool resort)
        {
            lock (mOrder)
            {
                var pros = mOrder.pro_list;
                var result = new List<OrderPro>();
                foreach (var pro in pros)
                {
                    // The first occurrence is kept, and later equal lines add their Num to it and
                    // are dropped. Example: A(1), B(2), A(3) becomes A(4), B(2).
                    OrderPro same = merge ? result.FirstOrDefault(item => IsSameLine(item, pro)) : null;
                    if (same != null)
                    {
                        same.AddNum(pro.Num);
                    }
                    else
                    {
                        result.Add(pro);
                    }
                }

                if (resort)
                {
                    // GroupBy keeps keys in order of first appearance and keeps element order
                    // within each group. Example: A1, B, A2 (not merged) becomes A1, A2, B. A
                    // product's lines with different StyleId values form separate groups.
                    result = result.GroupBy(pro => pro.ProId + "_" + pro.StyleId)
                        .SelectMany(group => group)
                        .ToList();
                }

                // The same list instance is refilled, so references obtained from GetPros see the
                // result.
                pros.Clear();
                pros.AddRange(result);
            }
        }

        /// <summary>
        /// 重算促销和各项优惠；newPro 是新加入的行，先算促销再给它会员折扣/会员价(同 Order.LoginMember 的先后)
        /// </summary>
        private void Recount(OrderPro newPro = null)
        {
            lock (mOrder)
            {
                // Promotions are set up first. ApplyMember then checks each line's PromotionId,
                // and recountDiscountPrice runs last, on the final prices.
                if (PromotionManager.Get().Promotional(mOrder))
                {
                    PromotionManager.Get().setupOrder(mOrder);
                }
                if (newPro != null) ApplyMember(newPro);
                mOrder.recountDiscountPrice();
            }
        }

        /// <summary>
        /// 已登录会员时，新加入的行按 Order.LoginMember 的规则享受会员折扣和会员价
        /// </summary>
        private void ApplyMember(OrderPro pro)
        {
            var member = mOrder.member;
            if (member == null) return;
            if (ShopConfigUtils.Get().GetIsOnlyMemberPayApplyVipPirce()) return;
            // Lines with a hand-changed price or a promotion plan price never get member pricing.
            // A promotion line gets it only if its activity is found and shares the member
            // discount.
            if (pro.IsHandChangePrice || StringExtensions.NotEmpty(pro.PromotionPlanNo)) return;
            if (StringExtensions.NotEmpty(pro.PromotionId))
            {
                PromotionActivity activity = PromotionManager.Get().getPromotionById(pro.PromotionId);
                if (activity == null || !activity.SharedVipDiscount()) return;
            }

            float vipDiscountRate = member.getDiscountRate();
            bool isEnableVipPrice = ShopConfigUtils.Get().IsEnableVipPrice();
            // Only a rate strictly between 0 and 1 counts. getDiscountRate returns 1 for an empty
            // rate, which disables the discount.
            bool isEnableDiscount = vipDiscountRate > 0 && vipDiscountRate < 1 && ShopConfigUtils.Get().IsEnableDiscount();

            // A better discount already on the line is kept. Example: a line at 0.85 with a member
            // rate of 0.9 keeps 0.85, while an earlier member discount of 0.95 is replaced by 0.9.
            if (isEnableDiscount && !pro.IsGift && !pro.IsUnDiscount() && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣"))
                && !(pro.GetDiscountRate() < vipDiscountRate) && StringExtensions.NotEmpty(pro.ProId))
            {
                pro.SetDiscountRate(vipDiscountRate, "会员折扣");
            }

            if (isEnableVipPrice)
            {
                int index = member.getVipPriceIndex();
                // 已打折的行只有会员价和会员折扣同时开启时才再用会员价
                if (index > 0 && (!pro.IsDiscounted() || isEnableVipPrice && isEnableDiscount))
                {
                    pro.SetVipPriceIndex(index, false);
                }
            }
        }

        /// <summary>
        /// 两行是否为同一商品同一优惠(OrderPro.Equals)；没有商品 id 的行(无码商品)从不合并，
        /// 差价不同的行(第二件特价拆出的那件、促销计划价)也不合并，OrderPro.Equals 不比较差价
        /// </summary>
        private static bool IsSameLine(OrderPro a, OrderPro b)
        {
            // A line never matches itself, so the same instance added twice stays as two entries.
            if (ReferenceEquals(a, b)) return false;
            if (string.IsNullOrEmpty(a.ProId) || string.IsNullOrEmpty(b.ProId)) return false;
            if (!a.SecondSpecialPriceDiffPrice.Equals(b.SecondSpecialPriceDiffPrice) || !a.PromotionDiffPrice.Equals(b.PromotionDiffPrice)) return false;
            // A null in any of these fields keeps the lines apart; empty strings still allow a
            // merge.
            if (a.StyleId == null || b.StyleId == null || a.Remark == null || b.Remark == null) return false;
            if (a.PromotionPlanNo == null || b.PromotionPlanNo == null || a.PromotionId == null || b.PromotionId == null) return false;
            return a.Equals(b);
        }
    }
}
