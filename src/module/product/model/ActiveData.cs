/*
 * Request data for the activation request: merchant, shop, register, store and licence strings.
 */
namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别服务激活(202)请求的 data: 商户、门店、收银机与激活码
    /// </summary>
    public class ActiveData
    {
        public string merchant { get; set; }
        public string shopName { get; set; }
        public string posNo { get; set; }
        public string storeNo { get; set; }
        public string license { get; set; }
    }
}
