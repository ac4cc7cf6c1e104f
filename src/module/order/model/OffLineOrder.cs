namespace lorverel.module.order.model
{
    /// <summary>
    /// 本地保存、待同步到服务端的订单; content 是同步接口的 order_list(JSON)
    /// </summary>
    public class OffLineOrder
    {
        public int id { get; set; }
        public string no { get; set; }
        public string content { get; set; }

        /// <summary>
        /// 手动确认收款的订单, 同步时 sync_type=confirm
        /// </summary>
        public bool isManuallyAffirm { get; set; }

        /// <summary>
        /// Leaves id at 0, no and content null, and isManuallyAffirm false.
        /// </summary>
        public OffLineOrder()
        {
        }

        /// <summary>
        /// Takes content before no, the reverse of the field order. It does not set id.
        /// </summary>
        public OffLineOrder(string content, string no, bool isManuallyAffirm)
        {
            this.content = content;
            this.no = no;
            this.isManuallyAffirm = isManuallyAffirm;
        }
    }
}
