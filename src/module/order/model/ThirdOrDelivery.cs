/*
 * Holds a third-party or delivery order's number, type and the print lines sent by the server.
 */
using System.Collections.Generic;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 第三方(美团、饿了么)或外卖订单; 服务端给出它的打印行(print_data)
    /// </summary>
    public class ThirdOrDelivery
    {
        public string no { get; set; }
        public string type { get; set; }
        public List<List<string>> print_data { get; set; }
    }
}
