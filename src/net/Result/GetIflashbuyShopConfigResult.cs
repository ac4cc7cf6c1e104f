/*
 * Reply carrying one store's delivery setup: identity, contact, coordinates, delivery limits and
 * distance, working hours, a mall QR code and a list of delivery range strings. Every value,
 * latitude and longitude included, is a string and needs parsing before numeric use.
 */
using System.Collections.Generic;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
        public class GetIflashbuyShopConfigResult : BaseResult
        {
            public IflashbuyShopConfig result { get;set; }//数据记录
        }

    public class IflashbuyShopConfig
    {
        public string id { get; set; }
        public string shop_name { get; set; }
        public string address { get; set; }
        public string tel { get; set; }
        public string location_lng { get; set; }
        public string location_lat { get; set; }
        public string delivery_limit { get; set; }
        public string delivery_free_price { get; set; }
        public string work_time { get; set; }
        public string delivery_distance { get; set; }
        public string lorsalia_mall_qrcode { get; set; }//商城二维码
        public List<string> delivery_range { get; set; }
    }
}
