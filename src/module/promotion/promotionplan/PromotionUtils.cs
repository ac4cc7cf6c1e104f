/*
 * Keeps the store's special-price plans in a lazily loaded list, shared through a single instance
 * and persisted as one JSON row through PromotionPlanDao. One replace overload stores a new list
 * both in memory and in the table; the other turns promotion activities into plans.
 * getPromotionList reads the table only on first use. The price lookups walk the plans in list
 * order and return the first matching entry whose time window contains the current second, or -1
 * when none applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.database.dbhelper;
using lorverel.module.database.dbhelper.tablemodel;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.module.promotion.promotionplan
{
    public class PromotionUtils
    {
        /// <summary>
        /// Null until loaded or replaced; after that, getPromotionList returns this same list
        /// without reading the table again.
        /// </summary>
        private List<PromotionPlan> mListPromotion;
        private static PromotionUtils sInstance = new PromotionUtils();

        public static PromotionUtils get()
        {
            return sInstance;
        }

        private PromotionUtils()
        {
        }
        /// <summary>
        /// 同步更新特价方案列表
        /// </summary>
        /// <param name="list"></param>
        public void replace( List<PromotionPlan> list){
            // The cache is assigned before the table write, so lookups already see the new list if
            // the update throws.
            mListPromotion = list;
            Dao().Update(new PromotionPlanTableModel(JsonUtils.ToJson(list)));
        }
        /// <summary>
        /// 将特价活动转换为特价方案列表
        /// </summary>
        /// <param name="list"></param>
        public List<PromotionPlan> replace( List<PromotionActivity> list){
            
            // Each activity id serves as the plan number and, parsed as an integer, as the plan
            // id. type is set to the literal that onSale(OrderPro) checks.
            List<PromotionPlan> listP = (from promotion in list select new PromotionPlan{id = DecimalUtils.ParseInt(promotion.id), no = promotion.id, start_time = promotion.timelimit.start_time, end_time = promotion.timelimit.end_time, product_list = getPlanPros(promotion.pro_result), type = "特价活动"}).ToList();
            return listP;
        }

        private List<PromotionPlanPro> getPlanPros( List<PromotionPro> pro_result)
        {
            List<PromotionPlanPro> listPro = new List<PromotionPlanPro>();
            if (pro_result == null || pro_result.Count <= 0) return listPro;
            foreach (var pro in pro_result)
            {
                // Only entries typed with the bulk-weight literal are kept; entries of every other
                // type are dropped from the plan.
                if (!pro.type.Equals("散称")) continue;
                string product_id = pro.proid + "|";
                // Key format: proid "12" with sku_no "3" gives "12|3", while an empty or "0" SKU
                // leaves "12|". These keys match the ones built in the lookups below.
                if (!string.IsNullOrEmpty(pro.sku_no) && !pro.sku_no.Equals("0")) product_id += pro.sku_no;
                listPro.Add(new PromotionPlanPro { product_id = product_id, price = DecimalUtils.Trim(pro.price, 2) });
            }
            return listPro;
        }
        /// <summary>
        /// 获取促销方案列表
        /// </summary>
        /// <returns></returns>
        public List<PromotionPlan> getPromotionList() {
            if (mListPromotion != null) return mListPromotion;
                mListPromotion = new List<PromotionPlan>();
                // Only the first row's JSON is read. A null query result leaves the cache as an
                // empty list.
                List<PromotionPlanTableModel> listTable = Dao().Query();
                if (listTable == null) return mListPromotion;
                if (listTable.Count > 0)
                {
                    List<PromotionPlan> list = JsonUtils.FromJson<List<PromotionPlan>>(listTable[0].content,false);
                    if (list != null) mListPromotion.AddRange(list);
                }
                // When more than one row exists, all rows are deleted and the loaded list is
                // written back as a single row, so later loads find exactly one.
                if (listTable.Count <= 1) return mListPromotion;
                Dao().DeleteAll();
                Dao().Update(new PromotionPlanTableModel(JsonUtils.ToJson(mListPromotion)));

                return mListPromotion;
        }
        /// <summary>
        /// 获取特价方案
        /// </summary>
        /// <returns></returns>
        public float ZeroPriceCasualGood(Product pro)
        {
            // 判断是否在特价方案内
            var currentTime = DateUtils.getTimeStampSeconds();
            // Unlike onSale, this accepts any matching entry, whether or not its price is below
            // the product's price.
            var listPro = getPromotionList();
            if (listPro == null || listPro.Count == 0) return -1;
            foreach (var promotion in listPro)
            {
                // The window is exclusive at both ends. For example, a plan starting at second 100
                // applies only from second 101 up to end_time minus one.
                var list = promotion.product_list;
                // 如果在促销方案时间内
                if (promotion.start_time < currentTime && currentTime < promotion.end_time)
                {
                    foreach (var item in list)
                    {
                        string skuId = pro.proid + "|";
                        if (!string.IsNullOrEmpty(pro.sku_no) && !pro.sku_no.Equals("0")) skuId += pro.sku_no;
                        if (skuId.Equals(item.product_id))
                        {
                            return (float)item.price;
                        }
                    }
                }
            }
            return -1;
        }

        //商品特价 按此方法执行操作
        public float onSale(Product pro)
        {
            //  如果秤商品价格是0，并且在特惠方案中那么使用这个特价
            //  如果有秤商品价格并且在促销方案中并且价格小于原价那么使用这个特价
            var currentTime = DateUtils.getTimeStampSeconds();
            var listPro = getPromotionList();
            if (listPro == null || listPro.Count == 0) return -1;
            foreach (var promotion in listPro)
            {
                var list = promotion.product_list;
                // 如果在促销方案时间内
                if (promotion.start_time < currentTime && currentTime < promotion.end_time)
                {
                    foreach (var item in list)
                    {
                        string skuId = pro.proid + "|";
                        if (!string.IsNullOrEmpty(pro.sku_no) && !pro.sku_no.Equals("0")) skuId += pro.sku_no;
                        if (!skuId.Equals(item.product_id)) continue;
                        // Skips entries that are not cheaper. With a product price of 10, an entry
                        // priced 10 or 12 is passed over, and only an entry below 10 is used.
                        if (item.price.CompareTo(DecimalUtils.Trim(pro.price, 2)) >= 0) continue;
                        // When the shop setting is on and PromotionManager reports that the entry
                        // also takes part in another special price, -1 ends the whole search
                        // instead of trying later entries.
                        if ( ShopConfigUtils.Get().GetSpecialPromotionscale() && PromotionManager.Get().IsParticipationmSpecialPriceAndPromotionSpecialPrice(item.product_id, promotion.type)) return -1;
                        return (float)item.price;
                    }
                }
            }
            return -1;
        }
        public float onSale( OrderPro pro)
        {
            //  如果秤商品价格是0，并且在特惠方案中那么使用这个特价
            //  如果有秤商品价格并且在促销方案中并且价格小于原价那么使用这个特价
            var currentTime = DateUtils.getTimeStampSeconds();
            var listPro = getPromotionList();
            if (listPro == null || listPro.Count == 0) return -1;
            foreach (var promotion in listPro)
            {
                var list = promotion.product_list;
                // 如果在促销方案时间内
                if (promotion.start_time < currentTime && currentTime < promotion.end_time)
                {
                    foreach (var item in list)
                    {
                        string skuId = pro.ProId + "|";
                        if (!string.IsNullOrEmpty(pro.StyleId) && !pro.StyleId.Equals("0")) skuId += pro.StyleId;
                        if (!skuId.Equals(item.product_id)) continue;
                        //  修正部分电子秤切片上传的价格和特价方案不一样的问题
                        var amount = DecimalUtils.Trim(item.price,2);
                        // Compares the trimmed plan price with the order line's price as stored.
                        if (amount.CompareTo( pro.Price)>=0)
                        {
                            continue;
                        }
                        // With the shop setting on, entries from activity-converted plans yield -1
                        // and stop the search.
                        if (ShopConfigUtils.Get().GetSpecialPromotionscale() && promotion.type.Equals("特价活动")) return -1;
                        // Side effect on the order line: a price of 10 and a plan price of 8.5
                        // record a difference of 1.5, along with this plan's number.
                        pro.PromotionDiffPrice = pro.Price - amount;
                        pro.PromotionPlanNo = promotion.no;
                        return amount;
                    }
                }
            }
            return -1;
        }

        
        private PromotionPlanDao Dao()
        {
            return DaoManager.Get().PromotionPlanDao();
        }

       
       
    }
}
