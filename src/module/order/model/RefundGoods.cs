using lorverel.module.product.model;
using lorverel.util;
using Newtonsoft.Json;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 退货的一行商品: refundNum 是退货数量, num 是它的负数(退货小票取反打印), price 是单价, TotalPrice 是退款小计
    /// </summary>
    public class RefundGoods
    {
        public int Id { get; set; }
        public string proid { get; set; }
        public string Name { get; set; }
        public string bar_code { get; set; }
        public string sku_no { get; set; }
        public string unit_name { get; set; }
        public string type { get; set; } = "普通";
        /// <summary>
        /// 退货数量的负数, 如退 2 件为 -2
        /// </summary>
        public float num { get; set; }
        public float price { get; set; }
        public float original_price { get; set; }

        /// <summary>
        /// 原订单的数量(可退的最大数量)
        /// </summary>
        public float OriginalNum { get; set; }

        /// <summary>
        /// 原订单该行的应收小计(可退的最大金额)
        /// </summary>
        public float total_receivable_amount { get; set; }

        /// <summary>
        /// 退货数量
        /// </summary>
        public float refundNum { get; set; }

        /// <summary>
        /// 退款小计
        /// </summary>
        public string TotalPrice { get; set; }

        [JsonIgnore]
        public bool IsSelected { get; set; }

        /// <summary>
        /// 改退货数量时退款小计按应收小计同比例折算, 如应收 30、共 3 件, 退 2 件为 20
        /// </summary>
        [JsonIgnore]
        public string RefundNum
        {
            get => DecimalUtils.Format3(refundNum);
            set
            {
                refundNum = DecimalUtils.Trim(value, 3);
                num = -refundNum;
                if (OriginalNum > 0)
                    TotalPrice = DecimalUtils.Format(DecimalUtils.Trim(total_receivable_amount * refundNum / OriginalNum, 2));
            }
        }

        public RefundGoods()
        {
        }

        public RefundGoods(Product product)
        {
            Id = product.id;
            proid = product.proid;
            Name = product.name;
            bar_code = product.bar_code;
            sku_no = product.sku_no;
            unit_name = product.unit_name;
            type = product.type;
            price = DecimalUtils.Trim(product.price, 2);
            original_price = string.IsNullOrEmpty(product.original_price) ? price : DecimalUtils.Trim(product.original_price, 2);
            // The whole line is offered for return at first.
            OriginalNum = refundNum = DecimalUtils.Trim(product.num, 3);
            num = -refundNum;
            // Without a receivable total from the server the line total is price × quantity.
            total_receivable_amount = string.IsNullOrEmpty(product.total_receivable_amount)
                ? DecimalUtils.Trim(price * OriginalNum, 2)
                : DecimalUtils.Trim(product.total_receivable_amount, 2);
            TotalPrice = DecimalUtils.Format(total_receivable_amount);
        }
    }
}
