/*
 * Product detail reply that maps only plu from result; other JSON fields are skipped under
 * Newtonsoft's default handling of unknown members.
 */
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 商品详情接口返回
    /// </summary>
    public class GetProDetialResult: BaseResult
    {
        public ProDetial result { get; set; }
    }

    public class ProDetial
    {
        public string plu { get; set; }
    }
}
