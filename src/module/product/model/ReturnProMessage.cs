/*
 * An AI recognition reply: the status and message from ReturnMessage, plus a request id and the
 * list of candidate products.
 */
using System.Collections.Generic;

namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别(200)的应答: 本次识别的 requestId(学习时回传)与候选商品
    /// </summary>
    public class ReturnProMessage : ReturnMessage
    {
        public string requestId { get; set; }
        public List<ReturnPro> data { get; set; }
    }
}
