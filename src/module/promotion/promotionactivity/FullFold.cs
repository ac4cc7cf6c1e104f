/*
 * Holds a full-amount promotion rule as three floats: the threshold amount, the amount taken off
 * and a discount rate. Setters store the raw values; getCount and getAmount pass their values
 * through DecimalUtils.Trim with 2 places, and getValue passes rate through it with 4 places.
 */
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity
{
    public class FullFold
    {
        /// <summary>
        /// 减金额
        /// </summary>
        public float count { get; set; }

        /// <summary>
        /// 满金额
        /// </summary>
        public float amount { get; set; }

        /// <summary>
        /// 折扣比率 0.xx 0.95
        /// </summary>
        public float rate { get; set; }

        public void setCount(float count)
        {
            this.count = count;
        }
        public float getCount()
        {
            return  DecimalUtils.Trim(count,2);
        }
        public float getAmount()
        {
            return DecimalUtils.Trim(amount, 2);
        }

        public void setDiscountRate(float discountRate)
        {
            rate = discountRate;
        }

        public  float getValue()
        {
            return DecimalUtils.Trim(rate,4);
        }
    }
}
