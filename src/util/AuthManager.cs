/*
 * Keeps one shared instance that answers permission checks by name. Permissions are read from
 * local data under "AUTH_LIST" on the first lookup and then cached. Temporary grants recorded
 * through impower are checked first in able, and they override the stored permission until their
 * expiry timestamp passes. SetEmpty clears the cached state and drops the instance, so the next
 * Get builds a new one that reloads from local data. Staff settings are read separately and
 * without caching on every GetStaffAuth call.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.util
{
    public class AuthManager
    {
        private static AuthManager sInstance;
        private List<Auth> mAuthList; //全部权限列表
        

        /// <summary>
        /// Creates the instance lazily on the first call; after SetEmpty sets it back to null, the
        /// next call creates a fresh one.
        /// </summary>
        public static AuthManager Get()
        {
            if (sInstance == null)
            {
                sInstance = new AuthManager();
            }

            return sInstance;
        }

        private void load()
        {
            // Loads only once. After the first call the list stays cached, even when it is empty,
            // until SetEmpty discards the instance.
            if (mAuthList != null)
            {
                return;
            }

            mAuthList = new List<Auth>();
            var listAuth = LocalData.Get<List<Auth>>("AUTH_LIST");
            if (listAuth != null && listAuth.Count > 0)
            {
                mAuthList.AddRange(listAuth);
            }
        }

        /// <summary>
        /// Temporary grants, mapping a permission name to the timestamp until which that permission
        /// counts as granted.
        /// </summary>
        private Map<string, long> mTempAuth = new Map<string, long>();

        /// <summary>
        /// Maps the display names filled in by the constructor to their codes; name2no reads it.
        /// </summary>
        private Map<string, string> authKeyValue = new Map<string, string>();

        private AuthManager()
        {
            authKeyValue.Put("反结账", "BACK_PAY", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("撤单", "CANCEL_ORDER", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("清台", "CLEAN_MACHINE", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("退菜", "DELETE_PRO", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("抹零", "DISCARD_SMALL_MONEY", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("打折", "DISCOUNT_MNG", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("修改商品数据", "EDIT_PRODCUT", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("交接班所有员工", "HANDOVER_ALL_STAFF", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("历史账单", "HISTORY_ORDER", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("开单", "ORDER_ORDER", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("下单", "PLACE_ORDER", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("赠品", "PRESENT_PRO", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("退货", "REFUND_PRO", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("选择销售员", "SELECT_SALESMAN", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("结账", "SETTLE_ACCOUNTS", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("桌位操作", "TABLE_OPERATION", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("开钱箱", "OPEN_CASH_BOX", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("商家后台", "OPEN_NMP", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("购物卡充值", "SHOPPING_CARD_RECHARGE", KeyAlreadyExistAction.REPLACE);
            authKeyValue.Put("会员充值", "MEMBER_RECHARGE", KeyAlreadyExistAction.REPLACE);
        }

        public bool able(string authName, bool defValue = false)
        {
            // A temporary grant wins only while its expiry is later than the current timestamp. An
            // expired entry stays in the map and falls through to the stored permission.
            if (mTempAuth.ContainsKey(authName) && mTempAuth.Get(authName) > DateUtils.getTimeStamp()) return true;
            Auth auth = getAuthByName(authName);
            // A name that is not in the loaded list yields defValue. Because unable passes no
            // default, it reports true for unknown names.
            return auth == null ? defValue : auth.able();
        }

        public bool unable(string authName)
        {
            return !able(authName);
        }


        public Auth getAuthByName(string name)
        {
            load();
            return mAuthList.FirstOrDefault(auth => auth.name.Equals(name));
        }
        public float getMinDiscount()
        {
            return 0.1f;
        }
        public float getMinBargainPrice()
        {
            load();
            // Only the first entry with this name and a non-empty param is used. A return of -1
            // means no such entry exists.
            foreach (var auth in mAuthList.Where(auth => auth.name.Equals("整单议价") && StringExtensions.NotEmpty(auth.param)))
            {
                return DecimalUtils.Trim(auth.param);
            }

            return -1f;
        }

        public float getMaxOrMinNum(string arguments="")
        {
            return 1000;
        }
        

        public float getMaxFraction()
        {
            return int.MaxValue;
        }

        public static void SetEmpty()
        {
            if (sInstance != null)
            {
                // Clears the old instance's collections as well, so code still holding that
                // instance sees empty data.
                sInstance?.mAuthList?.Clear();
                sInstance?.authKeyValue?.Clear();
                sInstance?.mTempAuth?.Clear();
            }

            sInstance = null;
        }

        public void impower(string authName)
        {
            // The grant expires at the current timestamp plus 1800000.
            impower(authName, DateUtils.getTimeStamp() + 1800000);
        }

        public string name2no(string name)
        {
            return authKeyValue.ContainsKey(name) ? authKeyValue.Get(name) : "";
        }

        public void impower(string authName, long minute)
        {
            // The second argument is an absolute expiry timestamp that able compares against the
            // current one, not a duration. A repeat grant for the same name replaces the earlier
            // expiry.
            mTempAuth.Put(authName, minute, KeyAlreadyExistAction.REPLACE);
        }
        public string GetStaffAuth(string key)
        {
            //初始化-不加载权限
            var listAuth = LocalData.Get<List<StaffAuth>>("STAFF_AUTH_LIST");
            // With no staff list stored, every key answers "是". With a list stored, a key missing
            // from it answers "否".
            if (listAuth == null || listAuth.Count == 0)
            {
                return "是";
            }
            var staffAuth = listAuth.FirstOrDefault(auth => auth.name.Equals(key));
            return staffAuth != null ? staffAuth.value : "否";
        }
    }
    
}
