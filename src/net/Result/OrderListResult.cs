/*
 * One page of order history. The result holds the paged orders, statistic rows, a string-to-string
 * map of payment methods, and staff. Each OrderDetils entry adds two computed values: a masked
 * phone number for display, and a type label that renames one order type and passes the others
 * through. Amounts, codes and times are all strings.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class OrderListResult : BaseResult
    {
        public OrderListDetails result { get; set; }
    }

    public class OrderListDetails
    {
        // 历史订单
        public OrderList list { get; set; }

        // 统计
        public List<OrderStat> stat { get; set; }

        // 支付方式
        public Dictionary<string, string> pay_method_list { get; set; }

        // 员工列表
        public List<Staff> staff_list { get; set; }
    }

    public class OrderList
    {
        public int total { get; set; }

        public int per_page { get; set; }

        public int current_page { get; set; }

        public int last_page { get; set; }

        public List<OrderDetils> data { get; set; }
    }

    public class OrderDetils
    {
        public string company_id { get; set; }

        // 门店
        public string shop_id { get; set; }

        public string no { get; set; }

        // 类型 
        public string type { get; set; }

        // 账面实收
        public string price { get; set; }

        //销售原价
        public string original_price { get; set; }

        // 收银员
        public string staff_id { get; set; }

        // 业务类型 
        public string serial_no { get; set; }

        // 成交时间
        public string finish_time { get; set; }

        public string standard_date { get; set; }

        // 创建时间
        public string create_time { get; set; }

        // 业务单号
        public string relation { get; set; }

        // 税收模式 1-价含税 2-外加税
        public string tax_mode { get; set; }

        // 订单状态
        public string status { get; set; }

        // 会员编号
        public string vip_no { get; set; }

        // 会员门店id
        public string vip_shop_id { get; set; }

        // 门店名称
        public string shop_name { get; set; }

        // 开单人
        public string sale_staff_id { get; set; }

        public string relation_no { get; set; }

        // 会员手机号
        public string vip_tel { get; set; }

        /// <summary>
        /// Masked phone number, recomputed from vip_tel on each read.
        /// </summary>
        public string UIVIPTel => GetVipTel();

        private string GetVipTel()
        {
            var tel = vip_tel;
            // A length of 11 or more keeps the first three characters and the four from index 7,
            // so "13812345678" gives "138****5678" and any characters past 11 are dropped. A
            // length of 3 to 10 keeps only the first and last characters around one star, so
            // "12345" gives "1*5". Null, or fewer than 3 characters, is returned unchanged.
            return tel?.Length switch
            {
                _ when tel?.Length is >= 3 and < 11 => string.Concat(tel.First().ToString(), "*",
                    tel.Last().ToString()),
                >= 11 => tel.Substring(0, 3) + "****" + tel.Substring(7, 4),
                _ => tel
            };
        }

        // 开单人名称
        public string sale_staff_name { get; set; }

        // 收银员名称
        public string staff_name { get; set; }

        // 支付方式
        public string pay_method { get; set; }

        // 单笔支付时的收银编号
        public string pay_no { get; set; }

        // 储值卡卡号
        public string card_no { get; set; }

        // 优惠券券码
        public string coupon_no { get; set; }

        public string getOrderType()
        {
            // Only the exact ordering-type text is relabelled as a sales order; every other type
            // passes through. Equals is called on type, so type must be non-null here.
            return type.Equals("点餐单") ? "销售单" : type;
        }
    }
}
