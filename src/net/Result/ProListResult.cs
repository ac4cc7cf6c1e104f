/*
 * Envelope whose result uses a type named Result, resolved from the namespaces imported above.
 */
using lorverel.net.Result;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.promotion.model;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class ProListResult : BaseResult
    {
        public Result result { get; set; }
    }
}
