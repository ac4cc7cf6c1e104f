using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace lorverel.net.result
{
    public class GetStorePaySummaryResylt : BaseResult
    {
        public List<StorePaySummary> result { get; set; }
    }

    public class StorePaySummary
    {
        public string name { get; set; }

        // 实收金额
        public string real_get { get; set; }

        // 收款金额
        public string pay_fee { get; set; }
        // 找零金额
        public string return_fee { get; set; }

        // 销售金额
        public string sale_price { get; set; }
        // 退款金额
        public string refund_price { get; set; }

        // 余额找零
        public string fee { get; set; }

        /// <summary>
        /// JsonIgnore keeps the serializer from reading or writing this computed image. Each read
        /// builds a new BitmapImage from name.
        /// </summary>
        [JsonIgnore] public BitmapImage UIPicUrl => GetPicUrl();

        private BitmapImage GetPicUrl()
        {
            // Exact string match on name: four known payment names each map to their own icon. Any
            // other name, including null or an empty string, falls through to the default icon.
            var picUrl = name switch
            {
                "现金收款" => "https://static.example/software/windows/ic_cash_info.png",
                "余额支付" => "https://static.example/software/windows/ic_member_info.png",
                "微信支付" => "https://static.example/software/windows/ic_weixin_info.png",
                "支付宝支付" => "https://static.example/software/windows/ic_zhifubao_info.png",
                _ => "https://static.example/software/windows/ic_other_info.png"
            };
            // The image is created from a web address, so it loads over the network when it is
            // displayed rather than from local resources.
            return new BitmapImage(new System.Uri(picUrl));
        }
    }
}
