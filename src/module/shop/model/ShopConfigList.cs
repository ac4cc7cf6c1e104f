/*
 * Holds the shop's system configuration exactly as the server sends it, with every item as a
 * string. The accessor methods turn switches into booleans and return "" in place of null for text
 * items, so callers never see null from them. A switch is true only when its value is exactly "是".
 * "否", an empty string, any other text or a missing field all read as false. Numeric items such as
 * counts are still returned as strings, and callers must parse them.
 */
namespace lorverel.module.shop.model
{
    /// <summary>
    /// 门店系统配置(GET_SHOP_CONFIG_LIST 的 result.current); 开关为 "是"/"否", 密码、次数等为字符串,
    /// 未配置的字符串项返回 ""。
    /// </summary>
    public class ShopConfigList
    {
        /// <summary>
        /// 专柜编码
        /// </summary>
        public string shoppe_code { get; set; }

        /// <summary>
        /// 自动抹零: "是"/"否"; 单位 "分"/"角"/"元"; 勾选项(现金支付才自动抹零、打折后才抹零、四舍五入后抹零)
        /// </summary>
        public string automatic_zeroing { get; set; }
        /// <summary>
        /// Free text with no accessor in this class. Callers read the raw value and must handle
        /// null.
        /// </summary>
        public string automatic_zeroing_unit { get; set; }
        /// <summary>
        /// Holds the ticked sub-options as text and is not parsed here.
        /// </summary>
        public string automatic_zeroing_checked { get; set; }

        /// <summary>
        /// 促销优先级: "price" 价格优先(默认)
        /// </summary>
        public string promotion_priority { get; set; }

        /// <summary>
        /// 自定义散称条码前缀
        /// </summary>
        public string scatter_barcode_rule_customize_prefix { get; set; }

        /// <summary>
        /// A "是" switch, read through getIsOnlyMemberPayApplyVipPirce.
        /// </summary>
        public string only_member_pay_apply_vip_price { get; set; }
        public string print_aud_ticket { get; set; }
        /// <summary>
        /// This and print_aud_ticket are "是" switches, read through reportOpLog and printAUDTicket.
        /// </summary>
        public string report_op_log { get; set; }

        /// <summary>
        /// 单品议价密码
        /// </summary>
        public string bargaining_password { get; set; }
        /// <summary>
        /// A "是" switch, read through getIsBargainingPswCard, that sits beside the password text
        /// above it.
        /// </summary>
        public string bargaining_psw_card { get; set; }

        /// <summary>
        /// 打折、整单议价密码
        /// </summary>
        public string discount_requires_password { get; set; }
        /// <summary>
        /// A "是" switch, read through getDiscountRequiresPasswordCard.
        /// </summary>
        public string discount_requires_password_card { get; set; }

        /// <summary>
        /// 修改购物车(删除、清空)密码
        /// </summary>
        public string edit_shopping_cart_psw { get; set; }

        /// <summary>
        /// 退货密码
        /// </summary>
        public string refund_order_psw { get; set; }

        /// <summary>
        /// 销售过期商品密码
        /// </summary>
        public string sales_expired_pro_psw { get; set; }

        /// <summary>
        /// 允许手输密码(否则只能刷卡)
        /// </summary>
        public string hand_input_psw { get; set; }

        /// <summary>
        /// 会员每天最多登录次数, 空为不限
        /// </summary>
        public string max_member_login_times { get; set; }
        /// <summary>
        /// Password text, "" when unset. It is read through getOverMemberLoginTimesPsw.
        /// </summary>
        public string over_member_login_times_psw { get; set; }

        /// <summary>
        /// 最多挂单数
        /// </summary>
        public string max_hangup_count { get; set; }
        /// <summary>
        /// A "是" switch, read through printHangingIsPrint.
        /// </summary>
        public string hanging_is_print { get; set; }

        /// <summary>
        /// The next two are image values and the title is text. All three become "" through their
        /// getters when missing.
        /// </summary>
        public string ticket_top_img { get; set; }
        public string ticket_bottom_img { get; set; }
        public string ticket_title_text { get; set; }
        public string ticket_with_order_qrcode { get; set; }
        /// <summary>
        /// This and the item above it are "是" switches.
        /// </summary>
        public string ticket_is_display_total_num { get; set; }
        public string ticket_is_display_total_price { get; set; }

        /// <summary>
        /// 小票按品类小计的分类id
        /// </summary>
        public string ticket_is_show_cate_pro_total_price { get; set; }
        /// <summary>
        /// A "是" switch, read through isHideTicketRealPrice.
        /// </summary>
        public string hide_ticket_real_price { get; set; }

        /// <summary>
        /// 普通商品累加打印
        /// </summary>
        public string common_goods_accumulated_printed { get; set; }

        /// <summary>
        /// A "是" switch, read through shoppingCardPayNeedVerify.
        /// </summary>
        public string shopping_card_pay_need_verify { get; set; }

        /// <summary>
        /// 散称商品参加特价活动时不再参加促销特价
        /// </summary>
        public string special_promotion_scale { get; set; }
        /// <summary>
        /// A "是" switch, read through getSpecialPriceNotDiscountPrice.
        /// </summary>
        public string special_price_not_discount_price { get; set; }

        /// <summary>
        /// 使用天阙(直连)支付
        /// </summary>
        public string use_tq_pay { get; set; }

        /// <summary>
        /// Calls Equals on the literal, so a null value gives false instead of throwing. The match
        /// is exact: " 是" with a space is false.
        /// </summary>
        private static bool Yes(string value) => "是".Equals(value);

        public string getShoppeCode() => shoppe_code ?? "";
        public bool getIsOnlyMemberPayApplyVipPirce() => Yes(only_member_pay_apply_vip_price);
        public bool printAUDTicket() => Yes(print_aud_ticket);
        public bool reportOpLog() => Yes(report_op_log);
        public string getBargainingPassword() => bargaining_password ?? "";
        public bool getIsBargainingPswCard() => Yes(bargaining_psw_card);
        /// <summary>
        /// Returns discount_requires_password only. The single-item bargaining password comes from
        /// getBargainingPassword.
        /// </summary>
        public string getDiscountRequiresAndBargainingPassword() => discount_requires_password ?? "";
        public bool getDiscountRequiresPasswordCard() => Yes(discount_requires_password_card);
        public string editShoppingCartPsw() => edit_shopping_cart_psw ?? "";
        public string RefundOrderPsw() => refund_order_psw ?? "";
        /// <summary>
        /// Returns the expired-goods password text, "" when unset, not a boolean.
        /// </summary>
        public string isAllowSalesExpiredPro() => sales_expired_pro_psw ?? "";
        public bool getIsHandInputPsw() => Yes(hand_input_psw);
        /// <summary>
        /// Returns the raw string. A numeric value must be parsed by the caller, and "" passes
        /// through unchanged.
        /// </summary>
        public string getMaxMemberLoginTimes() => max_member_login_times ?? "";
        public string getOverMemberLoginTimesPsw() => over_member_login_times_psw ?? "";
        public string getMaxHangupCount() => max_hangup_count ?? "";
        public bool printHangingIsPrint() => Yes(hanging_is_print);
        public string getTicketTop_Img() => ticket_top_img ?? "";
        public string getTicketBottom_Img() => ticket_bottom_img ?? "";
        public string getTicketTitleText() => ticket_title_text ?? "";
        public bool ticketWithOrderQrcode() => Yes(ticket_with_order_qrcode);
        public bool getTicketIsDisplaytotalnum() => Yes(ticket_is_display_total_num);
        public bool getTicketIsDisplaytotalPrice() => Yes(ticket_is_display_total_price);
        /// <summary>
        /// Returns a category id as text, "" when unset.
        /// </summary>
        public string getTicketIsShowCateProTotailPrice() => ticket_is_show_cate_pro_total_price ?? "";
        public bool isHideTicketRealPrice() => Yes(hide_ticket_real_price);
        public bool getCommonGoodsAccumulatedPrinted() => Yes(common_goods_accumulated_printed);
        public bool shoppingCardPayNeedVerify() => Yes(shopping_card_pay_need_verify);
        public bool getSpecialPromotionscale() => Yes(special_promotion_scale);
        public bool getSpecialPriceNotDiscountPrice() => Yes(special_price_not_discount_price);
        public bool isUseTQPay() => Yes(use_tq_pay);
        /// <summary>
        /// Returns the custom loose-barcode prefix, "" when unset.
        /// </summary>
        public string customLoosePrefix() => scatter_barcode_rule_customize_prefix ?? "";
    }
}
