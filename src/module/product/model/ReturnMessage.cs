namespace lorverel.module.product.model
{
    /// <summary>
    /// AI识别服务的应答: status 0 为成功, message 为说明(如 "Success")
    /// </summary>
    public class ReturnMessage
    {
        /// <summary>
        /// 没有应答(或应答里没有 status)时为空, 不算成功
        /// </summary>
        public int? status { get; set; }
        public string message { get; set; }

        public bool IsSuccess()
        {
            return status == 0;
        }
    }
}
