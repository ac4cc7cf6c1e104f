/*
 * One payment line of a refund. It is built from a PayMethod that copies identity, original amount
 * and channel, and the amount to return is then edited through RefundPrice.
 */
using lorverel.util;
using Newtonsoft.Json;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 退款的一条支付: price 是原支付金额, refund_price 是本次退回的金额
    /// </summary>
    public class RefundPay
    {
        public string name { get; set; }
        public string type { get; set; }
        public string pay_no { get; set; }
        public string card_no { get; set; }
        public float price { get; set; }
        public float refund_price { get; set; }

        /// <summary>
        /// 1=走直连支付通道
        /// </summary>
        public int direct_payment { get; set; }

        /// <summary>
        /// 界面上编辑的退款金额
        /// </summary>
        [JsonIgnore]
        public string RefundPrice
        {
            get => DecimalUtils.Format(refund_price);
            // The UI string goes through DecimalUtils.Trim with 2 before it is stored, and reading
            // formats it back with DecimalUtils.Format.
            set => refund_price = DecimalUtils.Trim(value, 2);
        }

        public RefundPay()
        {
        }

        /// <summary>
        /// refund_price is not copied from the method; it stays 0 until RefundPrice is set.
        /// </summary>
        public RefundPay(PayMethod method)
        {
            name = method.name;
            type = method.type;
            pay_no = method.pay_no;
            card_no = method.card_no;
            price = method.price;
            direct_payment = method.direct_payment;
        }
    }
}
