/*
 * Refund reply that extends PayBaseResult instead of BaseResult and puts its payload under
 * respData. The fields keep camelCase names so that deserialization matches the response keys
 * exactly.
 */
using lorverel.net.payresult;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetTqRefundResult : PayBaseResult
    {
        public TqRefundResult respData { get; set; }
    }

    public class TqRefundResult
    {
        public string bizCode { get; set; }

        public string bizMsg { get; set; }

        public string mno { get; set; }

        public string deviceNo { get; set; }

        public string tranSts { get; set; }

        public string orderNo { get; set; }

        public string amt { get; set; }

        public string origOrderNo { get; set; }

        public string origRefundNo { get; set; }
    }
}
