/*
 * Promotion plan reply with the plan list and its total count directly on the envelope, without a
 * result wrapper.
 */
using System.Collections.Generic;
using System.Windows.Documents;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.net.result
{
    public class PromotionPlanListResult : BaseResult
    {
        public List<PromotionPlan> list { get; set; }

        public int total { get; set; }
    }
}
