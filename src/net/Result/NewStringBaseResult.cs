/*
 * Envelope with a single string payload under data.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class NewStringBaseResult : BaseResult
    {
        public string data { get; set; }
    }
}
