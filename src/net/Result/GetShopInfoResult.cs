/*
 * Shop record and its configuration sit directly on the envelope, without a result wrapper.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;

namespace lorverel.net.result
{
    public class GetShopInfoResult : BaseResult
    {
        // 门店信息
        public Shop shop { get; set; }

        // 门店配置
        public ShopConf shop_conf { get; set; }
    }
}
