/*
 * Cancel-payment reply that adds server info, a status string and a MicroPayResult payload to the
 * base fields.
 */
using System;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetCanclePayResult:BaseResult
    {
        public String server_info { get; set; }
        public String status { get; set; }
        public MicroPayResult data { get; set; }
    }
}
