/*
 * Shop settings deserialized from SHOP_CONFIG. Most flags are strings that the helper methods read
 * as true only on an exact match, such as "是" or "Y", or on membership in vip_discount; null or
 * any other value reads false. The two rate helpers turn percentages into fractions.
 */
using System;
using System.Collections.Generic;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.shop.model
{
    public class ShopConf
    {
        /// <summary>
        /// The defaults make VipPayIsNeedPsw false and isMemberFirstDeductWallet true until stored
        /// data says otherwise.
        /// </summary>
        public string walletpay_code_need { get; set; } = "否";
        public string vip_first_deduction_type { get; set; } = "wallet";
        public bool isMemberFirstDeductWallet() => StringExtensions.NotEmpty(vip_first_deduction_type) && vip_first_deduction_type.Equals("wallet");

        public List<string> pay_method_list { get; set; }

        public List<string> discount_rate_list { get; set; }

        public List<DiyPayChannel> diy_pay_channel { get; set; }

        public string call_customer_num { get; set; }

        public string check_vip_smscode { get; set; }
        
        public string debt_code_need { get; set; }
        
        public string wanyou_shop_enable { get; set; }
        
        public string boting_shop_enable { get; set; }

        public string member_gift_balance_consumption_proportion { get; set; }

        public float memberHandselReduceRate()
        {
            // The proportion is trimmed to two decimals; values strictly between 0 and 100 become
            // fractions, so 30 gives 0.3, and 0, negatives or 100 and above give 1.0.
            float number = DecimalUtils.Trim(member_gift_balance_consumption_proportion, 2);
            return number > 0 && number < 100 ? DecimalUtils.Trim((double)(number / 100.0f), 2) : 1.0f;
        }
        public TicketConfig print_config { get; set; }
        
        public float deductible_limit { get; set; }
        public float memberBounsPayReduceRate()
        {
            // Same rule as memberHandselReduceRate, applied to deductible_limit: 85 gives 0.85,
            // while 0 or 150 give 1.0.
            float number = DecimalUtils.Trim((double)deductible_limit, 2);
            return number > 0 && number < 100 ? DecimalUtils.Trim((double)(number / 100.0f), 2) : 1.0f;
        }
        
        public string direct_qrcode_pay { get; set; }
        
        public string is_union_channel { get; set; }

        public string pay_mch_type { get; set; }

        public string need_commit_pro_data { get; set; }
        public bool directQrCodePay() => direct_qrcode_pay != null && direct_qrcode_pay.Equals("是");
        public bool isUnionPayChannel() => is_union_channel !=null && is_union_channel.Equals("是");
        public bool isPayMchType() => pay_mch_type !=null && pay_mch_type.Equals("是");
        public bool isNeedCommitProData() => need_commit_pro_data != null && need_commit_pro_data.Equals("是");
        public bool VipPayIsNeedPsw() => walletpay_code_need !=null && walletpay_code_need.Equals("是");
        public bool getCheckVipSmacode() => check_vip_smscode != null && check_vip_smscode.Equals("Y");

        public List<string> vip_discount { get; set; }

        /// <summary>
        /// A null vip_discount list disables both discount and VIP pricing.
        /// </summary>
        public bool IsEnableDiscount() => vip_discount!=null && vip_discount.Contains("discount");

        public bool IsEnableVipPrice() => vip_discount!=null && vip_discount.Contains("vip_price");
    }
}
