/*
 * Promotion list reply. The envelope's nested Result holds the PromotionActivity entries under
 * activity, with a separate template_list field beside them.
 */
using System.Collections.Generic;
using System.Windows.Documents;
using lorverel.net.Result;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.promotion.model;
using lorverel.module.shop.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.util;

namespace lorverel.net.result
{
    public class PromotionListResult : BaseResult
    {
        public Result result { get; set; }

        public class Result
        {
            public List template_list;
            public List<PromotionActivity> activity { get; set; }
        }
    }
}
