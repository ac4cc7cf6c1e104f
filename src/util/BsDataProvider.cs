/*
 * Builds the list of payment methods to offer: the defaults from Global first, then one
 * PayItemModel per entry in the shop configuration's pay_method_list. Each call builds a fresh
 * list; SetEmpty clears the mListCache field, which GetPayItemList neither reads nor fills.
 */
using System;
using System.Collections.Generic;
using lorverel.global;
using lorverel.module.order.model;
using lorverel.module.shop;

namespace lorverel.util
{
    public static class BsDataProvider
    {
        private static List<PayItemModel> mListCache;

        
        /// <summary>
        /// 获取支付方式列表
        /// </summary>
        /// <returns></returns>
        public static List<PayItemModel> GetPayItemList()
        {
            //获取默认的支付方式列表
            var listDefault = Global.getDefaultPayItemList();
           
            //获取配置读取到的支付方式列表
            var listCur = new List<PayItemModel>();
            // Copying the defaults into a new list keeps the later additions out of the list
            // Global returned.
            listCur.AddRange(listDefault);
            var pay_method_list = ShopConfigUtils.Get().GetShopConfig().pay_method_list;
            // With no configured methods the result holds only the defaults.
            if (pay_method_list.Count <= 0) return listCur;
            for (var i = 0; i < pay_method_list.Count; i++)
            {
                if (i == 0)
                {
                    listCur.Add(new PayItemModel(pay_method_list[0]));
                }
                else
                {
                    listCur.Add(new PayItemModel(pay_method_list[i]));
                }
            }
            
            return listCur;
        }

        public static void SetEmpty()
        {
            // The null-conditional call lets SetEmpty run safely before any list was assigned.
            mListCache?.Clear();
            mListCache = null;
        }
    }
}
