/*
 * Has no constructor and no checks; the int id defaults to 0 and each string field is null until
 * it is set.
 */
namespace lorverel.module.order.model
{
    /// <summary>
    /// 支付结果不明的异常订单(本地保存后上传): 订单号、支付单号、订单内容(JSON)与日期
    /// </summary>
    public class ExceptionOrder
    {
        public int id { get; set; }
        public string no { get; set; }
        public string payNo { get; set; }
        public string content { get; set; }
        public string date { get; set; }
    }
}
