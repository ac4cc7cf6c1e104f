/*
 * Reply wrapping the shop's ShopSetConfig settings object in result.
 */
using lorverel.module.shop.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetConfigResult : BaseResult
    {
        public ShopSetConfig result { get; set; } // 具体数据
    }
}
