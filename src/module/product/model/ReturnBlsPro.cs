/*
 * One candidate returned by the recognition library: an id string and its score.
 */
namespace lorverel.module.product.model
{
    /// <summary>
    /// 佰伦斯AI识别库返回的候选商品: 商品条码(id)与得分
    /// </summary>
    public class ReturnBlsPro
    {
        public string id { get; set; }
        public float score { get; set; }
    }
}
