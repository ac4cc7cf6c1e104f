/*
 * One candidate product in an AI recognition reply: its barcode and a float confidence.
 */
namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别的一个候选商品: 商品条码与置信度
    /// </summary>
    public class ReturnPro
    {
        public string code { get; set; }
        public float confidence { get; set; }
    }
}
