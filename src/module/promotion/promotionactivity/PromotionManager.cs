/*
 * Keeps the current promotion activities in memory and answers which of them apply right now,
 * whether an order item is eligible, and which coupons an order earns. Set saves a server result
 * through the DAO and then calls Replace, which rebuilds the activity list, the id map, the
 * condition-type lookup map and the special-price id string together; every query reads only that
 * shared state. Until Set or Replace runs, the list is empty and every query finds nothing. setup
 * and setupOrder first check eligibility against the lookup map, then cancel all current
 * promotions and re-run Setup on each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.database.dbhelper;
using lorverel.module.database.tablemodel;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity
{
    public class PromotionManager
    {
        /// <summary>
        /// Sole instance, created on the first call to Get.
        /// </summary>
        private static PromotionManager sInstance;
        private List<PromotionActivity> activityList { get; set; }
        /// <summary>
        /// Maps a condition type ("all", "product", "category", "brand", "supplier") to a
        /// comma-wrapped id string built by Replace, e.g. ",,12,34,,". promotional searches it for
        /// ",id,".
        /// </summary>
        private readonly Map<string, string> mMap = new Map<string, string>();
        /// <summary>
        /// Comma-joined product values of promotions with template_id "21". The count in
        /// IsParticipationmSpecialPriceAndPromotionSpecialPrice relies on an id appearing more than
        /// once here.
        /// </summary>
        private String mIsParticipationSpecialPrice = "";
        private List<PromotionActivity> mListPromotion = new List<PromotionActivity>();
        /// <summary>
        /// Holds only promotions with a non-empty condition type, because Replace skips the others
        /// before adding to this map.
        /// </summary>
        private readonly Map<string, PromotionActivity> mMapPromotion = new Map<string, PromotionActivity>();

        private PromotionManager() { Init(); }

        private void Init() { getAllPromotion(); }

        public static PromotionManager Get() { return sInstance ?? (sInstance = new PromotionManager()); }

        /// <summary>
        /// With coupon true, keeps only "满额返券" promotions; with false, keeps every other type.
        /// Either way, each candidate must pass the date range, time slot, cycle and excluded-date
        /// checks below.
        /// </summary>
        public List<PromotionActivity> getCurPromotions(bool coupon = false)
        {
            var promotionList = new List<PromotionActivity>();
            var mPromotionList = getAllPromotion();
            if (mPromotionList == null || mPromotionList.Count == 0) return promotionList;
            var curTimestamp = DateUtils.getTimeStampSeconds();
            // DayOfWeek casts to 0 for Sunday through 6 for Saturday, so weekly cycle_detail
            // values must use those numbers.
            int day = (int) DateTime.Now.DayOfWeek;
            int date = DateTime.Now.Day;
            foreach (var promotion in mPromotionList)
            {
                if (promotion == null || coupon != (promotion.template_type ?? "").Equals("满额返券")) continue;
                var timeLimit = promotion.GetTimeLimit();
                if (timeLimit == null) continue;
                // Both range ends are inclusive and compared in seconds.
                if (curTimestamp < timeLimit.start_time || curTimestamp > timeLimit.end_time) continue;

                // Slots look like "09:30-11:00", optionally with seconds, which are ignored. With
                // that slot, 11:00 and 09:30 are inside, while 11:01 and 09:29 are not. Malformed
                // slots are skipped, and if no slot matches, the promotion is dropped.
                var timeSlots = timeLimit.time_slot;
                if (timeSlots != null && timeSlots.Count > 0)
                {
                    int hour = DateTime.Now.Hour;
                    int minute = DateTime.Now.Minute;
                    bool inTime = false;
                    foreach (var timeSlot in timeSlots)
                    {
                        var times = timeSlot.Split('-');
                        if (times.Length != 2) continue;
                        var starts = times[0].Split(':');
                        if (starts.Length != 3 && starts.Length != 2) continue;
                        var ends = times[1].Split(':');
                        if (ends.Length != 3 && ends.Length != 2) continue;
                        int startHour = DecimalUtils.ParseInt(starts[0]);
                        int startMinute = DecimalUtils.ParseInt(starts[1]);
                        if (hour < startHour) continue;
                        if (hour == startHour && minute < startMinute) continue;
                        int endHour = DecimalUtils.ParseInt(ends[0]);
                        int endMinute = DecimalUtils.ParseInt(ends[1]);
                        if (hour > endHour) continue;
                        if (hour == endHour && minute > endMinute) continue;
                        inTime = true;
                        break;
                    }

                    if (!inTime) continue;
                }

                // An empty cycle type, "day", or an empty cycle_detail means no restriction.
                // "week" tests the weekday, and any other type tests the day of month. For
                // example, detail "1,15" becomes ",1,15,", which contains ",15," on the 15th.
                var cycleType = timeLimit.cycle_type;
                var cycleDetail = timeLimit.cycle_detail;
                if (!string.IsNullOrEmpty(cycleType) && !cycleType.Equals("day")
                                                     && !string.IsNullOrEmpty(cycleDetail))
                {
                    int current = cycleType.Equals("week") ? day : date;
                    if (!("," + cycleDetail + ",").Contains("," + current + ",")) continue;
                }

                // expect_date lists excluded days as yyyy-MM-dd. A promotion is skipped on any
                // listed day.
                var expectDate = timeLimit.expect_date;
                if (!string.IsNullOrEmpty(expectDate))
                {
                    var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                    if (("," + expectDate + ",").Contains("," + currentDate + ",")) continue;
                }

                promotionList.Add(promotion);
            }

            return promotionList;
        }

        /// <summary>
        /// Returns only promotions indexed by Replace, so one without a condition type is not found
        /// here.
        /// </summary>
        public PromotionActivity getPromotionById(string promotionId)
        {
            return mMapPromotion.Get(promotionId);
        }

        private List<PromotionActivity> getAllPromotion()
        {
            return mListPromotion;
        }

        /// <summary>
        /// The item must first match the lookup map. All current promotions are cancelled before
        /// any is set up again, so earlier results are not kept alongside new ones.
        /// </summary>
        public bool setup(OrderPro pro)
        {
            var promotional1 = promotional(pro);
            if (!promotional1) return false;
            var promotionList = getCurPromotions();
            var order_pros = OrderManager.Get().GetPros();
            // Also stops when the order held by OrderManager has no items.
            if (promotionList == null || promotionList.Count == 0 || order_pros.Count == 0) return false;
            foreach (var promotion in promotionList)
            {
                promotion.CancelPromotion();
            }

            bool isSetup = false;
            // Select and Where are lazy, and the loop enumerates them fully, so Setup runs on
            // every promotion, not just until the first success. Replacing the loop with Any would
            // stop early and skip later Setups.
            var setupList = promotionList.Select(promotion => promotion.Setup()).Where(setup => setup);
            foreach (var setup in setupList)
            {
                isSetup = true;
            }

            return isSetup;
        }

        /// <summary>
        /// Same flow as setup, but eligibility comes from the given order. The first non-null
        /// eligible item is enough, and null items count as not eligible.
        /// </summary>
        public bool setupOrder(Order order)
        {
            var pros = order.pro_list;
            if (pros.Count == 0) return false;
            var isPromotional = false;
            foreach (var pro in pros)
            {
                isPromotional = pro != null && promotional(pro);
                if (isPromotional)
                {
                    break;
                }
            }
            
            if (!isPromotional) return false;
            var promotionList = getCurPromotions();
            if (promotionList == null || promotionList.Count == 0 || pros.Count == 0) return false;
            foreach (var promotion in promotionList)
            {
                promotion.CancelPromotion();
            }

            bool isSetup = false;
            var setupList = promotionList.Select(promotion => promotion.Setup()).Where(setup => setup);
            foreach (var setup in setupList)
            {
                isSetup = true;
            }

            return isSetup;
        }

        /// <summary>
        /// True when any item of the order matches the lookup map.
        /// </summary>
        public bool Promotional(Order order)
        {
            return order.pro_list.Any(promotional);
        }

        /// <summary>
        /// Considers only coupon-return promotions. Returns null when there are none or the order
        /// is empty, but returns an empty list when none qualifies. A present member counts as VIP.
        /// </summary>
        public List<PromotionCoupon> getCoupon(Order order)
        {
            var pros = order.pro_list;
            var promotionProList = getCurPromotions(true);
            if (promotionProList == null || promotionProList.IsEmpty() || pros.IsEmpty()) return null;

            var couponList = new List<PromotionCoupon>();
            var member = order.member;
            bool vip = member != null;
            foreach (var promotion in promotionProList)
            {
                String onlyVip = promotion.getOnlyVip();
                // "Y" skips non-members, "F" skips members, and "C" skips non-members and members
                // whose grade does not match. With no member, the && stops before
                // member.GetGradeId is called. Any other value has no restriction.
                switch (onlyVip)
                {
                    case "Y" when !vip:
                    case "F" when vip:
                        continue;
                    case "C" when !(vip && promotion.MatchedGradeId(member.GetGradeId())):
                        continue;
                }

                // The threshold base is the summed real price of the items this promotion puts on
                // sale.
                var proAmount = pros.Where(pro => promotion.isOnSale(pro))
                    .Sum(pro => pro.GetRealPrice());
                bool matched = false;
                float maxFoldFull = 0;
                var coupon_orig = promotion.GetCoupon();
                // The first coupon whose threshold fits is taken, and later ones join only with
                // the same threshold within 0.001. With amount 250 and tiers 100 then 200, only
                // the 100 tier is added. A fitting threshold of 0 leaves maxFoldFull at 0, so
                // every later fitting coupon is added.
                foreach (var promotionCoupon in coupon_orig)
                {
                    float couponFull = DecimalUtils.Trim((double) promotionCoupon.full, 2);
                    if (couponFull > proAmount) continue;
                    if (maxFoldFull == 0)
                    {
                        couponList.Add(promotionCoupon);
                        maxFoldFull = couponFull;
                    }
                    else if (Math.Abs(couponFull - maxFoldFull) < 0.001)
                    {
                        couponList.Add(promotionCoupon);
                    }

                    matched = true;
                }

                // Only the first promotion with any fitting coupon contributes; later promotions
                // are not examined.
                if (matched) break;
            }

            return couponList;
        }

        /// <summary>
        /// The product flag joins ProId and StyleId, matching the proid plus getSkuNo entries
        /// Replace writes. An "all" key makes every item eligible.
        /// </summary>
        public bool promotional(OrderPro pro)
        {
            var proFlag = pro.ProId + pro.StyleId;
            var cateFlag = pro.CateId;
            var supplierFlag = pro.SupplierId;
            var brandFlag = pro?.BrandId;
            foreach (var item in mMap)
            {
                var key = item.Key;
                if (string.IsNullOrEmpty(key)) continue;
                if (key.Equals("all")) return true;
                var flag = key switch
                {
                    "product" => proFlag,
                    "category" => cateFlag,
                    "brand" => brandFlag,
                    "supplier" => supplierFlag,
                    _ => ""
                };

                // A key that is neither "all" nor a known type, or a product missing that field,
                // is skipped, so later keys can still match.
                if (string.IsNullOrEmpty(flag)) continue;
                var value = item.Value;
                // Because both sides are comma-wrapped, "B2" matches ",,A1,B2,," but "B" does not.
                if (value.Contains("," + flag + ",")) return true;
            }

            return false;
        }

        /// <summary>
        /// The style id replaces the last character with "0", so "12345" becomes "12340". The
        /// default type counts occurrences of that style id and stops counting at two.
        /// </summary>
        public bool IsParticipationmSpecialPriceAndPromotionSpecialPrice(string product_id, String type = "特价活动")
        {
            if (product_id.IsEmpty()) return false;
            var styleId = product_id.Substring(0, product_id.Length - 1) + "0";
            if (type.Equals("特价活动"))
            {
                #region 参与阶梯特价，打折活时，原价不沾同、赠品

                var number = 0;
                foreach (var item in mIsParticipationSpecialPrice.Split(','))
                {
                    if (!item.NotEmpty() || !item.Equals(styleId)) continue;
                    number++;
                    if (number > 1) break;
                }

                bool isHad = false;
                // A repeated style id makes this return true only when the first current template
                // "21" promotion is not a scale special offer. First throws when there is none,
                // which is caught as false.
                if (number > 1)
                {
                    try
                    {
                        var promotion = getCurPromotions().First(s => s.template_id.Equals("21"));
                        isHad = !promotion.IsScaleSpecialOffers();
                    }
                    catch (Exception)
                    {
                        isHad = false;
                    }
                }

                if (isHad) return true;

                #endregion

                // Otherwise the product is checked against the promotion list from PromotionUtils,
                // excluding "特价活动" types. Only entries strictly inside their start and end times
                // count, and the match uses the full product_id, not the style id.
                var timeMillis = DateUtils.getTimeStampSeconds();
                var promotionList = PromotionUtils.get().getPromotionList();
                if (promotionList == null || promotionList.Count == 0) return false;
                var any = promotionList.Where(promotion => !promotion.type.Equals("特价活动"))
                    .Select(promotion => new {promotion, promotionPros = promotion.product_list})
                    .Where(b => (b.promotion.start_time < timeMillis && timeMillis < b.promotion.end_time))
                    .Select(b => b.promotionPros)
                    .Any(promotionPros => promotionPros.Any(promotionPro => product_id.Equals(promotionPro.product_id)));
                return any;
            }

            // For any other type, the answer is plain membership of the style id in the
            // special-price string.
            return mIsParticipationSpecialPrice.Contains("," + styleId + ",");
        }

        /// <summary>
        /// A null result at any level leaves the current state untouched. The data is saved as JSON
        /// before the in-memory rebuild, all under a lock on this instance.
        /// </summary>
        public void Set(PromotionListResult promotion_result)
        {
            lock (this)
            {
                if (promotion_result?.result?.activity == null) return;
                var activity = promotion_result.result.activity;
                Dao().Update(new PromotionActivityTableModel(activity.ToJson()));
                Replace(activity);
            }
        }

        /// <summary>
        /// A null list is treated as empty. All four pieces of state are cleared and rebuilt from
        /// the new list, so nothing from the previous set survives.
        /// </summary>
        public void Replace(List<PromotionActivity> activity)
        {
            if (activity == null) activity = new List<PromotionActivity>();
            mListPromotion?.Clear();
            mListPromotion = activity;
            mMap?.Clear();
            mIsParticipationSpecialPrice = "";
            mMapPromotion?.Clear();
            foreach (var promotion in mListPromotion)
            {
                promotion.SetTimeLimit(promotion.GetTimeLimit());

                var pro_condition = promotion.GetConditionPro();
                var pro_result = promotion.GetResultPro();
                var activity_condition = promotion.GetConditionList();
                promotion.SetProCondition(pro_condition);
                promotion.SetProResult(pro_result);
                promotion.SetConditionList(activity_condition);
                promotion.SetCoupon(promotion.GetCoupon());
                promotion.SetFullFold(promotion.GetFullFold());
                promotion.SetExceptList(promotion.GetExceptList());
                var combo_list = promotion.GetComboList();
                promotion.SetComboList(combo_list);

                // 组合特价活动
                List<lorverel.module.promotion.promotionplan.PromotionPro> mProductList = null;
                // "组合特价活动" promotions use product_list as their product condition. The
                // pro_condition local still holds the earlier list, so both are indexed below.
                var combine = (promotion.template_type ?? "").Equals("组合特价活动");
                if (combine)
                {
                    mProductList = promotion.product_list;
                    promotion.SetProCondition(mProductList);
                }

                var type = promotion.GetConditionType();
                // Promotions without a condition type stay in the list, and so can still be
                // returned by getCurPromotions, but are never indexed.
                if (string.IsNullOrEmpty(type)) continue;
                if (!mMap.ContainsKey(type))
                    mMap.Put(type, "", KeyAlreadyExistAction.REPLACE);
                mMapPromotion.Put(promotion.id, promotion, KeyAlreadyExistAction.REPLACE);
                // value starts from what earlier promotions of the same type already stored, so
                // ids accumulate per type across promotions.
                var value = mMap.Get(type);
                var isCombo = (promotion.template_type ?? "").Equals("组合活动");
                switch (type)
                {
                    case "category":
                    case "supplier":
                    case "brand":
                        value = activity_condition.Aggregate(value,
                            (current, condition) => current + condition.id + ",");
                        break;
                    case "all":
                        // The "all" entry's content is not read by promotional, which returns true
                        // on the key alone.
                        value += promotion.activity_name;
                        break;
                    case "product":
                        // Combo members (for "组合活动"), the combined product_list, conditions and
                        // results are each appended as proid plus getSkuNo plus ",".
                        bool isNotNull = isCombo && combo_list != null;
                        if (isNotNull) value = combo_list.Select(combo => combo.product_list)
                            .Where(pros => pros != null)
                            .Aggregate(value,
                                (current1, pros) =>
                                    pros.Aggregate(current1,
                                        (current, pro) => current + pro.proid + pro.getSkuNo() + ","));

                        if (combine && mProductList != null)
                            value = mProductList.Aggregate(value,
                                (current, pro) => current + pro.proid + pro.getSkuNo() + ",");
                        if (pro_condition != null)
                            value = pro_condition.Aggregate(value,
                                (current, pro) => current + pro.proid + pro.getSkuNo() + ",");
                        if (pro_result != null)
                            value = pro_result.Aggregate(value,
                                (current, pro) => current + pro.proid + pro.getSkuNo() + ",");
                        break;
                }

                // Wrapping again yields strings like ",,A1,B2,,"; the doubled commas do not affect
                // ",id," matching.
                mMap.Put(type, "," + value + ",", KeyAlreadyExistAction.REPLACE);
                // The accumulated value, including ids from earlier promotions of the same type,
                // is appended. This is how one id can appear several times in the special-price
                // string.
                if (promotion.template_id.Equals("21"))
                    mIsParticipationSpecialPrice = mIsParticipationSpecialPrice + "," + value + ",";
            }
        }

        private PromotionActivityDao Dao()
        {
            return DaoManager.Get().PromotionActivityDao();
        }

        /// <summary>
        /// Cancels only promotions current now and only those that are not coupon type, since
        /// getCurPromotions is called with its default.
        /// </summary>
        public void cancelAllPromotion()
        {
            var promotions = getCurPromotions();
            promotions.ForEach(activity => activity.CancelPromotion());
        }
    }

    /// <summary>
    /// Time limit of one promotion. start_time and end_time are seconds compared against
    /// DateUtils.getTimeStampSeconds, time_slot holds "HH:mm-HH:mm" ranges, and cycle_detail and
    /// expect_date are comma-separated lists.
    /// </summary>
    public class TimeLimit
    {
        public long start_time { get; set; }
        public long end_time { get; set; }
        public System.Collections.Generic.List<string> time_slot { get; set; }
        public string cycle_type { get; set; }
        public string cycle_detail { get; set; }
        public string expect_date { get; set; }
    }
}
