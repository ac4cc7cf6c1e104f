/*
 * Holds the string values that identify push message types. Case differs between them: most start
 * lowercase, while ForceUserLogout, ProDiscountNotify and FetchOpLog start uppercase.
 */
namespace lorverel.net.websocket {
    public class PushAction {
        public const string PUSH_TYPE_PRICE_ALTER = "priceAlter"; //改价，请求费报表数据
        public const string PUSH_TYPE_PROMOTION_PLAN = "salePromotion"; //收银端促销活动推送
        public const string PUSH_TYPE_PROMOTION_ACTIVITY = "promotionActivity"; //活动消息推送
        public const string CHANGE_CATEGORY = "changeCategory"; //分类更新推送
        public const string FULL_UPDATE = "fullUpdate"; //全量更新商品
        public const string PUSH_TYPE_MULTI_CODE = "proMultiBarCodeNotify"; //推送通知添加教据到的channel，请求费报表数据
        public const string PUSH_TYPE_DOODS_NOTICE = "goodsNotice"; //价格更新通知累计消息会通知前端
        public const string PUSH_TYPE_SYNC_STOCK = "synchroStockNotify"; //更新库存,价格
        public const string PUSH_TYPE_PRO_ALTER = "proEditNotify"; //商品修改触发推送
        public const string PUSH_TYPE_FORCE_USER_LOGOUT = "ForceUserLogout"; //远程退出信息
        public const string PUSH_TYPE_ALLOW_DISCOUNT = "ProDiscountNotify"; //远程修改允许打折字段推送
        public const string PUSH_TYPE_FETCH_OP_LOG = "FetchOpLog"; //拉取日志
        public const string PUSH_TYPE_ACCEPT_DINNER = "dinner"; //外卖消息推送-微信点餐
        public const string PUSH_TYPE_ACCEPT_DELIVERY = "delivery"; //外卖消息推送-外卖通知--快卖外卖
        /// <summary>
        /// The three *_DINNER_* members below all carry delivery_-prefixed values that differ only
        /// in their suffix.
        /// </summary>
        public const string PUSH_TYPE_ACCEPT_DINNER_MT = "delivery_mt"; //外卖消息推送-外卖通知--美团
        public const string PUSH_TYPE_ACCEPT_DINNER_ELM = "delivery_elm"; //外卖消息推送-外卖通知--饿了么
        public const string PUSH_TYPE_ACCEPT_DINNER_MALL = "delivery_mall"; //外卖消息推送-外卖通知--京东到家
    }
}
