/*
 * Envelope holding a list of deliveries under the capitalised property List.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.order.model;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class OrderDeliveryResult : BaseResult
    {
        public List<OrderDelivery> List { get; set; }
    }
}
