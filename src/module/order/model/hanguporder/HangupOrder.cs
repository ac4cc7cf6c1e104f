/*
 * Keeps a parked order so it can be resumed later. Swap copies the order's products and member and
 * records its real price and current time; the order itself is left untouched.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.member.model;
using lorverel.util;

namespace lorverel.module.order.model.hanguporder
{
    /// <summary>
    /// 挂起的订单: 挂单时的商品、会员与金额, 取单时商品重新加入购物车
    /// </summary>
    public class HangupOrder
    {
        /// <summary>
        /// 挂单id(挂单时间, 秒)
        /// </summary>
        public string hang_up_id { get; set; }

        /// <summary>
        /// 挂单号, 如 "第3笔挂单"
        /// </summary>
        public string hangup_no { get; set; }
        public string order_no { get; set; }

        /// <summary>
        /// 商品概要, 如 "可乐等3件商品"
        /// </summary>
        public string name { get; set; }
        public float price { get; set; }
        public string create_time { get; set; }
        public List<OrderPro> pro_list { get; set; } = new List<OrderPro>();
        public Member member { get; set; }

        /// <summary>
        /// 把订单的商品(副本)、会员和金额记到挂单上; 订单本身不变, 由调用方清空
        /// </summary>
        public void Swap(Order order)
        {
            // Lines and member are copied, so clearing or editing the order afterwards does not
            // change the parked one.
            pro_list = order.pro_list.Select(pro => pro.Copy()).ToList();
            member = order.member?.copy();
            price = order.getRealPrice();
            create_time = DateUtils.GetCurFormatDate();
            var first = pro_list.FirstOrDefault();
            // The summary counts lines, not units: a first line "可乐" with three lines gives
            // "可乐等3件商品", one line gives just "可乐", and no lines gives "".
            name = first == null ? "" : pro_list.Count > 1 ? first.Name + "等" + pro_list.Count + "件商品" : first.Name;
        }
    }
}
