/*
 * Models one product line in a sale: its quantity, its base price and a set of per-unit markdown
 * amounts set from outside, from which it derives unit and line prices. GetSingleRealPrice picks
 * either the VIP price or the first positive markdown, subtracts any rebate, floors the result at
 * zero and then applies DiscountRate. GetRealPrice multiplies that by Num, and GetPostSetPrice may
 * swap in TotalPrice while the quantity is unchanged. The UI and Vice properties format these
 * values for display. Reading IsOriginalPrice can raise OriginalPrice, so the pricing getters are
 * not free of side effects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using lorverel.module.product.model;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 订单中的商品
    /// </summary>
    public class OrderPro
    {
        public string ProId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Cuts display names to their first 20 characters; names of 20 characters or fewer are
        /// returned unchanged.
        /// </summary>
        public string UIName { get => Name.NotEmpty() && Name.Length > 20 ? Name.Substring(0, 20) : Name; }
        public int Id { get; set; }
        public string Expire_date { get; set; }
        public string CreatTime { get; set; }

        /**
         * 价格是销售价
         */
        public float Price { get; set; }

        /*
         * 成本价
         */
        public float CostPrice { get; set; }
        public string loose_bar_code { get; set; }
        public string allowDiscount { get; set; }
        public string picUrl { get; set; }

        /**
         * 原始价格
         */
        public float OriginalPrice { get; set; }

        /**
         * 原始数量
         */
        public float OriginalNum { get; set; }
        public string CateId { get; set; }
        public string BrandId { get; set; }

        /// <summary>
        ///  当前的总价
        /// </summary>
        public float TotalPrice { get; set; } = 0;
        public string SupplierId { get; set; } = "";

        /// <summary>
        /// 库存数
        /// </summary>
        public float StockNum { get; set; }

        /// <summary>
        /// 是否是称重商品
        /// </summary>
        public bool IsLoose { get; set; }

        /// <summary>
        /// 备注说明(服务端返回 出现特价套餐也会有库存 库存数请依赖此属性计算)
        /// </summary>
        public string Remark { get; set; } = "";

        /// <summary>
        /// 当前购买数量
        /// </summary>
        public float Num { get; set; }
        /// <summary>
        /// Both default to empty so that Equals can call Equals on them for instances that never
        /// had them set.
        /// </summary>
        public string PromotionId { get; set; } = "";
        public string PromotionPlanNo { get; set; } = "";
        public bool isRights { get; set; }

        /// <summary>
        /// 打折的比例 1=100%
        /// </summary>
        private float discountRate = 1.0f;

        /// <summary>
        /// Clamps the value into 0..1: setting 1.5 stores 1 and setting -0.2 stores 0, so a rate
        /// can only lower a price. GetSingleRealPrice applies it last, after markdowns and the
        /// rebate.
        /// </summary>
        public float DiscountRate { get => discountRate; set 
            {
                if (value > 1)
                {
                    value = 1;
                }
                if (value < 0)
                {
                    value = 0;
                }
                discountRate = value;
            }
        }
        /// <summary>
        /// 折扣来源
        /// </summary>
        public string DiscountFrom { get; set; } = "未打折";
        /// <summary>
        /// Per-unit amount taken off by a VIP discount rate, as filled in by
        /// SetVipDiscountRatePrice. It applies only when no VIP price is used and none of the four
        /// markdowns checked before it in GetSingleRealPrice is positive.
        /// </summary>
        public float VipDiacountDatePrice { get; set; }
        public string Barcode { get; set; }

        /// <summary>
        /// 是否参与会员价计算
        /// </summary>
        public string IsCurrentPrices { get; set; }
        public string No { get; set; }
        public string UnitName { get; set; }
        public string StyleId { get; set; }

        /// <summary>
        /// 是否阻止促销活动赠送
        /// </summary>
        public bool intercept_promotion { get; set; }
        public bool isCheck { get; set; } = true;
        public bool IsRefundPro { get; set; } = false;

        public bool IsGift { get; set; }
        public string GiftFrom { get; set; } = "未赠送";

        /// <summary>
        /// 商品类型
        /// </summary>
        public string Type { get; set; } = "普通";

        /// <summary>
        /// 1-based position in VipPrices. Zero, a negative value or any value above VipPrices.Count
        /// means no VIP price, as UseVipPrice checks.
        /// </summary>
        public int VipPriceIndex { get; set; }

        /// <summary>
        ///  当前的价格是满减出来的
        /// </summary>
        public float PromotionDiffPrice { get; set; }

        /// <summary>
        ///  当前的价格是满减出来的
        /// </summary>
        public float MassRetailDiffPrice { get; set; }
        public float PromotionStagedDiffPrice { get; set; }
        public float ExtraSpecialDiffPrice { get; set; }

        /// <summary>
        /// 组合特价
        /// </summary>
        public float PromotionComboDiffPrice { get; set; }

        /// <summary>
        /// 特价借组合
        /// </summary>
        public float PromotionSpecialComboDiffPrice { get; set; }

        /// <summary>
        /// 第二件特价数量
        /// </summary>
        public float SecondSpecialPriceDiffPrice { get; set; }

        /// <summary>
        /// 当前的会员价格是临时设置的
        /// </summary>
        public bool isFriendPrice { get; set; } = false;

        /// <summary>
        /// 当左的商品是会员价格临时设置的
        /// </summary>
        public bool isFriendPro { get; set; } = false;

        /// <summary>
        /// 营业员信息
        /// </summary>
        public Staff SaleStaff { get; set; }

        /// <summary>
        /// 是否使用返利
        /// </summary>
        public bool use_trade { get; set; }
        public bool IsHandChangePrice { get; set; }

        /// <summary>
        /// 返利比例
        /// </summary>
        public float trade_bonus { get; set; }
        /// <summary>
        /// Rebate for the whole line: trade_bonus 0.5 with Num 3 gives 1.5.
        /// </summary>
        public float Trade_bonus { get => trade_bonus * Num; }
        public List<VipPrice> VipPrices { get; set; } = new List<VipPrice>();

        /// <summary>
        /// 返利后的价格
        /// </summary>
        public float trade_price { get; set; }
        /// <summary>
        /// Shows OriginalPrice, which a read of IsOriginalPrice may already have raised to the real
        /// unit price.
        /// </summary>
        public string UIPrice { get => DecimalUtils.Format(OriginalPrice); }
        public string UIRealPrice { get => DecimalUtils.Format(GetRealPrice()); }
        public string UIRealSinglePrice { get => DecimalUtils.Format(GetSingleRealPrice()); }
        public string UINum { get => DecimalUtils.Format3(Num) ; }
        /// <summary>
        /// Unlike UINum, this formats Num with the invariant culture and without DecimalUtils, so
        /// 1.5 always shows as "1.5".
        /// </summary>
        public string UINumV2 { get => Num.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Formats the line total at list price from GetTotalOriginalPrice, which can still come
        /// back as TotalPrice.
        /// </summary>
        public string UIRealyPrice { get => DecimalUtils.Format(GetTotalOriginalPrice()); }
        public string VicePrice { get => UIPrice + "元/" + UnitName; }
        public string ViceNum { get => UINum + UnitName; }
        public string ViceRealSinglePrice { get => UIRealSinglePrice + "元/" + UnitName; }
        public string ViceUIRealPrice { get => "￥" + UIRealPrice; }
        /// <summary>
        /// Recomputed on every read and can change OriginalPrice; see GetIsOriginalPrice.
        /// </summary>
        public bool IsOriginalPrice { get => GetIsOriginalPrice(); }

        /// <summary>
        /// Set only through UseSpecialCombo(bool) and carried over by Copy; no price calculation
        /// here reads it.
        /// </summary>
        private bool use_special_combo = false;

        /// <summary>
        /// 附加的信息
        /// </summary>
        private Map<string, object> attachInfo;

        public OrderPro()
        {
        }

        public OrderPro(Product product)
        {
            // Price and OriginalPrice start equal, as do Num and OriginalNum. GetPostSetPrice
            // therefore treats the line as unchanged until Num is edited.
            OriginalPrice = Price = DecimalUtils.Parse(product.price);
            OriginalNum = Num = DecimalUtils.Trim(string.IsNullOrEmpty(product.num) ? "1" : product.num, 3);
            // An empty num becomes "1" above. A num that trims to 0 becomes 1 here, but
            // OriginalNum stays 0, so GetPostSetPrice's unchanged-quantity test fails and
            // TotalPrice is not substituted.
            if (Num == 0)
            {
                Num = 1;
            }
            allowDiscount = product.allow_discount;
            picUrl = product.pic_url;
            Name = product.name;
            Id = product.id;
            ProId = product.proid;
            CostPrice = DecimalUtils.Parse(product.cost_price);
            CateId = product.cate_id;
            BrandId = product.brand_id;
            UnitName = product.unit_name;
            // A missing sku_no becomes "0", so StyleId is never null for a line built from a
            // Product.
            StyleId = !string.IsNullOrEmpty(product.sku_no) ? product.sku_no : "0";
            Barcode = product.bar_code;
            IsCurrentPrices = product.is_current_prices;
            No = product.no;
            IsGift = product.is_gift;
            GiftFrom = product.gift_from;
            Type = product.type;
            StockNum = DecimalUtils.Trim(product.stock_sum, 2);
            IsLoose = product.is_loose;
            Expire_date = product.expire_date;
            CreatTime = product.create_time;
            // Source line total. GetPostSetPrice returns it in place of computed totals while Num
            // still equals OriginalNum.
            TotalPrice = product.total_price;
            // Weighed items use loose_bar_code as Barcode, replacing the bar_code set above.
            if (IsLoose)
            {
                Barcode = product.loose_bar_code;
            }
            SupplierId = product.supplier_id;
            intercept_promotion = product.intercept_promotion;
            // Keeps the empty default list when the product has no VIP prices, so VipPrices is not
            // null on this path.
            if (product.vip_price != null && product.vip_price.Count > 0)
            {
                VipPrices = product.vip_price;
            }
            IsRefundPro = product.is_refund_pro;
        }

        /// <summary>
        /// Compares the list price with the real unit price. If VIP pricing ever makes the real
        /// price higher, OriginalPrice is raised to match and true is returned. Otherwise the
        /// result is true only on exact equality: Price 10 with no markdowns gives true, while a
        /// markdown of 2 gives 8 and false. A gift's real price is 0, so it is false unless
        /// OriginalPrice is 0.
        /// </summary>
        private bool GetIsOriginalPrice()
        {
            /*
             * 商品加上优惠活动最终的差价
             */
            if (OriginalPrice < GetSingleRealPrice())
            {
                //会员价
                OriginalPrice = GetSingleRealPrice();
                return true;
            }
            else
            {
                return OriginalPrice.Equals(GetSingleRealPrice());
            }
        }

        /// <summary>
        /// 返回该商品的单个商品的原始价格
        /// </summary>
        /// <returns>该商品的单个商品的原始价格</returns>
        public float GetSingleOriginalPrice()
        {
            return DecimalUtils.Trim(Price);
        }

        /// <summary>
        /// 返回该商品的总的原始售价价格，包含数量
        /// </summary>
        /// <returns>该商品的总的原始价格，包含数量</returns>
        public float GetTotalOriginalPrice()
        {
            // The multiplication is done in decimal so that float product error does not appear
            // before trimming. Passing false sends GetPostSetPrice straight to its second branch.
            decimal retailPrice = Convert.ToDecimal(Price);
            decimal num = Convert.ToDecimal(Num);
            decimal totalRetailPrice = retailPrice * num;
            return GetPostSetPrice((float)totalRetailPrice, false);
        }

        /// <summary>
        /// 返回该商品的总的实际价格，包含数量
        /// </summary>
        /// <returns>该商品的总的实际价格</returns>
        public float GetRealPrice()
        {
            // Starts from the real unit price, so gifts give 0, and the VIP price, markdowns,
            // rebate and rate are all included before GetPostSetPrice runs.
            decimal num = Convert.ToDecimal(Num);
            decimal singleRealPrice = Convert.ToDecimal(GetSingleRealPrice());
            decimal totalRetailPrice = singleRealPrice * num;
            return GetPostSetPrice((float)totalRetailPrice);
        }
        /// <summary>
        /// 特殊处理逻辑,请注意 输入参数不要再参与计算了
        /// </summary>
        /// <param name="realPrice"></param>
        /// <returns></returns>
        private float GetPostSetPrice(float realPrice, bool isDiscountPrice = true)
        {
            // This branch runs only when a source TotalPrice exists, Num still equals OriginalNum,
            // this is a discounted total and the price was not set by hand. Then an undiscounted
            // line, or one with a full-reduction markdown, returns TotalPrice; any other line
            // keeps the computed value. For example, Price 3, Num 2 and TotalPrice 5.5 with no
            // markdowns computes 6 but returns 5.5.
            if (TotalPrice > 0 && Math.Abs(OriginalNum - Num) < 0.0001F && isDiscountPrice && !IsHandChangePrice)
            {
                //特价--
                realPrice = IsOriginalPrice ? DecimalUtils.Trim(TotalPrice) : DecimalUtils.Trim(PromotionDiffPrice > 0 ? TotalPrice : realPrice);
            }
            else
            {
                // Reached for list-price totals or when the test above fails. TotalPrice still
                // replaces the result when the line is at list price, is not hand-priced, has an
                // unchanged quantity and the two values differ by more than 0.001.
                realPrice = DecimalUtils.Trim(realPrice);
                if ((IsOriginalPrice && (!IsHandChangePrice)) &&
                    (TotalPrice > 0 && Math.Abs(OriginalNum - Num) < 0.0001F && (Math.Abs(realPrice - TotalPrice) > 0.001F))
                )
                {
                    realPrice = TotalPrice;
                }
            }

            return DecimalUtils.Trim(realPrice);
        }

        /// <summary>
        /// 返回该商品的单个商品的实际价格，商品不论是原价销售还是打折，或享受会员价格都包含在这个价格中
        /// 如果零售额原价是3元，经过满额减5块，则这个值为-2元，如果经过满额打折满100%减3元，也不会更改
        /// 不会影响任何订单的统计
        /// </summary>
        /// <returns>该商品的实际价格</returns>
        public float GetSingleRealPrice()
        {
            // Gifts are free whatever markdowns, VIP price or rate they carry.
            if (IsGift)
            {
                //如果是商品赠送
                return 0;
            }
            float singleRealPrice = GetSingleOriginalPrice();
            // Only one adjustment applies, in this order: the VIP price, then the first positive
            // of the full-reduction, staged, combo, special-combo, VIP-rate, extra-special,
            // second-item and mass-retail markdowns. Any later ones are ignored even when also
            // set.
            if (UseVipPrice())
            {
                singleRealPrice = GetSingleVipPrice();
            }
            else if (PromotionDiffPrice > 0)
            {
                singleRealPrice -= PromotionDiffPrice;
            }
            else if (PromotionStagedDiffPrice > 0)
            {
                singleRealPrice -= PromotionStagedDiffPrice;
            }
            else if (PromotionComboDiffPrice > 0)
            {
                singleRealPrice -= PromotionComboDiffPrice;
            }
            else if (PromotionSpecialComboDiffPrice > 0)
            {
                singleRealPrice -= PromotionSpecialComboDiffPrice;
            }
            else if (VipDiacountDatePrice > 0)
            {
                singleRealPrice -= VipDiacountDatePrice;
            }
            else if (ExtraSpecialDiffPrice > 0)
            {
                singleRealPrice -= ExtraSpecialDiffPrice;
            }
            else if (SecondSpecialPriceDiffPrice > 0)
            {
                singleRealPrice -= SecondSpecialPriceDiffPrice;
            }
            else if (MassRetailDiffPrice > 0)
            {
                singleRealPrice -= MassRetailDiffPrice;
            }

            /**
             * 销售返利
             */
            if (use_trade)
            {
                // The rebate stacks on whichever adjustment was chosen above.
                singleRealPrice -= trade_price;
            }
            // Covers markdowns larger than the price: a price of 3 with a markdown of 5 ends as 0
            // here.
            if (singleRealPrice < 0)
            {
                singleRealPrice = 0;
            }
            // The rate applies after the rebate: Price 10, markdown 2, rebate 1 and rate 0.9 give
            // Trim(7 × 0.9), that is Trim(6.3).
            return DecimalUtils.Trim(singleRealPrice * DiscountRate);
        }

        /// <summary>
        /// Returns a line total, not a unit price. Only the gift check and the full-reduction
        /// markdown apply; the result is then multiplied by Num and passed through GetPostSetPrice,
        /// as in GetRealPrice.
        /// </summary>
        public float GetSingleRealPriceV2()
        {
            if (IsGift)
            {
                //如果是商品赠送
                return 0;
            }
            float singleRealPrice = GetSingleOriginalPrice();
            if (PromotionDiffPrice > 0)
            {
                singleRealPrice -= PromotionDiffPrice;
            }
            decimal dsingleRealPrice = Convert.ToDecimal(singleRealPrice);
            decimal num = Convert.ToDecimal(Num);
            decimal totalRetailPrice = dsingleRealPrice * num;
            return GetPostSetPrice((float)totalRetailPrice);
        }

        /// <summary>
        /// 判断该商品是不是有会员价格
        /// </summary>
        /// <returns>true=会员价  false=无会员价</returns>
        public bool HasVipPrice()
        {
            return VipPrices != null && VipPrices.Count > 0;
        }

        /// <summary>
        /// 设置会员价格，是第几个价格，会员价的下标是从1开始的
        /// </summary>
        /// <param name="vipPriceIndex">会员价格的序列号</param>
        /// <param name="isPriendPrice">商品是否被会员临时修改</param>
        public void SetVipPriceIndex(int vipPriceIndex, bool isPriendPrice = false)
        {
            if (IsHandChangePrice)
            {
                //不能修改
                return;
            }
            this.isFriendPro = isPriendPrice;
            // isFriendPro is recorded before this check, so it changes even when the index is
            // rejected. An index above the list size leaves VipPriceIndex untouched.
            if (!HasVipPrice() || VipPrices.Count < vipPriceIndex)
            {
                return;
            }

            // VipPriceIndex is set only when some entry whose own index field matches has a
            // positive trimmed price. GetSingleVipPrice later reads by list position VipPriceIndex
            // - 1, so the two agree only when entries are ordered by index starting at 1.
            foreach (var vipPrice in VipPrices.Where(vipPrice => vipPrice.index.Equals(vipPriceIndex)).Where(vipPrice => DecimalUtils.Trim(vipPrice.price) > 0))
            {
                VipPriceIndex = vipPriceIndex;
                isFriendPrice = isPriendPrice;
            }
        }

        public bool UseVipPrice()
        {
            if (IsGift)
            {
                return false;
            }
            if (!HasVipPrice())
            {
                return false;
            }
            int priceIndex = VipPriceIndex;
            int size = VipPrices.Count;
            // This check must run before GetSingleVipPrice below, which indexes
            // VipPrices[VipPriceIndex - 1] and would fail for 0 or for an index past the end.
            if (priceIndex > size || priceIndex <= 0)
            {
                //超过原有级别代表取消会员价
                return false;
            }
            var price = GetSingleVipPrice();
            if (new decimal(price) <= new decimal(0))
            {
                return false;
            }
            else if (PromotionComboDiffPrice > 0)
            {
                // Combo, special-combo, second-item, extra-special and mass-retail markdowns each
                // take precedence over the VIP price.
                return false;
            }
            else if (PromotionSpecialComboDiffPrice > 0)
            {
                return false;
            }
            else if (SecondSpecialPriceDiffPrice > 0)
            {
                return false;
            }
            else if (ExtraSpecialDiffPrice > 0)
            {
                return false;
            }
            else if (MassRetailDiffPrice > 0)
            {
                return false;
            }
            else
            {
                // The full-reduction and staged markdowns are summed and compared. Price 10, VIP
                // price 8 and a markdown of 3 give 7, which is below 8, so the VIP price is
                // refused and the markdown applies. A VIP price equal to or above Price is never
                // used.
                var price1 = DecimalUtils.Trim(PromotionDiffPrice + PromotionStagedDiffPrice);
                if (price1 > 0 && Price - price1 < price)
                {
                    return false;
                }

                return price < Price;
            }
        }

        /// <summary>
        /// 取消会员价格
        /// </summary>
        public void CancelVipPrice()
        {
            // Index 0 is outside 1..Count, so UseVipPrice returns false afterwards.
            VipPriceIndex = 0;
        }

        /// <summary>
        /// 取得该商品会员单个商品价
        /// 该方法不影响对订单的实际统计，只是一个显示性的操作
        /// </summary>
        /// <returns>该商品的会员价格</returns>
        public float GetSingleVipPrice()
        {
            // Requires VipPriceIndex to be between 1 and VipPrices.Count; callers outside
            // UseVipPrice have to check this themselves.
            return VipPrices[VipPriceIndex - 1].GetPrice();
        }

        /// <summary>
        /// 取得该商品总会员价格 = 数量 * 单个商品的会员价格
        /// </summary>
        /// <returns></returns>
        public float getVipPrice()
        {
            // Has the same precondition and gives the VIP line total, for example 8 × 2.5 = 20.
            return DecimalUtils.Trim(GetSingleVipPrice() * Num);
        }

        /// <summary>
        /// 是否打了折扣
        /// </summary>
        /// <returns></returns>
        public bool IsDiscounted()
        {
            // Gifts never count as discounted, even with a rate below 1.
            return DiscountRate < 1 && !IsGift;
        }

        /// <summary>
        /// 商品和优惠是否招惹关系
        /// </summary>
        /// <param name="another"></param>
        /// <returns></returns>
        public bool Equals(OrderPro another)
        {
            // True when product, style, remark, rate, gift flag, price, rebate flag and both
            // promotion ids match. Quantity, VIP index, markdown amounts and TotalPrice are not
            // compared. A null ProId, StyleId, Remark, PromotionPlanNo or PromotionId on this
            // instance, or a null another, makes the call throw.
            return ProId.Equals(another.ProId) && StyleId.Equals(another.StyleId)
                                               && Remark.Equals(another.Remark)
                                               && DiscountRate.CompareTo(another.DiscountRate) == 0
                                               && GetStaffId().Equals(GetStaffId()) && IsGift == another.IsGift
                                               && Price.CompareTo(another.Price) == 0
                                               && use_trade == another.use_trade && PromotionPlanNo.Equals(another.PromotionPlanNo)
                                               && PromotionId.Equals(another.PromotionId);
        }

        private static string GetStaffId()
        {
            return "";
        }

        /// <summary>
        /// 该商品的数量在新的基础之上累积数量
        /// </summary>
        /// <param name="num"></param>
        public void AddNum(float num)
        {
            // Adds without clamping. OriginalNum is not updated, so TotalPrice substitution in
            // GetPostSetPrice stops as soon as Num differs from it.
            Num += num;
        }

        /// <summary>
        /// 得到礼品的价格
        /// </summary>
        /// <returns>零售价格</returns>
        public float GetGiftPrice()
        {
            // Gift value at list price: Price 4 with Num 2 gives 8; non-gifts give 0.
            return IsGift ? DecimalUtils.Trim(Price * Num) : 0;
        }

        /// <summary>
        /// 得到该商品的打折后的价格，同时也包含整单打折
        /// </summary>
        /// <returns>打折后的价格</returns>
        public float getDiscountedPrice()
        {
            // Returns the amount the rate takes off the line, rounding per unit before
            // multiplying: a base of 10, rate 0.8 and Num 3 give 30 - 8 × 3 = 6. Only the VIP
            // price or the full-reduction markdown, plus the rebate, shape the base.
            if (!IsDiscounted())
            {
                return 0;
            }
            float price = GetSingleOriginalPrice();
            if (UseVipPrice())
            {
                price = GetSingleVipPrice();
            }
            else if (PromotionDiffPrice > 0)
            {
                //打过满额减后
                price -= PromotionDiffPrice;
            }

            if (use_trade)
            {
                price -= trade_price;
            }

            // A base below zero yields a saving of 0 rather than a negative amount.
            if (price < 0)
            {
                return 0;
            }
            float total = DecimalUtils.Trim(price * Num);
            float discountedPrice = DecimalUtils.Trim(price * DiscountRate);
            float totalDiscounted = DecimalUtils.Trim(discountedPrice * Num);
            return DecimalUtils.Trim(total - totalDiscounted);
        }

        /// <summary>
        /// Computes the same saving as getDiscountedPrice but without the IsDiscounted guard, the
        /// VIP price or the rebate. Gifts are therefore included, and a rate of 1 gives 0.
        /// </summary>
        public float GetDiscountedPrice()
        {
            float price = GetSingleOriginalPrice();
            if (PromotionDiffPrice > 0)
            {
                //打过满额减后
                price -= PromotionDiffPrice;
            }
            if (price < 0)
            {
                return 0;
            }
            float total = DecimalUtils.Trim(price * Num);
            float discountedPrice = DecimalUtils.Trim(price * DiscountRate);
            float totalDiscounted = DecimalUtils.Trim(discountedPrice * Num);
            return DecimalUtils.Trim(total - totalDiscounted);
        }

        /// <summary>
        /// 取消折扣
        /// </summary>
        public void CancelDiscount()
        {
            SetDiscountRate(1);
        }

        public float GetDiscountRate()
        {
            // Returns the field through DecimalUtils.Trim with 5, whereas the DiscountRate
            // property returns it untrimmed.
            return DecimalUtils.Trim(discountRate, 5);
        }

        /// <param name="discountRate">当discountRate=1时为不打折</param> 
        public void SetDiscountRate(float discountRate)
        {
            // Rates within 0.001 of 1 are labelled "未打折" and any other rate "单品打折". The label is
            // chosen before DiscountRate clamps, so 1.2 is stored as 1 but labelled "单品打折".
            SetDiscountRate(discountRate, Math.Abs(discountRate - 1) < 0.001 ? "未打折" : "单品打折");
        }

        public void SetDiscountRate(float discountRate, string discountFrom)
        {
            DiscountRate = discountRate;
            DiscountFrom = discountFrom;
        }

        public void SetVipDiscountRatePrice(float rate)
        {
            float singleRealPrice = GetSingleOriginalPrice();
            // Stores the per-unit amount taken off, not the discounted price: price 20 with rate
            // 0.9 gives 20 × 0.1 = 2.
            VipDiacountDatePrice =
                DecimalUtils.Trim(singleRealPrice * DecimalUtils.Trim(1 - rate, 5)); // 会员折扣价格 = 商品价格 - 商品价格 *会员折扣率
        }

        /// <summary>
        /// 取消赠送
        /// </summary>
        public void CancelGift()
        {
            SetGift(false);
        }

        public void SetGift(bool gift, string gift_from = "普通赠送")
        {
            IsGift = gift;
            // Clearing a gift always resets GiftFrom to "未赠送", whatever gift_from is passed.
            GiftFrom = gift ? gift_from : "未赠送";
        }


        /// <summary>
        /// 得到商品消费类型
        /// </summary>
        /// <returns></returns>
        public string getType()
        {
            // A null or empty Type reads as "普通".
            return string.IsNullOrEmpty(Type) ? "普通" : Type;
        }


        /// <summary>
        /// 是否禁止打折
        /// </summary>
        /// <returns>是否禁止打折 N=禁止打折</returns>
        public bool IsUnDiscount()
        {
            // Only the exact value "N" forbids discounts; anything else, including "n", allows
            // them.
            return allowDiscount.NotEmpty() && this.allowDiscount.Equals("N");
        }

        public OrderPro Copy()
        {
            // Copies fields one by one, so any newly added property has to be listed here.
            // SaleStaff is shared by reference and attachInfo is not carried over.
            OrderPro pro = new OrderPro
            {
                Price = Price,
                OriginalPrice = OriginalPrice,
                CostPrice = CostPrice,
                Name = Name,
                Num = Num,
                allowDiscount = allowDiscount,
                picUrl = picUrl,
                OriginalNum = OriginalNum,
                Remark = Remark,
                IsGift = IsGift,
                IsRefundPro = IsRefundPro,
                GiftFrom = GiftFrom,
                discountRate = discountRate,
                DiscountFrom = DiscountFrom,
                StockNum = StockNum,

                Type = Type,
                StyleId = StyleId,
                IsLoose = IsLoose,
                CateId = CateId,
                BrandId = BrandId,
                ProId = ProId,
                Id = Id,
                UnitName = UnitName,
                VipPriceIndex = VipPriceIndex,
                IsCurrentPrices = IsCurrentPrices,
                Barcode = Barcode,
                SaleStaff = SaleStaff,
                No = No,
                isFriendPro = isFriendPro,
                isFriendPrice = isFriendPrice,
                PromotionId = PromotionId,
                PromotionPlanNo = PromotionPlanNo,
                PromotionDiffPrice = PromotionDiffPrice,
                PromotionStagedDiffPrice = PromotionStagedDiffPrice,
                MassRetailDiffPrice = MassRetailDiffPrice,
                PromotionComboDiffPrice = PromotionComboDiffPrice,
                ExtraSpecialDiffPrice = ExtraSpecialDiffPrice,
                SupplierId = SupplierId,
                use_special_combo = use_special_combo,
                PromotionSpecialComboDiffPrice = PromotionSpecialComboDiffPrice,
                SecondSpecialPriceDiffPrice = SecondSpecialPriceDiffPrice,
                IsHandChangePrice = IsHandChangePrice,
                use_trade = use_trade,
                trade_bonus = trade_bonus,
                trade_price = trade_price,
                isRights = isRights,
                Expire_date = Expire_date,
                CreatTime = CreatTime,
                TotalPrice = TotalPrice,
                loose_bar_code = loose_bar_code,
                DiscountRate= DiscountRate,
                intercept_promotion = intercept_promotion,
                VipDiacountDatePrice = VipDiacountDatePrice,
                isCheck = isCheck
            };
            
            // The copy has its own list, filled with the results of VipPrice.Copy rather than the
            // same entries.
            foreach (VipPrice vipPrice in VipPrices)
            {
                pro.VipPrices.Add(vipPrice.Copy());
            }

            return pro;
        }

        /// <summary>
        /// 是否使用特价组合
        /// </summary>
        /// <returns></returns>
        public bool UseSpecialCombo()
        {
            // Gifts never report a special combo, even when the flag is set.
            return use_special_combo && !IsGift;
        }

        /// <summary>
        /// 设置特价组合
        /// </summary>
        /// <param name="use_special_combo"></param>
        public void UseSpecialCombo(bool use_special_combo)
        {
            this.use_special_combo = use_special_combo;
        }

        /// <summary>
        /// 是否参与返利
        /// </summary>
        /// <returns></returns>
        public bool UseBonus()
        {
            // Gifts never report rebate use; GetSingleRealPrice already returns 0 for them before
            // any rebate is applied.
            return use_trade && !IsGift;
        }

        /// <summary>
        /// 设置返利记录
        /// </summary>
        /// <param name="use_trade"></param>
        public void SetUseBonus(bool use_trade)
        {
            this.use_trade = use_trade;
        }

        /// <summary>
        /// 当前的商品是否参与了满减
        /// </summary>
        /// <returns></returns>
        public bool HasReduceOfPromotion()
        {
            // Any non-zero markdown counts here, including negative ones that GetSingleRealPrice
            // ignores. VipDiacountDatePrice is not part of this test.
            return PromotionDiffPrice != 0 || PromotionStagedDiffPrice != 0 || MassRetailDiffPrice != 0 || SecondSpecialPriceDiffPrice != 0
                || PromotionComboDiffPrice != 0 || ExtraSpecialDiffPrice != 0 || PromotionSpecialComboDiffPrice != 0;
        }

        public bool IsCombo()
        {
            // Only a Type of exactly "套餐" marks a combo; null or empty does not.
            return !string.IsNullOrEmpty(Type) && Type.Equals("套餐");
        }

        public void PutAttachValue(string key, string value)
        {
            // The map is created on the first write, so removals made before any Put do nothing.
            if (attachInfo == null)
            {
                attachInfo = new Map<string, object>();
            }
            // An existing key has its value overwritten rather than being rejected.
            attachInfo.Put(key, value, KeyAlreadyExistAction.REPLACE);
        }

        public void RemoveAttachValue(string key)
        {
            attachInfo?.Remove(key);
        }

        /// <summary>
        /// 是否有优惠
        /// </summary>
        /// <returns></returns>
        public bool HasDiscounts()
        {
            // Of the promotions, only the full-reduction markdown counts here. A line with only
            // staged, combo or other markdowns reports no discount unless one of the other tests
            // holds.
            return IsDiscounted() || UseVipPrice() || IsGift
                || (use_trade && trade_price > 0)
                || IsMarkdownOfPromotion();
        }

        /// <summary>
        /// 该商品参与了满减优惠
        /// </summary>
        /// <returns></returns>
        public bool IsMarkdownOfPromotion()
        {
            // Any non-zero full-reduction amount counts, including a negative one.
            return PromotionDiffPrice != 0;
        }
    }
}
