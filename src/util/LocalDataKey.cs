/*
 * Key strings for locally kept values: login and staff data, shop data and config, category and
 * product lists, order numbers, pay counters, menus, settings groups and key bindings. Each
 * constant is a plain string, so code reading and writing a value must use the same one; renaming
 * a constant is harmless, but changing its text stops it matching entries made under the old text.
 */
using System;

namespace lorverel.util
{

    public static class LocalDataKey
    {

        public const String SHOP_ID = "SHOP_ID";

        /// <summary>
        /// The text is Sign rather than the constant's name, so entries made through this key are
        /// found under Sign.
        /// </summary>
        public const String PSW_MD5 = "Sign";

        public const String PSW = "PSW";

        public const String IS_REMEMBER_PSW = "IS_REMEMBER_PSW";

        public const String IS_PRINT_HANDOVER_DATA = "IS_PRINT_HANDOVER_DATA";

        public const String STAFF_NO = "STAFF_NO";

        public const String STAFF_NO_AND_PSW = "STAFF_NO_AND_PSW";

        public const String SHOP_DATA = "SHOP_DATA";

        public const String SHOP_CONFIG = "SHOP_CONFIG";

        public const String STAFF = "STAFF";

        public const String STAFF_LIST = "STAFF_LIST";

        public const String CATE_LIST = "CATE_LIST";

        public const String NOT_CODE_CATE_LIST = "NOT_CODE_CATE_LIST";

        public const String NOT_CODE_PRO_JSON = "NOT_CODE_PRO_JSON";

        public const String GET_CATELIST_V2 = "GET_CATELIST_V2";

        public const String SET_PRESET_PRODUCT = "SET_PRESET_PRODUCT";

        public const String SESSIONS_ID = "SESSIONS_ID";

        public const String TOKEN = "TOKEN";

        public const String HANGUP_NO = "HANGUP_NO";

        public const String GET_ORDER_NO = "GET_ORDER_NO";

        public const String WAIT_DEALWITH_ORDER_NO = "WAIT_DEALWITH_ORDER_NO";

        public const String HMG_FAIL_PAY_INFO = "HMG_FAIL_PAY_INFO";

        public const String IS_TQ_PAY = "IS_TQ_PAY";

        /// <summary>
        /// The total pay count and the micro-pay count are kept under separate keys.
        /// </summary>
        public const String TOTAL_PAY_COUNT = "TOTAL_PAY_COUNT";

        public const String TOTAL_MICRO_PAY_COUNT = "TOTAL_MICRO_PAY_COUNT";

        public const String MONITOR_DATETIME = "MONITOR_DATETIME";

        public const String TODAY_NOW_DATETIME = "TODAY_NOW_DATETIME";

        public const String IS_LOCADING_TODAY = "IS_LOCADING_TODAY";

        public const String IS_LOADING_ALLPRO = "IS_LOADING_ALLPRO";

        public const String WARNIG_RATIO = "WARNIG_RATIO";

        public const String ORDER_NUM = "ORDER_NUM";

        public const String CODE_LESS_PRO_MODE = "CODE_LESS_PRO_MODE";

        public const String CODE_LESS_PRO_CASUAL_MODE_IS_KG = "CODE_LESS_PRO_CASUAL_MODE_IS_KG";

        public const String TOUCH_SCREEN_IS_SHOW_FULLKEY_BOARD = "TOUCH_SCREEN_IS_SHOW_FULLKEY_BOARD ";

        public const String TOUCH_SCREEN_IS_SHOW_WEIGHINT_MODE = "TOUCH_SCREEN_IS_SHOW_WEIGHINT_MODE";

        public const String SUN_LOGIN_CLIENT_PATH = "SUN_LOGIN_CLIENT_PATH";

        public const String COMPANY_DATA = "COMPANY_DATA";

        public const String IGNORE_UPDATE_VERSION = "IGNORE_UPDATE_VERSION";

        /// <summary>
        /// Three menu-list keys sit side by side; each is separate, so data under one is not read
        /// through the others.
        /// </summary>
        public const String QUICK_MENU_LIST = "QUICK_MENU_LIST";

        public const String QUICK_NEWMENU_LIST = "QUICK_NEWMENU_LIST";

        public const String QUICK_NEWMENU_LIST_V2 = "QUICK_NEWMENU_LIST_V2";

        /// <summary>
        /// Local and temp product version ids are distinct keys; nothing here links the two.
        /// </summary>
        public const String PRO_VER_ID_LOCAL = "PRO_VER_ID_LOCAL";

        public const String PRO_VER_ID_TEMP = "PRO_VER_ID_TEMP";

        public const String PROMOTION_VER_ID = "PROMOTION_VER_ID";

        /// <summary>
        /// Holds the text CUR_PRO_UPDATE_TIME, not the constant's name, so search by that text when
        /// tracing where the value is used.
        /// </summary>
        public const String LATEST_PRO_UPDATE_TIME = "CUR_PRO_UPDATE_TIME";

        public const String BRAND_TITLE = "BRAND_TITLE";

        public const String TICKET_PRO_SUFFIX = "TICKET_PRO_SUFFIX";

        public const String SERIAL_NO = "SERIAL_NO";

        public const String LOCAL_CONFIG = "LOCAL_CONFIG";

        public const String SHOP_SET_CONFIG = "SHOP_SET_CONFIG";

        public const String SHOP_CONF_LIST = "SHOP_CONF_LIST";

        public const String AUTH_LIST = "AUTH_LIST";

        public const String STAFF_AUTH_LIST = "STAFF_AUTH_LIST";

        public const String ALI_MCH_ID = "ALI_MCH_ID";

        public const String AUTH_APP_ID = "AUTH_APP_ID";

        public const String UN_AUTH = "UN_AUTH";

        public const String DOMAIN_MAP = "DOMAIN_MAP";

        public const String OSD_IP = "OSD_IP";

        public const String DIRECT_PAY_CHANNEL_INFO = "DIRECT_PAY_CHANNEL_INFO";

        /// <summary>
        /// The SETTING_ keys split settings into separate groups, one key per area, from cashier
        /// through touch main screen.
        /// </summary>
        public const String SETTING_CASHIER = "SETTING_CASHIER";

        public const String SETTING_LOGIN = "SETTING_LOGIN";

        public const String SETTING_SHOPPING_CART = "SETTING_SHOPPING_CART";

        public const String SETTING_SECONDARY_SCREEN = "SETTING_SECONDARY_SCREEN";

        public const String SETTING_AI = "SETTING_AI";

        public const String SETTING_DEVICE = "SETTING_DEVICE";

        public const String SETTING_THIRD_PARTY = "SETTING_THIRD_PARTY";

        public const String SETTING_COMMON = "SETTING_COMMON";

        public const String SETTING_TOUCHU_MAIN = "SETTING_TOUCHU_MAIN";

        /// <summary>
        /// Key bindings are kept per screen: main, touch main, pay and hand over.
        /// </summary>
        public const String KEY_BIND_MAIN = "KEY_BIND_MAIN";

        public const String KEY_BIND_TOUCHMAIN = "KEY_BIND_TOUCHMAIN";

        public const String KEY_BIND_PAY = "KEY_BIND_PAY";

        public const String KEY_BIND_HAND_OVER = "KEY_BIND_HAND_OVER";

    }

}
