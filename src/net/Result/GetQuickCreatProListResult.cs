/*
 * Response shape for one product's prefill data. The BaseResult envelope holds a single result
 * object, and every field in it, prices included, arrives as a string, so callers must parse
 * values before doing arithmetic.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetQuickCreatProListResult : BaseResult
    {
        public GetQuickCreatProList result { get; set; }
    }

    public class GetQuickCreatProList
    {
        public string bar_code { get; set; }
        
        public string pic_url { get; set; }        

        public string cate_id { get; set; }

        public string cate_name { get; set; }

        public string cost_price { get; set; }

        public string name { get; set; }

        public string price { get; set; }

        public string specification { get; set; }

        public string unit_name { get; set; }
    }
}
