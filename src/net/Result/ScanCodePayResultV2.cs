/*
 * Standalone payment reply that does not derive from BaseResult. The code and msg fields report
 * the outcome. The data field describes a channel request, with its address, request and response
 * types and parameter pairs, and names the response key and value sets that decide whether the
 * trade failed or succeeded.
 */
using System.Collections.Generic;

namespace lorverel.net.result
{
    public class MicroPayResultV2
    {
        // 状态码
        public string code { get; set; }

        // 提示信息
        public string msg { get; set; }

        // 支付渠道返回完整数据
        public DirectMicroPayResult data { get; set; }
        /// <summary>
        /// Success only when code is exactly "0". A null or empty code counts as failure, and so do
        /// "00" and " 0". The method is virtual, so subclasses can replace the test.
        /// </summary>
        public virtual bool IsSucceed() => !string.IsNullOrEmpty(code) && code.Equals("0");
    }

    public class DirectMicroPayResult
    {
        public string url { get; set; }

        public string requestType { get; set; }

        public string responseType { get; set; }

        public List<RequestParam> requestParams { get; set; }

        public List<RequestParam> requestStatus { get; set; }

        // 交易状态信息
        public ExampleVerification tradeStatus { get; set; }
    }

    public class RequestParam
    {
        // 传递参数值
        public string key { get; set; }

        // 根据json获取到的参数值
        public string value { get; set; }
    }

    /// <summary>
    /// The key names which response value to read. A value found in success means the trade
    /// succeeded, and a value found in fail means it failed.
    /// </summary>
    public class ExampleVerification
    {
        // 交易唯一参数值
        public string key { get; set; }

        // 交易失败的状态集
        public List<string> fail { get; set; }

        // 交易成功的状态集
        public List<string> success { get; set; }
    }
}
