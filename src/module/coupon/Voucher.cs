/*
 * Data model for a cash voucher. Almost every field is a string, including price and limit;
 * stack_num is the only number.
 */
using Newtonsoft.Json;

namespace lorverel.module.coupon
{
    public class Voucher
    {
        //--------------------app现金券数据结构-start
        public Voucher()
        {
            
        }
        public string id { get; set; }
        public string no { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string price { get; set; }
        public string limit { get; set; }
        public string status { get; set; }
        public int stack_num { get; set; }
        public string except_cate_id { get; set; }
        public string allow_other_discount { get; set; }
        public string package_proid { get; set; }
        public string week_days { get; set; }
        public string range_type { get; set; }
        public string range_list { get; set; }
        public string range_except_categorys { get; set; }
        public string range_except_pros { get; set; }
        public string overlay { get; set; }

//        UI中使用
        public string UICouponLimit => "满" + this.limit + "减" + this.price;
        /// <summary>
        /// Each new instance starts as "可用" until something sets it.
        /// </summary>
        public string isAbleUsed { get; set; } = "可用";

        //--------------------app现金券数据结构
    }


}
