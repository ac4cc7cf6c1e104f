/*
 * A product sent to the AI service to learn from: a barcode and a name.
 */
namespace lorverel.module.product.model
{
    /// <summary>
    /// 提交给AI识别服务学习(201)的商品: 条码与名称
    /// </summary>
    public class SubmitPro
    {
        public string code { get; set; }
        public string name { get; set; }
    }
}
