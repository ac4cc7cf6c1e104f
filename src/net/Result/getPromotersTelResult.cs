/*
 * Reply whose result is a phone number string.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 促销员电话
    /// </summary>
    public class getPromotersTelResult : BaseResult
    {
        public string result { get; set; }
    }
}
