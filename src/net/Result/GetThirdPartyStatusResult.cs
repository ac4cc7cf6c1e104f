/*
 * Reply whose result carries a shop name and a status, both strings, for a linked external party.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetThirdPartyStatusResult : BaseResult
    {
        public ThirdPartyStatusResult result { get; set; }
    }

    public class ThirdPartyStatusResult
    {
        public string shop_name { get; set; }

        // 状态
        public string status { get; set; }
    }
}
