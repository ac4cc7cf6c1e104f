/*
 * One special-price plan: an id, a number, a type label, a start and end time compared in seconds,
 * and the product entries it prices.
 */
using System.Collections.Generic;

namespace lorverel.module.promotion.promotionplan
{
    public class PromotionPlan
    {
        public int id { get; set; }
        public string no { get; set; }
        public string type { get; set; } = "促销特价";
        public long start_time { get; set; }

        public long end_time { get; set; }

        public List<PromotionPlanPro> product_list { get; set; }

    }
}
