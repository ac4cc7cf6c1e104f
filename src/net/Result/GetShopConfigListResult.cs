/*
 * Two-level nesting: the envelope's result is the nested Result type, whose current holds the shop
 * configuration list.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;

namespace lorverel.net.result
{
    public class GetShopConfigListResult : BaseResult
    {
        public Result result { get; set; }

        public class Result
        {
            public ShopConfigList current { get; set; }
        }
    }
}
