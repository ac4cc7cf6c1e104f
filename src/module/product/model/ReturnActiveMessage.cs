namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别服务"是否已激活"(203)的应答; 已激活时 message 为 "activated"
    /// </summary>
    public class ReturnActiveMessage : ReturnMessage
    {
    }
}
