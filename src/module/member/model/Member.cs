using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.util;

namespace lorverel.module.member.model
{
    /// <summary>
    /// 会员。金额(余额、赠送金、储值)是字符串, 服务端不让看时会给 "*"。
    /// </summary>
    public class Member
    {
        /// <summary>
        /// 会员号
        /// </summary>
        public string vip_no { get; set; }

        /// <summary>
        /// 实体卡号(IC卡)
        /// </summary>
        public string card_no { get; set; }
        public string name { get; set; }
        public string tel { get; set; }

        /// <summary>
        /// 总余额 = 储值余额 + 赠送余额
        /// </summary>
        public string wallet { get; set; } = "0";

        /// <summary>
        /// 储值余额
        /// </summary>
        public string cash_balance { get; set; } = "0";

        /// <summary>
        /// 赠送余额
        /// </summary>
        public string present_wallet { get; set; } = "0";
        public float bonus { get; set; }

        /// <summary>
        /// 本单消费的积分(打印小票用)
        /// </summary>
        public string consume_bonus { get; set; }

        /// <summary>
        /// 本单获得的积分(打印小票用)
        /// </summary>
        public string update_bonus { get; set; }
        public string grade_id { get; set; }

        /// <summary>
        /// 会员折扣, 0~1, 1 或空为不打折
        /// </summary>
        public string discount { get; set; }

        /// <summary>
        /// 享受第几个会员价(从1开始, 0为不享受)
        /// </summary>
        public int price_level { get; set; }

        /// <summary>
        /// 当天已登录次数
        /// </summary>
        public int login_times { get; set; }

        /// <summary>
        /// 会员权益到期时间, 空为长期有效
        /// </summary>
        public string expire_time { get; set; }

        /// <summary>
        /// 会员参加过的限购活动
        /// </summary>
        public List<JoinActivityData> join_activity_data { get; set; } = new List<JoinActivityData>();

        /// <summary>
        /// 会员在限量活动中各商品的剩余可购数量
        /// </summary>
        public List<LimitSurplus> activity_product_left_num { get; set; } = new List<LimitSurplus>();

        /// <summary>
        /// 会员号优先, 没有会员号时用卡号
        /// </summary>
        public string getCardNo()
        {
            return !string.IsNullOrEmpty(vip_no) ? vip_no : card_no;
        }

        public string GetGradeId()
        {
            return grade_id;
        }

        public float getDiscountRate()
        {
            // An empty or unparsable rate means no member discount.
            if (string.IsNullOrEmpty(discount)) return 1;
            float rate = DecimalUtils.Trim(discount, 5);
            return rate > 0 ? rate : 1;
        }

        public int getVipPriceIndex()
        {
            return price_level;
        }

        public int getLoginTimes()
        {
            return login_times;
        }

        /// <summary>
        /// 会员权益是否有效: 没有到期时间或还未到期
        /// </summary>
        public bool RightIsValid()
        {
            if (string.IsNullOrEmpty(expire_time)) return true;
            if (!DateTime.TryParse(expire_time, out var time)) return true;
            return time > DateTime.Now;
        }

        public Member copy()
        {
            var m = (Member)MemberwiseClone();
            m.join_activity_data = join_activity_data?.ToList();
            m.activity_product_left_num = activity_product_left_num?.ToList();
            return m;
        }
    }
}
