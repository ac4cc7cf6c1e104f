/*
 * The server's reply to creating a stock document: a BaseResult wrapper whose result holds the new
 * document's id and number.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 新建库存单据(采购入库单、库存变更单、盘点单)的返回, result 为新单据
    /// </summary>
    public class AddStockOrderResult : BaseResult
    {
        /// <summary>
        /// May be null if the reply carries no result. Callers should check before reading id or
        /// no.
        /// </summary>
        public AddStockOrder result { get; set; }
    }

    public class AddStockOrder
    {
        public string id { get; set; }

        // 单据编号
        public string no { get; set; }
    }
}
