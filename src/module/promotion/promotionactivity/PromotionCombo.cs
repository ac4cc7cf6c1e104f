/*
 * Describes one combination in a combo promotion, with its name, price and products. It builds a
 * product map keyed by proid + getSkuNo() once and can return the key of the product marked as
 * fixed.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity
{
    public class PromotionCombo
    {
        /// <summary>
        /// Filled on the first getProMap call and never rebuilt, so later changes to product_list
        /// are not reflected.
        /// </summary>
        Map<string, PromotionPro> mProMap;
        /// <summary>
        /// 编号
        /// </summary>
        public string combination_id { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string combination_name { get; set; }

        /// <summary>
        /// 组合数量
        /// </summary>
        public string combination_count { get; set; }

        /// <summary>
        /// 组合价格
        /// </summary>
        public string combination_price { get; set; }

        /// <summary>
        /// 组合商品
        /// </summary>
        public List<PromotionPro> product_list { get; set; }

        /// <summary>
        /// 获取活动组合名字
        /// </summary>
        /// <returns></returns>
        public string getComboName()
        {
            return combination_name ?? "";
        }

        /// <summary>
        /// 获取组合价格
        /// </summary>
        /// <returns></returns>
        public float getComboPrice()
        {
            // The price is kept as a string and goes through DecimalUtils.Trim with 2 as the
            // precision argument.
            return DecimalUtils.Trim(combination_price, 2);
        }

        /// <summary>
        /// 获取组合商品
        /// </summary>
        /// <returns></returns>
        public Map<string, PromotionPro> getProMap()
        {
            if(mProMap == null)
            {
                mProMap = new Map<string, PromotionPro>();
                if (product_list != null)
                {
                    foreach(PromotionPro pro in product_list)
                    {
                        // With REPLACE, a product that appears twice under the same key keeps its
                        // last entry.
                        mProMap.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
                    }
                }
            }
            return mProMap;
        }

        /// <summary>
        /// 获取固定商品编号
        /// </summary>
        /// <returns></returns>
        public string getFixedProId()
        {
            // Takes the first product with is_fixed == 1 and returns its key in the same proid +
            // sku form used by getProMap. When no product is fixed, or product_list is null, the
            // result is "".
            string fixedProId = product_list?.Where(pro => (pro.is_fixed == 1)).Select(pro => pro.proid + pro.getSkuNo()).FirstOrDefault();
            return TextUtils.isEmpty(fixedProId) ? "" : fixedProId;
        }
    }
}
