/*
 * Stock reply whose result is a raw string, so callers must parse the quantity themselves.
 */
using System;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 商品库存
    /// </summary>
    public class GetProStockByProidResult : BaseResult
    {
        public String result { get; set; }
    }
}
