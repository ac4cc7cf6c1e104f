/*
 * Holds app-wide constants and a little shared mutable state. Constant carries message texts,
 * condition-type and discount and gift source labels, printer width and connection-type labels,
 * three-digit permission codes and key strings. Global carries the ticket text encoding,
 * process-wide flags and references set elsewhere, and two factories for the default pay-item and
 * side-menu lists. The printer labels are the case labels of the Printer constructor's switch, so
 * they must stay const.
 */
using System.Collections.Generic;
using System.Text;
using lorverel.module.listdata;
using lorverel.module.order.model;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.global
{
    public static class Constant
    {
        public const string NET_ERROR_MSG = "网络不给力";
        public const string PAY_NET_ERROR_MSG = "请不要关闭窗口，检查网络并在该界面等待支付结果";

        public const string WWJ_KEY = "YOUR_WWJ_KEY";
        public const string TP5_KEY = "YOUR_TP5_KEY";

        public const string APP_ID = "YOUR_APP_ID";
        public const string THE_SIGN_IN_SECRET = "YOUR_SIGN_IN_SECRET";

        public const string CONDITION_TYPE_CATE = "category";
        public const string CONDITION_TYPE_SUPPLIER = "supplier";
        public const string CONDITION_TYPE_PRO = "product";
        public const string CONDITION_TYPE_BRAND = "brand";
        public const string CONDITION_TYPE_ALL = "all";

        /// <summary>
        /// Discount and gift source labels are plain text values; the GIFT_FROM__ names keep their
        /// double underscore and must be referenced exactly as written.
        /// </summary>
        public const string DISCOUNT_FROM_MEMBER = "会员折扣";
        public const string DISCOUNT_FROM_NORMAL = "单品打折";
        public const string DISCOUNT_FROM_PROMOTION = "打折促销";
        public const string DISCOUNT_FROM_SPECIAL_PRICE_PROMOTION = "特价促销";
        public const string DISCOUNT_FROM_MEET_COUNT_DISCOUNT_PROMOTION = "满件折扣";
        public const string DISCOUNT_FROM_SECOND_DISCOUNT = "第二件打折";
        public const string DISCOUNT_FROM_ALL = "整单打折";
        public const string DISCOUNT_FROM_NONE = "未打折";

        public const string GIFT_FROM_NONE = "未赠送";
        public const string GIFT_FROM__NORMAL = "普通赠送";
        public const string GIFT_FROM__PROMOTION = "促销搭赠";

        /// <summary>
        /// Paper widths; the Printer constructor gives PRINTER_SPE_80 to network printers and
        /// PRINTER_SPE_58 to every other type.
        /// </summary>
        public const string PRINTER_SPE_58 = "58mm";
        public const string PRINTER_SPE_80 = "80mm";
        public const string PRINTER_SPE_76 = "76mm";

        /// <summary>
        /// Used as case labels in the Printer constructor, which needs const values; USB and
        /// Bluetooth have no case there and get no default address.
        /// </summary>
        public const string PRINTER_TYPE_NET = "网络打印机";
        public const string PRINTER_TYPE_SER = "串口打印机";
        public const string PRINTER_TYPE_USB = "usb打印机";
        public const string PRINTER_TYPE_BLUE_TOOTH = "蓝牙打印机";
        public const string PRINTER_TYPE_LPT = "并口打印机";

        /// <summary>
        /// Permission codes are three-digit strings grouped by hundreds digit, from 1xx up to 6xx;
        /// since they are strings, a lookup must compare text, not numbers.
        /// </summary>
        public const string AUTH_PRODUCT_FOR_CHANGE = "101";
        public const string AUTH_ORDER_FOR_DISSCOUNT = "102";
        public const string AUTH_OPEN_CASHBOX = "104";
        public const string AUTH_CREAT_PRODUCT = "201";
        public const string AUTH_DECTED_PRODUCT = "202";
        public const string AUTH_EDIT_PRODUCT = "203";
        public const string AUTH_EDIT_CELL_PRICE = "204";
        public const string AUTH_EDIT_COST_PRICE = "205";
        public const string AUTH_EDIT_STOCK = "206";
        public const string AUTH_SHOW_COST_PRICE = "207";
        public const string AUTH_SHOW_STORE_PROFILE = "301";
        public const string AUTH_INCOME_CHECK = "302";
        public const string AUTH_SHOW_ALL_BILL_FLOW = "303";
        public const string AUTH_SHOW_ONLY_BILL_FLOW = "304";
        public const string AUTH_STOCK_QUERY = "401";
        public const string AUTH_STOCK_WARNING = "402";
        public const string AUTH_OVERDUE_WARNING = "403";
        public const string AUTH_STOCK_INSTOCK = "404";
        public const string AUTH_STOCK_ADJUST = "405";
        public const string AUTH_BATCH_CHECK = "406";
        public const string AUTH_STOCK_RECORD = "407";
        public const string AUTH_STOCK_AVERAGE_PRICE = "408";
        public const string AUTH_ALTER_BOUNS = "501";
        public const string AUTH_BOUNS_RESET = "502";
        public const string AUTH_BOUNS_RULE = "503";
        public const string AUTH_SHOW_HANDOVER_PRICE = "601";
        public const string AUTH_STAFF_MANAGMENT = "602";

        /// <summary>
        /// Unlike the const fields above these are writable statics, so they can be reassigned at
        /// run time and are not copied into callers at compile time.
        /// </summary>
        public static string APP_ID_LS = "YOUR_APP_ID_LS";

        public static string SQB_APP_ID = "YOUR_SQB_APP_ID";

        public static string SQB_APP_SECRET_SQB = "YOUR_SQB_APP_SECRET";
        public static string SQB_PRIVATE_KEY_MINE = "YOUR_SQB_PRIVATE_KEY";
}

public class Global
    {
        /// <summary>
        /// Taken straight from CodePagesEncodingProvider, so GBK is available without first
        /// registering that provider through Encoding.RegisterProvider.
        /// </summary>
        public static readonly Encoding TICKET_ENCODING = CodePagesEncodingProvider.Instance.GetEncoding("gbk");
        public static bool IsShowProCostAuthority = true;

        /// <summary>
        /// Process-wide fields with no synchronization here; sOfflineMode starts false and the
        /// reference fields stay null until assigned elsewhere.
        /// </summary>
        public static bool sOfflineMode = false;
        public static LastOrderModel sLastOrderModel;
        public static RouterMap mRouterMap;
        public static string aiRequestId;

        /// <summary>
        /// Builds a new list on every call, so a caller may add, remove or edit entries without
        /// affecting later calls; the eight entries come in this fixed order.
        /// </summary>
        public static List<PayItemModel> getDefaultPayItemList()
        {
            return new List<PayItemModel> {
                new PayItemModel("现金支付"),
                new PayItemModel("银行卡支付"),
                new PayItemModel("刷码支付"),
                new PayItemModel("购物卡支付"),
                new PayItemModel("余额支付"),
                new PayItemModel("微信收款码记账"),
                new PayItemModel("支付宝收款码记账"),
                new PayItemModel("自定义支付")};
        }

        /// <summary>
        /// Also returns a fresh list on every call, with eight side-menu entries in this fixed
        /// order.
        /// </summary>
        public static List<SideMenuDataSoure> getSideMenuList()
        {
            return new List<SideMenuDataSoure> {
                new SideMenuDataSoure("收银"),
                new SideMenuDataSoure("商品"),
                new SideMenuDataSoure("报表"),
                new SideMenuDataSoure("库存"),
                new SideMenuDataSoure("会员"),
                new SideMenuDataSoure("营销"),
                new SideMenuDataSoure("外卖"),
                new SideMenuDataSoure("设置")
            };
        }
    }
}
