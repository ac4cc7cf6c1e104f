/*
 * Logs a staff member in against the server and, unless the task was built for another caller,
 * rebuilds the local session for that shop. Go hashes the password, posts the login and then
 * resets the cached managers. After that it initializes local storage for the shop and stores
 * session, staff, permission and shop data. It then records the login locally, fetches shop
 * settings and price-tag templates, and opens the websocket. A thrown or null login response
 * yields RESULT_OFFLINE. Most follow-up requests swallow their exceptions, so their failure leaves
 * earlier stored values in place.
 */
using lorverel.module.database.dbhelper;
using lorverel.module.order;
using lorverel.module.product;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.websocket;
using lorverel.util;
using System;
using System.Linq;
using lorverel.module.promotion.promotionactivity;
using lorverel.net.Result;
using lorverel.net.util;
using lorverel.hardware.printer.util;
using lorverel.module.database.dbhelper.tablemodel;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Background task whose integer result is one of the RESULT_ constants below.
    /// </summary>
    public class LoginTask : BaseTask<int>
    {
        private readonly string _shopId;
        private readonly string _staffNo;
        private readonly string _password;

        public const int RESULT_OK = 0;
        public const int RESULT_OFFLINE = 1;

        /// <summary>
        /// Optional progress callback; every call site uses ?., so leaving it null is allowed.
        /// </summary>
        public Action<string> LoadingHint { get; set; }

        /// <summary>
        /// When true, Go stores only the session id and token and returns, skipping all shop
        /// loading.
        /// </summary>
        private bool IsOtherFrom = false;

        public LoginTask(string shopId, string staffNo, string psw, bool isotherfrom = false)
        {
            _shopId = shopId;
            _staffNo = staffNo;
            _password = psw;
            IsOtherFrom = isotherfrom;
        }

        /// <summary>
        /// Same effect as assigning LoadingHint directly; it replaces any earlier callback.
        /// </summary>
        public void SetListing(Action<string> action)
        {
            LoadingHint = action;
        }

        protected override int Go()
        {
            // Empty inputs are reported through Error with code "1" before any network request is
            // made.
            if (IsEmpty(_shopId)) Error("店铺编号不能为空", "1");
            if (IsEmpty(_staffNo)) Error("员工号或手机号不能为空", "1");
            if (IsEmpty(_password)) Error("密码不能为空", "1");

            LoadingHint?.Invoke("正在验证登录，请稍后...");
            // This hash is what the server receives, and it is later stored as "Sign" and in the
            // staff record.
            string md5 = EncryptUtils.MD5(_password);
            ParamsMap paramsMap = Map("shop_id", _shopId).Put("name", _staffNo).Put("password", md5)
              .Put("industry", "零售").Put("app", "retail");
            if (Debug.debug) paramsMap.Put("env", "debug");
            // The time sync runs before the login post.
            SynchTimeutils.SynchTime();
            LoginResult result = null;
            try
            {
                // Any exception here, such as no network, is reported as offline rather than as an
                // error.
                result = HttpRequester.PostSync<LoginResult>(ApiClient.LOGIN, paramsMap, 10,"");
            }
            catch (Exception)
            {
                return RESULT_OFFLINE;
            }

            try
            {
                // The result is ignored and exceptions are swallowed, so this call never changes
                // the login outcome; it runs even when the login returned null.
                HttpRequester.PostSync<LoginResult>(ApiClient.SYNC_DEFAULT_CATEGRORG, Map(), 10, "");
            }
            catch (Exception) { }

            if (result == null) return RESULT_OFFLINE;
            // A non-null response is checked before any of its fields are stored.
            CheckResult(result);
            if (IsOtherFrom)
            {
                // In this mode LocalData.Init is not called, and the extra 0 argument used further
                // down is not passed.
                LocalData.Put("SESSIONS_ID", result.sessionid);
                LocalData.Put("TOKEN", result.jwt_token);
                return LoginTask.RESULT_OK;
            }

            LoadingHint?.Invoke("正在加载网页界面路径，请稍后...");
            // This call has no try block, so an exception from the router-map request leaves Go
            // before any shop data is written.
            LoadingUrl();
            // Resets the cached managers before LocalData.Init and the writes that follow for this
            // shop.
            Init();
            LoadingHint?.Invoke("正在加载店铺配置，请稍后...");
            LocalData.Init(_shopId);
            LocalData.Put("SESSIONS_ID", result.sessionid, 0);
            LocalData.Put("TOKEN", result.jwt_token, 0);
            LocalData.Put("TICKET_PRO_SUFFIX", result.print_ticket_product_append);
            ShopConfigUtils.Get().saveStaffInfo(result.staff);

            // 门店基本信息
            Shop shop = result.shoplist[0];
            var shopTask = new InitShopDataTask(shop.id).Exec();
            CheckResult(shopTask);
            GetShopInfoResult shopInfo = shopTask.Data;
            // The staff number is written into the shop record before it is saved.
            shopInfo.shop.user_id = _staffNo;
            ShopConfigUtils.Get().saveShop(shopInfo.shop);
            ShopConfigUtils.Get().saveShopConfig(shopInfo.shop_conf);
            LoadingHint?.Invoke("正在加载店铺员工，请稍后...");
            LocalData.Put("STAFF_LIST", JsonUtils.ToJson(result.staff_list));

            LoadingHint?.Invoke("正在加载员工权限，请稍后...");
            // 操作员权限
            LocalData.PutObj("AUTH_LIST", result.process_auth_list);
            LocalData.PutObj("STAFF_AUTH_LIST", result.staff_permission_config);

            LocalData.Put("ALI_MCH_ID", result.ali_mch_id);
            LocalData.Put("AUTH_APP_ID", result.auth_app_id);
            LocalData.Put("Sign", md5);
            LocalData.Put("PSW", _password);
            LocalData.Put("STAFF_NO", _staffNo);

            try
            {
                // Looks up the staff id in the staff info saved just above; if it is not found, an
                // empty id is sent.
                var staff_id = ShopConfigUtils.Get().GetStaffByNo(_staffNo)?.id ?? "";
                GetSytAuthResult sytAuthResult = HttpRequester.PostSync<GetSytAuthResult>(ApiClient.GET_SYT_STAFF_AUTH, Map("staff_id", staff_id), 10, "");
                // A failed request leaves UN_AUTH untouched, because the catch block is empty.
                LocalData.PutObj("UN_AUTH", sytAuthResult?.result);
            }catch (Exception)
            {
            }


            // The plain password field is left empty in this record; only the hash is kept.
            LocalStaffInfo info = new LocalStaffInfo
            {
                shopid = _shopId,
                staffid = _staffNo,
                psw = "",
                pswMd5 = md5,
                token = result.jwt_token,
                sessionsid = result.sessionid,
                shopInfo = shopInfo
            };
            SetShopInfo( info );

            InitShopSetConfig();
            GetDefPriceTagTempList();
            LogHelper.OpRecord("员工登录：" + _staffNo);
            // The websocket is opened only after all session and shop data has been stored.
            WebSocketManager.Get().Open();
            if( !Debug.debug ) Reporter.Get().put( "登录成功" );


            LoadingHint?.Invoke("正在加载店铺配置，请稍后...");
            // Caches whether this staff member may see cost prices, read from the permissions
            // saved above.
            @global.Global.IsShowProCostAuthority = ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_COST_PRICE);
            return RESULT_OK;
        }

        /// <summary>
        /// On a successful response, saves a direct-pay channel for this shop from the returned mno
        /// and serialNo; any failure returns silently.
        /// </summary>
        private void SetTqTerminal()
        {
            try
            {
                GetTqTerminalResult result = HttpRequester.PostSync<GetTqTerminalResult>(ApiClient.CREAT_TQ_TERNIBAL, Map(), 10,"");
                if (!result.IsSucceed()) return;
                LogHelper.Info("获取终端结果：" + JsonUtils.ToJson(result));
                DirectPayChannelInfo channelInfo = new DirectPayChannelInfo
                {
                    mno = result.result.mno,
                    serialNo = result.result.serialNo,
                    firmNo = "333",
                    shopid = _shopId
                };
                DirectPayChannelUtils.Get().SetChannelInfo(channelInfo,_shopId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inserts the staff record, then clears stored order numbers at most once per calendar
        /// day. On the first login of a day, the stored date differs, so the new date is saved and
        /// all order numbers are deleted. A second login that day finds an equal string and returns
        /// before the delete.
        /// </summary>
        private void SetShopInfo( LocalStaffInfo info ) {
            DaoManager.Get().LocalStaffInfoDao().Insert( info );
            // 同一天登录，不要删除没用上的订单号
            string today = JsonUtils.FromJson<string>( LocalData.Get( "IS_LOCADING_TODAY", "" ), false );
            // The comparison is between short date strings formatted from the local clock.
            string theToday = DateTime.Now.ToShortDateString();
            if( today.NotEmpty() && today.Equals( theToday ) ) return;
            LocalData.PutObj( "IS_LOCADING_TODAY", theToday );
            DaoManager.Get().OrderNoDao().DeleteAll();
        }

        private void LoadingUrl()
        {
            // The router map is replaced only on success; on failure the previous map stays in
            // Global.
            LorsaliaResult<RouterMap> routerMapResult = HttpRequester.PostSync<LorsaliaResult<RouterMap>>(ApiClient.ROUTER_MAP_V2, Map( "version","48" ), 10, "");
            if (routerMapResult.IsSucceed())
            {
                @global.Global.mRouterMap = routerMapResult.data;
            }
        }
      

        /// <summary>
        /// 其他店铺设置
        /// </summary>
        private void InitShopSetConfig()
        {
            // An exception leaves the result null, which skips both the check and the save below.
            GetShopConfigListResult shopConfigResult = null;
            try
            {
                shopConfigResult = HttpRequester.PostSync<GetShopConfigListResult>(ApiClient.GET_SHOP_CONFIG_LIST, Map(), 10,"");
            }
            catch (Exception){ }
            // A response that arrives but fails is passed to Error with the server's message.
            if (shopConfigResult!=null && !shopConfigResult.IsSucceed()) Error(shopConfigResult.errmsg, "1");

            if (shopConfigResult != null) ShopConfigUtils.Get().SaveShopConfigList(shopConfigResult.result.current);

            GetConfigResult configResult = null;
            try
            {
              configResult = HttpRequester.PostSync<GetConfigResult>(ApiClient.GET_CONFIG, Map(), 10,"");
            }
            catch (Exception)
            {
            }
            if (configResult!=null && !configResult.IsSucceed()) Error(configResult.errmsg, "1");

            // The same pattern as above: null skips everything, and a failure goes to Error.
            if (configResult != null) ShopConfigUtils.Get().SaveShopSetConfig(configResult.result);
        }

        // 通用模板
        private void GetDefPriceTagTempList()
        {
            GetPrintTagListResult result = null;
            try
            {
                result = HttpRequester.PostSync<GetPrintTagListResult>(ApiClient.PRODUCT_IOT_DEFPRICE_TAG_TEMPLIST, Map(), 10, "");
                // Existing templates are kept unless the response succeeds with at least one
                // entry; only then is the table replaced.
                if (!result.IsSucceed() || result.result.data == null || result.result.data.Count <= 0) return;
                DaoManager.Get().PrintTagDao().DeleteAll();
                DaoManager.Get().PrintTagDao().Insert(result.result.data);

            }
            catch (Exception){ }
            
        }
    

        /// <summary>
        /// 初始化数据
        /// </summary>
        private static void Init()
        {
            // If one reset throws, the resets after it in this block are skipped, and the
            // exception is only logged.
            try
            {
                ShopConfigUtils.SetEmpty();
                DaoManager.SetEmpty();
                GlobalSetting.SetEmpty();
                ProPool.SetEmpty();
                HangupOrderManager.SetEmpty();
                AuthManager.SetEmpty();
                OrderManager.SetEmpty();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "登录初始化异常");
            }
    
        }
    }
}
