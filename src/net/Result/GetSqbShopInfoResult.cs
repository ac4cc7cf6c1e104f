/*
 * Reply whose result holds a shop id, a cashier number and a pd value, all as strings.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetSqbShopInfoResult : BaseResult
    {
        public SqbShopInfo result { get; set; }
    }

    public class SqbShopInfo
    {
        public string shop_id { get; set; }
        // 收银员编号
        public string no { get; set; }

        public string pd { get; set; }
    }
}
