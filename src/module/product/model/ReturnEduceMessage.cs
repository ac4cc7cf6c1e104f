namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别服务导出学习数据(211)的应答; file 为导出的文件路径
    /// </summary>
    public class ReturnEduceMessage : ReturnMessage
    {
        public string file { get; set; }
    }
}
