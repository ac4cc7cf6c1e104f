/*
 * Builds a flat payload from an Order for a member payment. It holds the order number, shop id and
 * price, plus one Pro per order line and one Pay per payment.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.member.model
{
    public class VipPayInfoModel
    {
        public string no { get; set; }
        public string shop_id { get; set; }
        public string price { get; set; }
        public List<Pro> pro { get; set; }
        public List<Pay> pay_list { get; set; }

        /// <summary>
        /// shop_id and price are stored as given and are not taken from the order.
        /// </summary>
        public VipPayInfoModel(Order order,string shop_id,string price)
        {
            this.no = order.getNo();
            this.shop_id = shop_id;
            this.price = price;
            this.pro = new List<Pro>();

            // Each line's unit price comes from GetSingleRealPrice and its quantity from Num.
            // Select throws if pro_list is null.
            foreach(Pro c in order.pro_list.Select(orderPro => new Pro
            {
                proid = orderPro.ProId,
                price = orderPro.GetSingleRealPrice(),
                num = orderPro.Num,
                activity_id = orderPro.PromotionId
            }))
            {
                pro.Add(c);
            }

            this.pay_list = new List<Pay>();
            // Payment prices are turned into strings by DecimalUtils.Trim2Str with 2. Select
            // throws if pay_list is null.
            foreach(Pay e in order.pay_list.Select(pay => new Pay
            {
                name = pay.name,
                price = DecimalUtils.Trim2Str(pay.price, 2),
                type = pay.type,
                pay_no = pay.pay_no
            }))
            {
                pay_list.Add(e);
            }
        }

        public class Pro
        {
            public string proid { get; set; }
            public float num { get; set; }
            public float price { get; set; }
            public string activity_id { get; set; }
        }

        public class Pay
        {
            public string name { get; set; }
            public string price { get; set; }
            public string type { get; set; }
            public string pay_no { get; set; }
        }
    }
}
