/*
 * Group-buying coupon lookup. The result carries the coupon id and type, a token kept for the
 * later verify step, the usable coupons and the linked products. Each MtAndDy coupon holds a
 * string face value and income, a float deduction, and a display label built from them.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.net.result
{
    //美团卷、抖音
    public class QueryMTAndDYCouponResult : BaseResult
    {
        public MtAndDyVoucher result { get; set; }
    }

    public class MtAndDyVoucher
    {
        // 优惠券券号
        public string coupon_id { get; set; }
        // 美团券、抖音券	
        public string type { get; set; }
        // 验券token
        public string verify_token { get; set; }
        // 券店列表
        public List<MtAndDy> coupon_list { get; set; }
        // 商品列表
        public List<MTAndDyPro> prolist { get; set; }
    }

    public class MtAndDy
    {
        // 系列券码
        public string code { get; set; }
        // 团购券名称
        public string title { get; set; }
        // 最大使用张数
        public string max_num { get; set; }
        // 券面值
        public string price { get; set; }
        // 门店实收
        public string income { get; set; }
        //抵扣金额
        public float deduction_price { get; set; }

        /// <summary>
        /// Defaults to false unless the response sets it.
        /// </summary>
        public bool isCheck { get; set; }

        /// <summary>
        /// Label built on each read: income is used as given, and deduction_price is formatted by
        /// DecimalUtils.Format. A null income leaves that part empty.
        /// </summary>
        public string info => "团购券：" + income + " 面值：" + DecimalUtils.Format(deduction_price);
    }
}
