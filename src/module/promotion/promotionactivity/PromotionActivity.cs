/*
 * Holds one promotion as loaded from JSON and applies it to the current order through a handler
 * chosen by template_type. Several list settings keep a private JSON string beside a public list;
 * each getter parses the string only while the list is still null, and each setter stores both.
 * Setup creates the handler, cancels any earlier effect, checks the member rules against the order
 * from OrderManager, and then runs the handler. isOnSale and IsExcept decide whether one order
 * line qualifies, using lookup maps built once from the condition lists.
 */
using System;
using System.Collections.Generic;
using lorverel.util;


namespace lorverel.module.promotion.promotionactivity
{
    using lorverel.module.promotion.promotionplan;
    using handler;

    using Newtonsoft.Json;
    using lorverel.module.order;
    using lorverel.module.order.model;

    /// <summary>
    /// 促销
    /// </summary>
    public class PromotionActivity
    {
        /// <summary>
        /// Built on first use by GenHandler and then reused by Setup and CancelPromotion, so the
        /// same handler object both applies and cancels this promotion; JsonIgnore keeps it out of
        /// serialized output.
        /// </summary>
        [JsonIgnore()]
        private PromotionHandler mHandler;

        /// <summary>
        /// 编号
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 公司编号
        /// </summary>
        public string company_id { get; set; }

        /// <summary>
        /// 门店编号
        /// </summary>
        public string shop_id { get; set; }

        /// <summary>
        /// 模板编号（10001:买赠,20001:组合）
        /// </summary>
        public string template_id { get; set; }

        /// <summary>
        /// 促销名称
        /// </summary>
        public string activity_name { get; set; }

        /// <summary>
        /// 特价方式，exceed-超出的特价；all-全部
        /// </summary>
        public string special_price_method { get; set; } = "exceed";

        /// <summary>
        /// 设置活动参数
        ///     zero: 不参加；
        ///     不为zero的情况下都为参加
        /// </summary>
        public string set_activity_join_count { get; set; } = "zero";

        /// <summary>
        /// 每天/每单
        /// </summary>
        public string limited_range_purchase { get; set; } = "每单";

        /// <summary>
        /// True only when limited_range_purchase is exactly "每天"; the default "每单", or an empty
        /// value, gives false.
        /// </summary>
        public bool LimitedQuantitySystemIsDays()
        {
            return !StringExtensions.NotEmpty(limited_range_purchase) ? false :
                this.limited_range_purchase.Equals("每天");
        }

        /// <summary>
        /// 促销
        /// </summary>
        public bool ExtraSpecialPriceSaleType()
        {
            // True only for "exceed", which is also the default; "all" or an empty value gives
            // false.
            return !StringExtensions.NotEmpty(special_price_method) ? false :
                this.special_price_method.Equals("exceed");
        }

        /// <summary>
        /// 买满促销
        /// </summary>
        public string condition_pro { get; set; }

        /// <summary>
        /// 买满促销
        /// </summary>
        public List<PromotionPro> pro_condition { get; set; }

        /// <summary>
        /// 送商品
        /// </summary>
        public List<PromotionPro> product_list { get; set; }

        /// <summary>
        /// 商品列表
        /// </summary>
        public string result_pro { get; set; }

        /// <summary>
        /// 选择方式
        ///     all:-全部商品
        ///     supplier:-供应商
        ///     brand:-品牌
        ///     category:-分类
        ///     product:-商品
        ///     member_info：-会员信息条件
        /// </summary>
        public string condition_type { get; set; }

        /// <summary>
        /// 活动方式
        ///     0: 单送，只会赠送一次，不管购买多少次优惠条件
        ///     1: 多送，会赠送多次，根据了购买优惠条件的多少决定赠送的数量
        /// </summary>
        public string combination { get; set; } = "0";

        /// <summary>
        /// Compares against "1" only, so the default "0" and any other value mean a single gift.
        /// </summary>
        public bool isCombination { get => combination.Equals("1"); }


        /// <summary>
        /// 叠加优惠
        /// </summary>
        public string discount_after_discount { get; set; }

        /// <summary>
        /// 是否仅限会员
        /// </summary>
        public string only_vip { get; set; }

        /// <summary>
        /// vip等级编号
        /// </summary>
        public string vip_grade_id { get; set; }

        /// <summary>
        /// vip独享优惠
        /// </summary>
        public string shared_vip_discount { get; set; }

        /// <summary>
        /// 满足价格
        /// </summary>
        public float minimum_spending_price { get; set; }

        /// <summary>
        /// 最低商品数
        /// </summary>
        public float minimum_pro_num { get; set; }

        /// <summary>
        /// 第二件优惠
        /// </summary>
        public string second_pro_discount { get; set; }

        /// <summary>
        /// 折扣*100
        /// </summary>
        public float discount_rate { get; set; }

        /// <summary>
        /// 满额立减
        /// </summary>
        public float reduction_price { get; set; }

        /// <summary>
        /// 满额返钱
        /// </summary>
        public float wallet_back_price { get; set; }

        /// <summary>
        /// 换购数量
        /// </summary>
        public float exchange_buy_pro_num { get; set; }

        /// <summary>
        /// 活动商品特价
        /// </summary>
        public string pro_show_mode { get; set; }

        /// <summary>
        /// 全部商品特价
        /// </summary>
        public float all_pro_special_price { get; set; }

        /// <summary>
        /// 每单限价
        /// </summary>
        public float per_order_limit { get; set; }

        /// <summary>
        /// 每赚取1元需要积分数
        /// </summary>
        public float per_yuan_need_bonus { get; set; }

        /// <summary>
        /// 单次最大组合数
        /// </summary>
        public string combinate_limit_count { get; set; }

        /// <summary>
        /// 活动开始时间
        /// </summary>
        public string create_time { get; set; }

        /// <summary>
        /// 参与赠送
        /// </summary>
        public string template_type { get; set; }

        /// <summary>
        /// 活动类型
        /// </summary>
        public string rule_type { get; set; }

        public string active_price_set { get; set; }

        /// <summary>
        /// 是否赠送商品
        /// </summary>
        /// <returns></returns>
        public bool IsScaleSpecialOffers()
        {
            // True only when scale is exactly "1"; the default "0" gives false.
            return !StringExtensions.NotEmpty(scale) ? false :
                this.scale.Equals("1");
        }

        /// <summary>
        /// 是否赠送商品
        /// </summary>
        public string scale { get; set; } = "0";

        /// <summary>
        /// Chooses which OrderPro field IsExcept checks against exceptList: product, category,
        /// supplier or brand. Any other value turns exclusion off.
        /// </summary>
        public string exceptType { get; set; }

        /// <summary>
        /// JSON backing strings for the lists below. Only the Set methods write them, and a getter
        /// reads one only while its public counterpart is null.
        /// </summary>
        private string time_limit_json { get; set; } = "";
        private string pro_condition_json { get; set; } = "";
        private string pro_result_json { get; set; } = "";
        private string condition_list_json { get; set; } = "";
        private string except_list_json { get; set; } = "";
        private string combinate_list_json { get; set; } = "";
        private string coupon_json { get; set; } = "";
        private string full_fold_json { get; set; } = "";

        /// <summary>
        /// When the deserializer fills these directly, the getters return them as they are and
        /// never read the matching JSON string.
        /// </summary>
        public TimeLimit timelimit { get; set; }
        public List<PromotionCondition> condition_list { get; set; }
        public List<PromotionPro> pro_result { get; set; }
        public List<PromotionCoupon> coupon { get; set; }
        public List<FullFold> full_fold { get; set; }

        public List<string> exceptList { get; set; }

        public List<PromotionCombo> combinate_list { get; set; }

        public int priority = 0;

        /// <summary>
        /// Lookup caches filled on the first call to the matching Get...Map method. Nothing in this
        /// class resets them, so a map built before a later Set call keeps its earlier entries.
        /// </summary>
        [JsonIgnore()]
        private Map<string, PromotionPro> mMapConditionPro { get; set; }
        [JsonIgnore()]
        private Map<string, PromotionPro> mMapResultPro { get; set; }
        [JsonIgnore()]
        private Map<string, PromotionCondition> mMapCondition { get; set; }

        public bool HasConditionPro()
        {
            // Needs the flag to be exactly "Y" and a non-empty list. Calling GetConditionPro here
            // may parse and cache pro_condition as a side effect.
            return !string.IsNullOrEmpty(condition_pro) && condition_pro.Equals("Y") && GetConditionPro() != null && GetConditionPro().Count > 0;
        }

        public bool HasResultPro()
        {
            // Same test as HasConditionPro, applied to result_pro and the list from GetResultPro.
            return !string.IsNullOrEmpty(result_pro) && result_pro.Equals("Y") && GetResultPro() != null && GetResultPro().Count > 0;
        }

        public TimeLimit GetTimeLimit()
        {
            // Lazy load: returns the stored object or, when it is null, parses time_limit_json and
            // keeps the result. Every Get method below follows this pattern.
            return timelimit ?? (timelimit = JsonUtils.FromJson<TimeLimit>(time_limit_json));
        }

        public void SetTimeLimit(TimeLimit timeLimit)
        {
            // The assignment inside the argument stores the object and its JSON in one step, so
            // the getter and the backing string agree. The other Set methods work the same way.
            time_limit_json = JsonUtils.ToJson(timelimit = timeLimit);
        }

        public List<PromotionPro> GetConditionPro()
        {
            return pro_condition ?? (pro_condition = JsonUtils.FromJson<List<PromotionPro>>(pro_condition_json));
        }

        public void SetProCondition(List<PromotionPro> pro_condition)
        {
            pro_condition_json = JsonUtils.ToJson(this.pro_condition = pro_condition);
        }

        public List<PromotionPro> GetResultPro()
        {
            return pro_result ?? (pro_result = JsonUtils.FromJson<List<PromotionPro>>(pro_result_json));
        }

        public void SetProResult(List<PromotionPro> pro_result)
        {
            pro_result_json = JsonUtils.ToJson(this.pro_result = pro_result);
        }

        public void SetConditionList(List<PromotionCondition> condition_list)
        {
            condition_list_json = JsonUtils.ToJson(this.condition_list = condition_list);
        }

        public List<PromotionCondition> GetConditionList()
        {
            return condition_list ?? (condition_list = JsonUtils.FromJson<List<PromotionCondition>>(condition_list_json));
        }

        public void SetExceptList(List<string> except_list)
        {
            except_list_json = JsonUtils.ToJson(exceptList = except_list);
        }

        public List<string> GetExceptList()
        {
            return exceptList ?? (exceptList = JsonUtils.FromJson<List<string>>(except_list_json));
        }

        public void SetComboList(List<PromotionCombo> combinate_list)
        {
            combinate_list_json = JsonUtils.ToJson(this.combinate_list = combinate_list);
        }

        public List<PromotionCombo> GetComboList()
        {
            return combinate_list ?? (combinate_list = JsonUtils.FromJson<List<PromotionCombo>>(combinate_list_json));
        }

        public void SetCoupon(List<PromotionCoupon> coupon_list)
        {
            coupon_json = JsonUtils.ToJson(this.coupon = coupon_list);
        }

        public List<PromotionCoupon> GetCoupon()
        {
            return this.coupon ?? (this.coupon = JsonUtils.FromJson<List<PromotionCoupon>>(coupon_json));
        }

        /// <summary>
        /// Sorts the given list in place by getCount(), largest first, before storing it, so the
        /// caller's list is reordered too. A null list skips the sort and is still stored and
        /// serialized.
        /// </summary>
        public void SetFullFold(List<FullFold> full_fold)
        {
            if (full_fold != null)
            {
                for (var i = 0; i < full_fold.Count - 1; i++)
                {
                    // j starts at i, so the first pass of each inner loop compares an entry with
                    // itself and never swaps it. Equal counts are not swapped. Example: counts
                    // [2,5,3] become [5,2,3] after i=0 and [5,3,2] after i=1.
                    for (var j = i; j < full_fold.Count; j++)
                    {
                        // Both entries are read again on every pass because a swap has just
                        // replaced full_fold[i].
                        FullFold fullFold_li = full_fold[i];
                        FullFold fullFold_lj = full_fold[j];
                        if (fullFold_li.getCount() < fullFold_lj.getCount())
                        {
                            //交换
                            full_fold[i] = fullFold_lj;
                            full_fold[j] = fullFold_li;
                        }
                    }
                }
            }
            full_fold_json = JsonUtils.ToJson(this.full_fold = full_fold);
        }

        public List<FullFold> GetFullFold()
        {
            return full_fold ?? (full_fold = JsonUtils.FromJson<List<FullFold>>(full_fold_json));
        }

        /// <summary>
        /// 满折/满件/满额/阶梯 是否可以叠加
        /// </summary>
        public bool GetDiscountAfterDiscount()
        {
            // Stacking is allowed only when discount_after_discount is exactly "Y".
            return !string.IsNullOrEmpty(discount_after_discount) && discount_after_discount.Equals("Y");
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        /// <returns>true-有影响，false-无影响</returns>
        public bool Setup()
        {
            // The handler must exist before anything else happens; a template_type with no handler
            // makes Setup return false at once.
            GenHandler();
            if (mHandler == null) return false;
            // Cancels any earlier application first, so each call starts again from a clean order.
            // hasChange records whether that cancel changed anything, and every early return below
            // still reports it.
            bool hasChange = mHandler.cancelPromotion();

            //是否会员是否设置了仅会员享受该优惠
            var member = OrderManager.Get().GetOrder().member;
            var logined = OrderManager.Get().GetOrder().isLogined();
            // getOnlyVip turns a null or empty only_vip into "N", which falls to the default
            // branch and applies no member restriction.
            var only_result = (getOnlyVip());
            switch (only_result)
            {
                // "Y" stops when the customer is not logged in. "F" stops when the customer is
                // logged in, so it applies only to guests. "C" stops when no grade list is set.
                case "Y": //--仅限会员享受时:如果没有登录，或者没有门店价格也视为无优惠
                    if (!logined) return hasChange;
                    break;
                case "F": //--暂时先跳出，即完成会员优惠后，不继续其他优惠计算
                    if (logined) { return hasChange; }
                    break;
                case "C": //--根据会员等级进行优惠
                    if (TextUtils.isEmpty(vip_grade_id)) { return hasChange; }
                    break;
                default: // 无效选项
                    break;
            }

            // For "C" the customer must also be logged in and have a grade found in vip_grade_id.
            if (only_result.Equals("C"))
            {
                if (!logined) return hasChange;
                // For template "21" on an order marked isFriendPrice, vip_grade_id is compared
                // with the local memberGradeId rather than with the member's grade. Every other
                // case uses MatchedGradeId.
                if (template_id.Equals("21"))
                {
                    string memberGradeId = "";
                    if (OrderManager.Get().GetOrder().isFriendPrice)
                    {
                        if (!memberGradeId.Equals(vip_grade_id))
                        {
                            return hasChange;
                        }
                    }
                    else
                    {
                        if (!MatchedGradeId(member.GetGradeId()))
                            return hasChange;
                    }

                }
                else
                {
                    if (!MatchedGradeId(member.GetGradeId()))
                        return hasChange;
                }
            }
            bool setupResult = false;
            if (mHandler == null)
                return hasChange;
            // An exception from the handler is logged with the activity name and counts as no
            // setup, so the caller still gets a result.
            try
            {
                setupResult = mHandler.setup();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "应用促销活动异常：" + activity_name);
            }

            // The non-short-circuit OR reports a change if either step made one. Example: the
            // cancel changed the order (true) and setup failed (false), giving true.
            return setupResult | hasChange;
        }

        /// <summary>
        /// 取消促销
        /// </summary>
        public void CancelPromotion()
        {
            // Creates the handler when needed, so a promotion can be cancelled even if Setup never
            // ran. The null-conditional call covers templates that have no handler.
            GenHandler();
            mHandler?.cancelPromotion();
        }

        /// <summary>
        /// 创建处理器
        /// </summary>
        private void GenHandler()
        {
            // The handler is made only once per instance, so changing template_type later does not
            // replace it.
            if (mHandler != null) return;
            // Maps the template label to a handler class; "打折特价" and "打折促销" share one. "阶梯优惠",
            // "满额返券", "换购促销", "自定义" and unknown labels leave mHandler null, so Setup returns false
            // and CancelPromotion does nothing.
            switch (template_type)
            {
                case "打折特价":
                case "打折促销":
                    mHandler = new DiscountPromotionHandler(this);
                    break;
                case "特价活动":
                    mHandler = new SpecialPricePromotionHandler(this);
                    break;
                case "第二件打折":
                    mHandler = new SecondDiscountPromotionHandler(this);
                    break;
                case "第二件特价":
                    mHandler = new SecondSpecialPricePromotionHandler(this);
                    break;
                case "满折促销":
                    mHandler = new MeetCountDiscountPromotionHandler(this);
                    break;
                case "满件活动":
                    mHandler = new MeetCountReducePromotionHandler(this);
                    break;
                case "满减活动":
                    mHandler = new MeetPriceReducePromotionHandler(this);
                    break;
                case "阶梯优惠":
                    break;
                case "满额返券":
                    break;
                case "积分换购":
                    mHandler = new BonusTradePromotionHandler(this);
                    break;
                case "换购促销":
                    break;
                case "量贩特价":
                    mHandler = new MassRetailPromotionHandler(this);
                    break;
                case "搭赠促销":
                    mHandler = new GiftPromotionHandler(this);
                    break;
                case "组合活动":
                    mHandler = new ComboPromotionHandler(this);
                    break;
                case "组合特价活动":
                    mHandler = new SpecialComboPromotionHandler(this);
                    break;
                case "超量特价":
                    mHandler = new ExtraSpecialPricePromotionHandler(this);
                    break;
                case "自定义":
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 是否仅限会员享受该优惠
        /// </summary>
        public bool isOnlyVip()
        {
            // Only the exact value "Y" counts; null, empty and other values give false.
            return !string.IsNullOrEmpty(only_vip) && only_vip.Equals("Y");
        }

        public string getOnlyVip()
        {
            // Writes "N" back into only_vip as a side effect, so later reads see "N" instead of
            // null.
            if (string.IsNullOrEmpty(only_vip)) only_vip = "N";
            return only_vip;
        }

        /// <summary>
        /// 判断是否是活动指定的会员类型
        /// </summary>
        /// <param name="gradeId"></param>
        /// <returns></returns>
        public bool MatchedGradeId(string gradeId)
        {
            // vip_grade_id is a comma-separated list. Wrapping both sides in commas matches whole
            // entries only. Example: for "3,12", gradeId "12" matches because ",3,12," contains
            // ",12,", but "1" does not match. An empty value on either side gives false.
            if (TextUtils.isEmpty(gradeId) || TextUtils.isEmpty(vip_grade_id)) return false;
            return ("," + vip_grade_id + ",").Contains("," + gradeId + ",");
        }

        /// <summary>
        /// 是否享受VIP优惠
        /// </summary>
        public bool SharedVipDiscount()
        {
            // Member discount sharing is on only when shared_vip_discount is exactly "Y".
            return !string.IsNullOrEmpty(shared_vip_discount) && shared_vip_discount.Equals("Y");
        }

        /// <summary>
        /// 获取条件类型
        /// </summary>
        /// <returns></returns>
        public string GetConditionType()
        {
            return condition_type;
        }

        /// <summary>
        /// 获取商品条件表
        /// </summary>
        /// <returns></returns>
        public Map<string, PromotionPro> GetConditionProMap()
        {
            // Built only once. The key is proid + getSkuNo(), and with REPLACE a duplicate key
            // keeps the last product in the list.
            if (mMapConditionPro != null) return mMapConditionPro;
            mMapConditionPro = new Map<string, PromotionPro>();
            var pros = GetConditionPro();
            if (pros == null) return mMapConditionPro;
            foreach (PromotionPro pro in pros)
            {
                // isOnSale looks this map up with ProId + StyleId, so both sides must build the
                // key the same way.
                mMapConditionPro.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
            }
            return mMapConditionPro;
        }

        /// <summary>
        /// 获取结果参加商品表
        /// </summary>
        /// <returns></returns>
        public Map<string, PromotionPro> GetResultProMap()
        {
            if (mMapResultPro != null) return mMapResultPro;
            mMapResultPro = new Map<string, PromotionPro>();
            var pros = GetResultPro();
            if (pros == null) return mMapResultPro;
            foreach (PromotionPro pro in pros)
            {
                // Same key scheme as the condition map, with the last duplicate kept.
                mMapResultPro.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
            }
            return mMapResultPro;
        }

        /// <summary>
        /// 获取类型，品牌，分类，供应商ID表，不同的总满条件表
        /// </summary>
        /// <returns></returns>
        public Map<string, PromotionCondition> GetConditionMap()
        {
            if (mMapCondition != null) return mMapCondition;
            mMapCondition = new Map<string, PromotionCondition>();
            var pros = GetConditionList();
            if (pros == null) return mMapCondition;
            foreach (PromotionCondition condition in pros)
            {
                // Keyed by condition id. isOnSale looks up a product's category, supplier or brand
                // id here, depending on condition_type.
                mMapCondition.Put(condition.id, condition, KeyAlreadyExistAction.REPLACE);
            }
            return mMapCondition;
        }

        /// <summary>
        /// 获取单次组合数
        /// </summary>
        public int GetComboLimit()
        {
            return DecimalUtils.ParseInt(combinate_limit_count);
        }

        /// <summary>
        /// 商品是否参加活动
        /// </summary>
        /// <param name="pro"></param>
        /// <returns></returns>
        public bool isOnSale(OrderPro pro)
        {
            //排除活动排除的条件
            if (IsExcept(pro))
            {
                // Exclusions are checked before condition_type, so an excluded product never
                // qualifies, even under "all".
                return false;
            }
            switch (GetConditionType())
            {
                case "all":
                    return true;
                case "product":
                    // The key is product id plus style id, the form that GetConditionProMap builds
                    // from proid + getSkuNo().
                    string promotionParam = pro.ProId + pro.StyleId;
                    return GetConditionProMap().ContainsKey(promotionParam);
                default:
                    string condition = "";
                    // category, supplier and brand each choose one OrderPro field to look up in
                    // the condition map. Any other type, member_info included, falls to the
                    // default branch.
                    switch (GetConditionType())
                    {
                        case "category":
                            condition = pro.CateId;
                            break;
                        case "supplier":
                            condition = pro.SupplierId;
                            break;
                        case "brand":
                            condition = pro?.BrandId;
                            break;
                        default:
                            condition = "";
                            break;
                    }
                    var map = GetConditionMap();
                    return map != null && map.ContainsKey(condition);
            }
        }

        /// <summary>
        /// 是否是排除
        /// </summary>
        /// <param name="pro"></param>
        /// <returns></returns>
        public bool IsExcept(OrderPro pro)
        {
            // Exclusion needs both a non-empty exceptList and an exceptType; if either is missing,
            // nothing is excluded.
            var exceptList = GetExceptList();
            string exceptTypes = exceptType;
            if (exceptList == null || exceptList.Count == 0 || string.IsNullOrEmpty(exceptTypes)) return false;
            string value = "";
            switch (exceptTypes)
            {
                case "product":
                    // Matches on ProId alone, while inclusion under "product" uses ProId +
                    // StyleId, so excluding a product here covers all its styles.
                    value = pro.ProId;
                    break;
                case "category":
                    value = pro.CateId;
                    break;
                case "supplier":
                    value = pro.SupplierId;
                    break;
                case "brand":
                    value = pro?.BrandId;
                    break;
                default:
                    return false;
            }
            // Exact string match against the ids in exceptList.
            return exceptList.Contains(value);
        }
    }
}
