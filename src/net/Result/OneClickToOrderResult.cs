/*
 * Returns three order groups together. Two lists use ThirdOrDelivery and the third uses Dinner; a
 * list stays null when the response omits it.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.order.model;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class OneClickToOrderResult : BaseResult
    {
        //美团
        public List<ThirdOrDelivery> third_detail { get; set; }

        //外带
        public List<Dinner> dinner_detail { get; set; }

        //外卖
        public List<ThirdOrDelivery> delivery_detail { get; set; }
    }
}
