/*
 * Terminal details under result: a business code and message, device, model and serial numbers,
 * mno, and the routing field ylTrmNo. All are strings.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetTqTerminalResult : BaseResult
    {
        public TqTerminal result { get; set; }
    }

    public class TqTerminal
    {
        public string bizMsg { get; set; }

        public string bizCode { get; set; }

        public string deviceNo { get; set; }

        public string modelNo { get; set; }

        public string serialNo { get; set; }

        public string mno { get; set; }

        // 交易路由字段
        public string ylTrmNo { get; set; }
    }
}
