/*
 * Reply whose result is a single string, with no nested object.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetThirdPartyResult : BaseResult
    {
        public string result { get; set; }
    }
}
