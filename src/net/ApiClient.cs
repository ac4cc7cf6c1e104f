/*
 * Lists the server endpoints the POS client calls and turns each relative path into a full URL.
 * Most members are expression-bodied properties that call Wwj, Tp5 or Lorsalia on every read. They
 * therefore pick up whatever host DomainUtils holds at that moment, including one chosen by
 * SwitchAvailableHost after a failed request. The members assigned with = near the end are fields,
 * computed once when the class is first used. Payment-terminal paths go through tq and Gateway,
 * which use a fixed host unless api_host is configured. When it is configured, all three backends
 * collapse onto that one host and are told apart only by their /FastApi, /api or /v2 segments.
 */
using lorverel.net.util;

namespace lorverel.net {
    /// <summary>
    /// All members are static; callers read a member each time they need a URL rather than storing
    /// it, which keeps host switches visible.
    /// </summary>
    static class ApiClient {
        //pos api

        public static string LOGIN => Wwj("/loginCompany", "/FastApi");
        public static string SYNC_ORDER => Wwj("/synchroOrder", "/FastApi");
        public static string OFFLINE_PAY_SYNC_ORDER => Wwj("/offlinePaySyncOrder", "/FastApi");
        public static string LOGOUT => Wwj("/loginOut", "/FastApi");
        public static string GET_CONFIRM_ORDER_LIST => Wwj("/getConfirmOrderList", "/FastApi");
        public static string CONFIRM_ORDER => Wwj("/confirmOrder", "/FastApi");
        /// <summary>
        /// Goes to the tp5 backend even among FastApi neighbours: HOST_TP5 + "/api/Vip/getVipList".
        /// </summary>
        public static string GET_VIP_LIST => Tp5("/Vip/getVipList");

        public static string CANCEK_ORDER_PAY => Wwj("/cancelOrder", "/FastApi");

        /// <summary>
        /// HANDOVER_REPORT and HAND_OVER_REPORT build the identical URL, so either name reaches the
        /// same endpoint.
        /// </summary>
        public static string HANDOVER_REPORT => Wwj("/handOverReport", "/FastApi");
        public static string HAND_OVER_REPORT => Wwj("/handOverReport", "/FastApi");

        /// <summary>
        /// Not interchangeable with VIP_RECHARGE_REFUND below: this one is HOST_WWJ +
        /// "/FastApi/vipRechargeRefund", that one HOST_TP5 + "/api/Vip/rechargeRefund".
        /// </summary>
        public static string RECHARGE_REFUND => Wwj("/vipRechargeRefund", "/FastApi");
        public static string VIP_RECHARGE_REFUND => Tp5("/Vip/rechargeRefund");

        public static string SYNC_DEFAULT_CATEGRORG => Tp5("/Product/syncDefaultCategory");

        public static string HAND_OVER_HISTORY_LIST => Tp5("/Report/handoverHistoryList");

        public static string MIN_PRODUCT_DETAIL => Tp5("/Product/minProductdetail");
        public static string HAND_OVER_REPORT_DETIAL => Tp5("/Report/handoverReportDetail");

        public static string GET_LOGIN_DATA => Tp5("/lorsaliaLogin/getLoginData");

        public static string PRODUCT_IOT_DEFPRICE_TAG_TEMPLIST => Tp5("/Product/iotDefPriceTagTempList");

        public static string GET_PRODUCT_PRICE_ANALYSIS => Tp5("/Product/getProductPriceAnalysis");

        // 京东生成条码
        public static string PRODUCT_BUILD_BARCODE => Tp5("/Product/buildBarCode");

        public static string GET_NONST_AND_ARDGROUP_LIST => Tp5("/Product/getNonstandardGroupList");

        // 京东菜品打印标签
        public static string MIN_CREAT_EDITPRODUCT => Tp5("/Product/minCreateEditProduct");

        // 保存分类
        public static string SAVE_CATEGORY => Tp5("/ProductCategory/saveCategory");

        //获取员工电话
        public static string GET_PROMOTERS_TEL => Tp5("/staff/getPromotersTel");

        //删除
        public static string DELETE_CATEGORY => Tp5("/ProductCategory/deleteCate");

        //JD标签打印机请求price
        public static string PRODUCT_PRICE_TAG_DISPLAY => Tp5("/Product/priceTagDisplay");

        public static string OFF_LINE_PAY => Wwj("/offlinePay", "/FastApi");
        public static string HISTORY_ORDER_DETAIL => Wwj("/historyOrderDetail", "/FastApi");
        public static string OFF_LINE_QUERY => Wwj("/offlineQuery", "/FastApi");
        /// <summary>
        /// This is the only prefix here other than /FastApi, giving HOST_WWJ +
        /// "/FastOrderApi/refund".
        /// </summary>
        public static string REFUND => Wwj("/refund", "/FastOrderApi");
        public static string ORDER_SCRAP => Wwj("/orderScrap", "/FastApi");
        /// <summary>
        /// Despite the TQ_ prefix, this member and TQ_ORDER_SCRAP go to the wwj backend, not
        /// through tq().
        /// </summary>
        public static string TQ_REFUND => Wwj("/offlinePaySyncRefund", "/FastApi");
        public static string TQ_ORDER_SCRAP => Wwj("/offlinePaySyncScrap", "/FastApi");
        public static string MEMBER_DEBT => Wwj("/orderHangup", "/FastApi");

        public static string RECHARGE => Wwj("/recharge", "/FastApi");

        // 微信钱包充值
        public static string VIP_WALLET_RECHARGE => Tp5("/Vip/walletRecharge");

        // 微信钱包扫码查询
        public static string RECHARGE_PAY_QUERY => Wwj("/rechargePayQuery", "/FastApi");

        //绑定会员卡
        public static string BIND_MEMBER_CARD => Tp5("/CashApi/bindCard");

        //查询储值卡
        public static string QUERY_SHOPPING_CARD => Tp5("/shoppingCard/getCardById");

        public static string GET_PRODUCT_UNITLIST => Tp5("/Product/unitList");

        public static string GET_ALL_SUPPLIER => Tp5("/HeadQuarter/getAllSupplier");

        public static string GET_ALL_CATE => Tp5("/HeadQuarter/getAllCate");
        public static string ADD_PURCHASE_ORDER => Tp5("/HeadQuarter/addPurchaseOrder");
        public static string PURCHASE_ORDER_AUDIT => Tp5("/HeadQuarter/purchaseOrderAudit");
        public static string ADD_STOCK_EDIT => Tp5("/PssStock/addStockEdit");
        public static string AUDIT_STOCK_EDIT => Tp5("/PssStock/auditStockEdit");
        public static string GET_OVER_DUE_WARN_LIST => Tp5("/GoodsFlow/getOverdueWarnList");
        public static string GET_PURCHASE_ORDER_LIST => Tp5("/GoodsFlow/getPurchaseOrderList");
        public static string STOCK_EDIT_LIST => Tp5("/PssStock/stockEditList");
        public static string GET_INVENTORY_ORDER_LIST => Tp5("/HeadQuarter/getInventoryOrderList");

        public static string SET_PRODUCT_STOCK_WARN => Tp5("/StockWarn/setProductStockWarn");
        public static string SET_PRODUCT_EXPIRE_WARN => Tp5("/StockWarn/setProductExpireWarn");
        public static string ADD_INVENTORY_ORDER => Tp5("/HeadQuarter/addInventoryOrder");
        public static string INVENTORY_ORDER_AUDIT => Tp5("/HeadQuarter/inventoryOrderAudit");
        public static string GET_STOCK_WARN_LIST => Tp5("/StockWarn/getStockWarnList");

        public static string ADD_WXA_PURCHASE_ORDER => Tp5("/GoodsFlow/addPurchaseOrder");

        /**
         * 优惠券验证V2
         */
        public static string VERIFY_COUPON_BY_NO_CPT => Tp5("/CouponV2/verifyCouponByNoCpt");

        /// <summary>
        /// 获奖励余额转换比例
        /// </summary>
        public static string GET_BONUS_CONVERSION_RATE => Lorsalia("/Vip/Vip/getBonusConversionRate");

        public static string GET_ALLNONSTANDAR_PRODUCT => Tp5("/Product/getAllNonstandardProduct");

        public static string VERIFY_VIP_COUPONS => Tp5("/CouponV2/verifyCoupons");

        public static string VIP_PAY_RESULT => Tp5("/Vip/vipPayResult");
        public static string SHOPPING_CARD_PAY => Tp5("/shoppingCard/shoppingCardPay");
        public static string UPDATE_BONUS => Wwj("/updateBonus", "/FastApi");
        public static string GET_LATEST_PRO_VER => Tp5("/Product/getCurrVersion");

        /// <summary>
        /// 获取员工端权限
        /// </summary>
        public static string GET_STAFF_AUTH => Tp5("/Auth/getStaffAuth");
        public static string GET_SYT_STAFF_AUTH => Tp5("/Auth/getSYTStaffAuth");

        /**
         * 微信端查询优惠券 V1
         */
        public static string QUERY_COUPON_BY_NO_CPT => Tp5("/CouponV2/getCouponByNoCpt");

        public static string QUERY_MEMBER => Tp5("/CashApi/getVipDetail");
        public static string CREAT_MAMBER_INFO => Tp5("/Vip/editVipInfo");
        public static string DIM_QUERY_MEMBER => Tp5("/Vip/getVipByPhoneLastNumber");
        public static string QUERY_PRODUCT_TEMPLATE_LIST => Tp5("/Product/requireProductByBarCode");

        /// <summary>
        /// 会员优惠券查询 新版本
        /// </summary>
        public static string QUERY_MEMBER_COUPON => Tp5("/H5CouponCenter/vipCouponList");

        /// <summary>
        /// 查询优惠券
        /// </summary>
        public static string QUERY_COUPON => Tp5("/CouponV2/getCouponByNoCptV2");

        /// <summary>
        /// 奖励退款
        /// </summary>
        public static string BONUS_REFUND => Lorsalia("/Vip/Vip/bonusRefund");

        //美团优惠券查询
        public static string QUERY_MEITUAN_COUPON => Tp5("/Coupon/prepareThirdCoupon");

        // 微信钱包退款
        // 撤销券
        //美团券核销
        //微信订单退款
        public static string CANCEL_VERIFY => Tp5("/Coupon/cancelVerify");
        public static string WRITE_OFF_COUPON => Tp5("/Coupon/verifyThirdCoupon");
        public static string WALLET_PAY_REFUND => Wwj("/walletPayRefund", "/FastApi");

        // 储值退款
        public static string REFUND_SHOPPING_CARD_PAY => Tp5("/shoppingCard/refundCard");

        // 发送验证码
        public static string GET_VIP_SMSCODE => Wwj("/getVipSmsCode", "/FastApi");

        // 商品编辑
        public static string EDIT_PRODUC => Tp5("/CashApi/editProduct");

        // 收银机广告列表
        public static string GET_AD_LIST => Tp5("/Ad/getCashRegisterAdList");

        // 活动列表
        public static string GET_ACTIVITY_LIST => Tp5("/Marketing/getCurrentActivity");

        // 促销方案
        public static string GET_PROMOTION_PLAN => Wwj("/getSalePromotionList", "/FastApi");

        // 设置项
        public static string GET_CONFIG => Tp5("/CashApi/getSetConfig");

        // 系统设置
        public static string GET_SHOP_CONFIG_LIST => Tp5("/system/shopConfigList");

        // 获取系统参数
        public static string GET_SHOP_INFO => Wwj("/setShop", "/FastApi");

        // 获取服务器时间
        public static string GET_SERVER_TIME => Tp5("/CashApi/getServerTime");
        public static string GET_PRODUCT_BY_BARCODE => Tp5("/Product/getProductInfoByBarCode");
        public static string ADD_ELETRONIC_SCALE => Tp5("/Product/electronicScaleAdd");
        public static string GET_SCALE_LIST => Tp5("/Product/electronicScaleList");
        public static string GET_PRODUCT_LIST => Tp5("/Product/getProductList");
        public static string SET_PRODUCT_NONSTANDAED_GROUP => Tp5("/Product/setProductNonstandardGroup");
        public static string UPDATA_PRODUCT_PROPERTY => Tp5("/Product/updateProductProperty");
        public static string BARCH_DELETE => Tp5("/Product/batchDelete");

        // 原 getloginstaffs
        public static string GET_CASHIER_LIST => Tp5("/Product/getCashierList");
        public static string GET_NETNEWEST_PROMOTION_VERSION => Tp5("/Product/getNewestPromotionVersion");

// 原:getcategorylist
        public static string GET_CATELIST_V2 => Tp5("/ProductCategory/getCateListV2");

// 原:executeselectproductbycondition   
        public static string SELECT_PRO_BY_CONDITION => Tp5("/HeadQuarter/getProductLists");

// 原 queryactivelist
        public static string GET_ACTIVITY_DETAIL => Tp5("/SpecialOffer/getActivityDetail");
        public static string GET_ACTIVITY_List => Tp5("/SpecialOffer/getActivity");
        public static string GET_NEWEST_PRODUCT_VERSION => Tp5("/Product/getNewestProductVersion");
        public static string GET_PROMOTION_NODE => Tp5("/CashApi/getPromoteNode");

        // 版本查询
        public static string PRODUCT_VER_QUERY => Wwj("/productUpdateVersion", "/FastApi");

        // 价格修改记录
        public static string ALTER_PRICE_HISTORY_INQURIRE => Tp5("/HeadQuarter/alterPriceHistoryInquire");

        // 冻结奖励会员下单
        public static string CREATE_BONUS_PAY => Lorsalia("/Vip/Vip/createBonusPay");

        // 奖励会员下单
        public static string BONUS_PAY => Lorsalia("/Vip/Vip/bonusPay");

        // 收银回执确认
        public static string SUCCESS_CALLBACK => Wwj("/successReply", "/FastApi");

        /// <summary>
        /// 强制退出
        /// </summary>
        public static string LOGOUT_DIRECT => Wwj("/directLogout", "/FastApi");

        /// <summary>
        /// 手动查询支付状态
        /// </summary>
        public static string QUERY_PAY_ORDER => Lorsalia("/Pay/PayOrder/manualQueryPayOrder");

        /// <summary>
        /// 储值操作记录上传接口
        /// </summary>
        public static string REPORT_OP_LOG => Tp5("/shoppingCard/cashOperateLog");

        /// <summary>
        /// 批量上传操作详情日志
        /// </summary>
        public static string COMMIT_DETAIL_OP_LOG => Lorsalia("/Audit/Log/batchCommitOpDetailLog");

        /// <summary>
        /// 拉取日志任务
        /// </summary>
        public static string REPORT_FETCH_TASK_PROGRESS => Lorsalia("/Audit/Log/reportTaskProgress");

        /// <summary>
        /// On the lorsalia backend, like the DomainUtils health check and spare-domain list, which
        /// also sit under /Client/Pos.
        /// </summary>
        public static string COMMIT_LOG => Lorsalia("/Client/Pos/commitLog");

        public static string ROUTER_MAP_V2 => Lorsalia("/Client/IotPos/routerMapV2");

        public static string REGISTER_COUPON_V2 => Tp5("/CouponV2/registerCouponV2");

        public static string ORDER_STAT_BY_HOURNEW => Tp5("/Report/orderStatByHourNew");
        public static string ORDER_PIE_STAT => Tp5("/Report/pieStat");
        public static string ORDER_BACKEND_ORDER_STAT => Tp5("/Report/backendOrderStat");
        public static string STORE_PAY_SUMMARY => Tp5("/Report/storePaySummary");
        public static string VIP_AND_CARD_SUMMARY => Tp5("/Report/vipAndCardSummary");

        public static string GET_VIP_AND_SHOPCARD => Tp5("/HeadQuarterReport/getVipAndShopcard");

        public static string GET_ORDER_LIST => Tp5("/HeadQuarterReport/getOrderList");

        /// <summary>
        /// 脱机生成交易队头文件
        /// </summary>
        public static string HISTORY_ORDER_LIST => Wwj("/historyAccountList", "/FastApi");

        /// <summary>
        /// 测试第三方点餐按钮是否可用
        /// </summary>
        public static string GET_SHOP_BIND_STATUS => Tp5("/ThirdDelivery/getShopBindStatus");

        /// <summary>
        /// 保存配置
        /// </summary>
        public static string SET_SHOP_CONFIG => Tp5("/LorsaliaMall/setShopConfig");

        /// <summary>
        /// 获取配置
        /// </summary>
        public static string GET_SHOP_CONFIG => Tp5("/LorsaliaMall/getShopConfig");

        public static string GET_STOCK_BY_PROIDS => Tp5("/PssStock/getStockByProIds");

        /// <summary>
        /// pos 客户端订单操作接口
        /// </summary>
        public static string FAST_MALL_ORDER_OP => Wwj("/fastMallOrderOp", "/FastApi");

        /// <summary>
        /// 商城服务计费，商品信息，计费方式接口
        /// </summary>
        public static string GET_SERVICE_SURPLUS => Wwj("/getServiceSurplus", "/FastApi");

        /// <summary>
        /// 商城服务计费，激活秘钥
        /// </summary>
        public static string ACTIVATE_SERVICE_BY_CODE => Wwj("/activateServiceByCode", "/FastApi");

        /// <summary>
        /// 商城服务计费，试用服务
        /// </summary>
        public static string RIAL_SERVICE => Wwj("/trialService", "/FastApi");

        /// <summary>
        /// 美团解绑
        /// </summary>
        public static string OPERA_MT_UNBING => Tp5("/ThirdDelivery/mtUnbind");

        /// <summary>
        /// 饿了么解绑
        /// </summary>
        public static string OPERA_ELM_UNBING => Tp5("/ThirdDelivery/elmUnbind");

        /// <summary>
        /// 获取美团登录授权url
        /// </summary>
        public static string GET_MT_MAP_URL => Tp5("/ThirdDelivery/mtMapUrl");

        /// <summary>
        /// 饿了么获取登录授权Url
        /// </summary>
        public static string GET_ELM_MAP_URL => Tp5("/ThirdDelivery/eleAuthUrl");

        /// <summary>
        /// 获取订单列表（custId）
        /// </summary>
        public static string ORDER_DELIVERY_LIST => Wwj("/orderDeliveryList", "/FastApi");

        /// <summary>
        /// 订单操作
        /// </summary>
        public static string ORDER_DELIVERY_OP => Wwj("/orderDeliveryOp", "/FastApi");

        /// <summary>
        /// 获取订单详情
        /// </summary>
        public static string GET_ORDER_DETAIL => Wwj("/orderDetail", "/FastApi");

        public static string GET_MALL_PRINT_DATA => Wwj("/getMallPrintData", "/FastApi");

        /// <summary>
        /// 获取未打印的订单列表
        /// </summary>
        public static string GET_MALL_UNPRINT_NOS => Wwj("/getMallUnPrintNos", "/FastApi");
        public static string MAIL_NOTIFY => Wwj("/mailNotify", "/FastApi");
        public static string GET_STOCK_LIST => Tp5("/PssStock/stockList");
        public static string CREAT_TQ_TERNIBAL => Tp5("/CashApi/createTqTerminal");
        /// <summary>
        /// From here on, members are fields rather than properties. Each URL is built once when the
        /// class is first initialized, so a later host change in DomainUtils does not reach them.
        /// </summary>
        public static string GET_MULTI_BARCODE_PRO_RELATION_LIST = Tp5("/ProductV2/multiBarCodeProductRelationList");
        public static string INIT_PRODUCT_FROM_CASHIER = Tp5("/ProductV2/initProductFromCashier");
        public static string FETCH_DIFF_PRO_LIST = Lorsalia("/Product/Product/fetchDiffProList");
        public static string GET_BAIDU_PICTYRE = Tp5("/Product/getBaiDuPicture");

        // 签到
        // 反扫
        // 交易查询
        // 退款
        // 退款后交易查询
        // 订单详情
        // 汇总查询
        // 升级终端
        // 客流同步
        public static string SYVIRIO_SIGN_INTO = tq("terminalInfo/signIn");
        public static string SYVIRIO_REVERSE_SCAN = tq("order/reverseScan");
        public static string SYVIRIO_ORDER_QUERY_PAY = tq("query/tradeQuery");
        public static string SYVIRIO_ORDER_REFUND = tq("order/refund");
        /// <summary>
        /// Builds the same URL as SYVIRIO_ORDER_QUERY_PAY; the two differ only in name.
        /// </summary>
        public static string SYVIRIO_ORDER_QUERY_PAY_REFUND = tq("query/tradeQuery");
        public static string SYVIRIO_ORDER_DETAIL_QUERY = tq("query/detailQuery");

        // 汇总交易查询
        public static string SYVIRIO_TOTAIL_PAY_QUERY = tq("query/sumQuery");
        public static string SYVIRIO_TERMINAL_UPGRADE = tq("terminalInfo/upgradeTerminal");
        public static string SYVIRIO_SYNC_ORDER = tq("terminalInfo/reportFront");

        /// <summary>
        /// 聚合码支付url
        /// </summary>
        public static string APPLY_SYVIRIO_QRCODE = Gateway("https://open-pretran.syviriotech.com") + "/api/ttSaas/getQrCodeUrl";

        /// <summary>
        /// 查询聚合码状态 
        /// </summary>
        public static string QUERY_QRCODE_STATUS = Gateway("https://open-pretran.syviriotech.com") + "/api/ttSaas/queryQrcodeStatus";

        /// <summary>
        /// 获取天阙登录信息
        /// </summary>
        public static string SYVIRIO_GOTO_LOGIN = Tp5("/CashApi/getStaffByTqData");

        /// <summary>
        /// 天阙api
        /// </summary>
        static string tq(string url) {
            // The tq paths have no leading slash, so the separator is inserted here.
            return Gateway("https://terminalapi.syviriotech.com") + "/" + url;
        }

        // 设置了 api_host 时支付网关也走该地址
        static string Gateway(string host) {
            // A non-empty API_HOST replaces the host argument entirely; only an empty or null
            // API_HOST lets the hard-coded gateway host through.
            return string.IsNullOrEmpty(DomainUtils.API_HOST) ? host : DomainUtils.API_HOST;
        }

        /// <summary>
        /// Delegates to DomainUtils.tp5 without a host, so the current HOST_TP5 is used and "/api"
        /// is inserted.
        /// </summary>
        static string Tp5(string method) {
            return DomainUtils.tp5(method);
        }

        /// <summary>
        /// Delegates to DomainUtils.lorsalia with the current HOST_LORSALIA, which inserts "/v2".
        /// </summary>
        static string Lorsalia(string method) {
            return DomainUtils.lorsalia(method);
        }

        /// <summary>
        /// The prefix goes before method, and DomainUtils.Wwj adds no segment of its own, so the
        /// result is HOST_WWJ + prefix + method.
        /// </summary>
        static string Wwj(string method, string prefix = "/FastApi") {
            return DomainUtils.Wwj(prefix + method);
        }
    }
}
