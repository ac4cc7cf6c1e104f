/*
 * Holds the current shop, company, staff and configuration objects in one lazily created shared
 * instance. Each save method writes its object to LocalData under a fixed key and also keeps it in
 * a field. Most getters return that field and, while it is null, load it by deserializing the
 * stored JSON. Many small accessors just forward to ShopConfigList, ShopConf or ShopSetConfig. The
 * class also issues order numbers and per-day hang-up and serial numbers from stored counters; the
 * create methods only read the counter, so the matching save call must follow or the same number
 * comes back again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.shop.model;
using lorverel.util;
using static lorverel.util.DateUtils;
using static lorverel.util.DecimalUtils;
using static lorverel.util.DeviceUtils;
using static lorverel.util.JsonUtils;
using static lorverel.util.LocalData;
using static lorverel.util.StringExtensions;

namespace lorverel.module.shop
{
    public class ShopConfigUtils
    {
        /// <summary>
        /// Created by the first Get() call and dropped by SetEmpty, so the next Get() starts with
        /// every cache empty.
        /// </summary>
        private static ShopConfigUtils sInstance;
        /// <summary>
        /// Each m-field caches the object last saved or loaded for its key; while it is null, the
        /// next getter call reads LocalData again.
        /// </summary>
        private Shop mShop;
        private ShopConf mShopConfig;
        private Company mCompany;
        private Staff mStaff;
        private ShopSetConfig mSetConfig;
        private List<Staff> mListStaff;
        private List<string> undiscount_pro = new List<string>();
        private ShopConfigList mShopConfigList;

        public static ShopConfigUtils Get() => sInstance ?? (sInstance = new ShopConfigUtils());
        private ShopConfigUtils() { }

        public string GetShoppeCode()
        {
            // Like the other ShopConfigList accessors below, this uses the result of
            // GetShopConfigList without a null check, so a configuration list must have been saved
            // first.
            return GetShopConfigList().getShoppeCode();
        }

        public void saveShop(Shop shop)
        {
            // The assignment sits inside the call, so the cache and the stored copy are updated
            // together and later GetShop calls skip deserialization.
            PutObj("SHOP_DATA", mShop = shop);
        }

        public void saveShopConfig(ShopConf shopConf)
        {
            PutObj("SHOP_CONFIG", mShopConfig = shopConf);
        }

        public void saveCompany(Company company)
        {
            PutObj("COMPANY_DATA", mCompany = company);
        }

        public void SaveShopSetConfig(ShopSetConfig config)
        {
            PutObj("SHOP_SET_CONFIG", mSetConfig = config);
            // The comparison is exact and case-sensitive, so only the string "True" stores true
            // under IS_TQ_PAY; "true" or an empty value stores false.
            var b = StringExtensions.NotEmpty(config.is_tq_mch) && config.is_tq_mch.Equals("True");
            PutObj("IS_TQ_PAY", b);
        }

        public ShopSetConfig GetSetConfig()
        {
            // If FromJson yields null, the field stays null and the next call reads storage again.
            if (mSetConfig == null)
            {
                string obj = LocalData.Get("SHOP_SET_CONFIG", "");
                mSetConfig = obj.FromJson<ShopSetConfig>();
            }

            return mSetConfig;
        }

        public lorverel.module.shop.model.Shop GetShop() =>
            mShop ?? (mShop = LocalData.Get("SHOP_DATA", "").FromJson<lorverel.module.shop.model.Shop>());

        public lorverel.module.shop.model.Company GetCompany() => mCompany ?? (mCompany = LocalData.Get("COMPANY_DATA", "").FromJson<lorverel.module.shop.model.Company>());
        public bool GetStaffAuth(string code)
        {
            // UN_AUTH lists the codes that are denied, so any code absent from the list counts as
            // authorised.
            var undiscountPro = LocalData.Get<List<string>>("UN_AUTH");
            return !undiscountPro.Contains(code);
        }

        public List<ProGeneralities> GetProGeneralitiesList()
        {
            // This list is not cached: every call deserializes again, and a null result becomes a
            // new empty list.
            return LocalData.Get("GET_CATELIST_V2", "").FromJson<List<ProGeneralities>>() ?? new List<ProGeneralities>();
        }

        public string GetShopId()
        {
            var shop = GetShop();
            // With no stored shop the null-conditional returns null instead of an id.
            return shop?.id;
        }

        public void saveStaffInfo(Staff staff)
        {
            PutObj("STAFF", mStaff = staff);
        }

        public Staff GetCurStaff()
        {
            return mStaff ?? (mStaff = LocalData.Get("STAFF", "").FromJson<Staff>());
        }

        public bool GetIsOnlyMemberPayApplyVipPirce()
        {
            return GetShopConfigList().getIsOnlyMemberPayApplyVipPirce();
        }

        public void SaveShopConfigList(ShopConfigList config)
        {
            PutObj("SHOP_CONF_LIST", mShopConfigList = config);
        }

        public ShopConfigList GetShopConfigList()
        {
            if (mShopConfigList == null)
            {
                string obj = LocalData.Get("SHOP_CONF_LIST", "");
                mShopConfigList = obj.FromJson<ShopConfigList>();
            }

            return mShopConfigList;
        }


        public ShopConf GetShopConfig()
        {
            return mShopConfig ?? (mShopConfig = LocalData.Get("SHOP_CONFIG", "").FromJson<ShopConf>());
        }

        /// <summary>
        /// These two read ShopConf from SHOP_CONFIG, while the ticket and log flags that follow
        /// read ShopConfigList.
        /// </summary>
        public bool IsEnableVipPrice() => GetShopConfig().IsEnableVipPrice();

        public bool IsEnableDiscount() => GetShopConfig().IsEnableDiscount();

        public bool PrintAudTicket() => GetShopConfigList().printAUDTicket();

        public bool ReportOpLog() => GetShopConfigList().reportOpLog();

        public string GetNewOrderNO()
        {
            var shopid = GetShopId();
            // The key includes the shop id, so each shop keeps its own stored number.
            var lastOrderNo = LocalData.Get("GET_ORDER_NO" + shopid, "").FromJson<string>();

            // On first use it stores "1" and returns "0001"; this is the only place the method
            // writes storage.
            if (lastOrderNo.IsEmpty())
            {
                PutObj("GET_ORDER_NO" + shopid, "1");
                return "0001";
            }


            // The stored value is formatted as it is and not advanced, so a stored "42" comes back
            // as "0042" on every call.
            var intOrder = ParseInt(lastOrderNo);
            var intStr = intOrder.ToString();
            // Keeps the trailing four digits, so 12345 becomes
            // "2345"; shorter values are zero-padded, 7 -> "0007".
            if (intStr.Length > 4) intStr = intStr.Substring(intStr.Length - 4);
            return intStr.PadLeft(4, '0');
        }

        public int createHangUpNo()
        {
            // The local date in yyyy-MM-dd form is part of the key, so each day uses a fresh key
            // and numbering restarts at 1.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            // The shop id comes from the SHOP_ID entry, not from GetShopId, so the two sources
            // must agree for the counters to match the shop.
            var shopid = LocalData.Get("SHOP_ID", "");
            var hangKey = date + shopid;
            var getStr = Config.Get(hangKey, "", "lorsalia_lorverel");
            if (!string.IsNullOrEmpty(getStr))
            {
                // A saved value of 5 for today returns 6; nothing is written until saveHangUpNo is
                // called.
                return ParseInt(getStr) + 1;
            }
            else return 1;
        }
        /// <summary>
        /// Rebuilds the same date-and-shop key as createHangUpNo; if the date changes between the
        /// two calls, the value lands under the new day's key.
        /// </summary>
        public void saveHangUpNo(int serial_no)
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            var shopid = LocalData.Get("SHOP_ID", "");
            var hangKey = date + shopid;
            Config.Set(hangKey, serial_no.ToString(), "lorsalia_lorverel");
        }
        public int createSerialNo()
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            var shopid = LocalData.Get("SHOP_ID", "");
            var serialKey = date + shopid;
            // The SERIAL_NO prefix keeps this counter apart from the hang-up counter, which uses
            // the bare date-and-shop key.
            var getStr = Config.Get("SERIAL_NO" + serialKey, "", "lorsalia_lorverel");
            if (!string.IsNullOrEmpty(getStr))
            {
                return ParseInt(getStr) + 1;
            }
            else return 1;
        }
        /// <summary>
        /// Must be called after createSerialNo to advance the stored counter for today.
        /// </summary>
        public void saveSerialNo(int serial_no)
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            var shopid = LocalData.Get("SHOP_ID", "");
            var serialKey = date + shopid;
            Config.Set("SERIAL_NO" + serialKey, serial_no.ToString(), "lorsalia_lorverel");
        }

        /// <summary>
        /// A null result is replaced by an empty list and cached, so storage is read only once
        /// until SetEmpty clears it.
        /// </summary>
        public List<Staff> GetStaffList() => mListStaff ?? (mListStaff = LocalData.Get("STAFF_LIST", "").FromJson<List<Staff>>() ?? new List<Staff>());
        public lorverel.module.shop.model.Staff GetStaffById(string staffId)
        {
            var listStaff = GetStaffList();
            // Matching is exact and case-sensitive, and the first staff in list order wins.
            return listStaff?.FirstOrDefault(staff => staff.id.Equals(staffId));
        }

        public lorverel.module.shop.model.Staff GetStaffByNo(string staffNo)
        {
            var listStaff = GetStaffList();
            // A staff number or a non-empty phone number can match, checked against each staff
            // member in list order.
            return listStaff?.FirstOrDefault(staff =>
                staff.no.Equals(staffNo) || (StringExtensions.NotEmpty(staff.tel) && staff.tel.Equals(staffNo)));
        }

        public string GetBargainingPassword()
        {
            return GetShopConfigList().getBargainingPassword();
        }
        public string GetOverMemberLoginTimesPsw()
        {
            return GetShopConfigList().getOverMemberLoginTimesPsw();
        }

        public bool GetIsBargainingPswCard()
        {
            return GetShopConfigList().getIsBargainingPswCard();
        }

        public string EditShoppingCartPsw()
        {
            return GetShopConfigList().editShoppingCartPsw();
        }

        public bool GetIsHandInputPsw()
        {
            return GetShopConfigList().getIsHandInputPsw();
        }

        public string GetTicketTop_Img()
        {
            return GetShopConfigList().getTicketTop_Img();
        }

        public bool GetSpecialPromotionscale()
        {
            return GetShopConfigList().getSpecialPromotionscale();
        }

        public string GetTicketTitleText()
        {
            return GetShopConfigList().getTicketTitleText();
        }

        public bool TicketWithOrderQrcode()
        {
            return GetShopConfigList().ticketWithOrderQrcode();
        }

        public string GetTicketBottom_Img()
        {
            return GetShopConfigList().getTicketBottom_Img();
        }
        public bool GetTicketIsDisplaytotalnum()
        {
            return GetShopConfigList().getTicketIsDisplaytotalnum();
        }
        public bool ShoppingCardPayNeedVerify()
        {
            return GetShopConfigList().shoppingCardPayNeedVerify();
        }

        public string GetTicketIsShowCateProTotailPrice()
        {
            return GetShopConfigList().getTicketIsShowCateProTotailPrice();
        }

        public bool GetTicketIsDisplaytotalPrice()
        {
            return GetShopConfigList().getTicketIsDisplaytotalPrice();
        }

        public bool GetHideTicketRealPrice()
        {
            return GetShopConfigList().isHideTicketRealPrice();
        }

        public bool GetTicketIsShowProUnit()
        {
            // Unlike its neighbours, this reads the device setting from GlobalSetting and is true
            // only when DisplayUnits is exactly "是".
            return GlobalSetting.Get().DeviceSetting.DisplayUnits.Equals("是");
        }

        public bool GetCommonGoodsAccumulatedPrinted()
        {
            return GetShopConfigList().getCommonGoodsAccumulatedPrinted();
        }

        public string RefundOrderPsw()
        {
            return GetShopConfigList().RefundOrderPsw();
        }

        public string GetMaxMemberLoginTimes()
        {
            return GetShopConfigList().getMaxMemberLoginTimes();
        }

        //打折调价权限设置
        public string GetDiscountRequiresPassword()
        {
            // Reads the combined discount-and-bargaining password setting from ShopConfigList.
            return GetShopConfigList().getDiscountRequiresAndBargainingPassword();
        }

        public string IsAllowSalesExpiredPro()
        {
            return GetShopConfigList().isAllowSalesExpiredPro();
        }

        public string GetMaxHangupCount()
        {
            return GetShopConfigList().getMaxHangupCount();
        }

        public bool GetDiscountRequiresPasswordCard()
        {
            return GetShopConfigList().getDiscountRequiresPasswordCard();
        }

        //挂单打印
        public bool PrintHangingIsPrint()
        {
            return GetShopConfigList().printHangingIsPrint();
        }

        public bool AllowShoppingCardHandsel()
        {
            // The shopping-card gift settings below come from ShopSetConfig (SHOP_SET_CONFIG)
            // rather than ShopConfigList.
            return GetSetConfig().allowShoppingCardHandsel();
        }

        public bool GetShoppingCardUsesPrincipalFirst()
        {
            return GetSetConfig().getShoppingCardUsesPrincipalFirst();
        }

        public float GetHandselReduceRate()
        {
            return GetSetConfig().handselReduceRate();
        }

        // 全部商品参与赠送
        public bool HandselAllPro()
        {
            return GetSetConfig().handselAllPro();
        }


        public bool PromotionPricePriority()
        {
            var priority = GetShopConfigList().promotion_priority;
            // An unset priority counts as price priority; any value other than "price" gives
            // false.
            return priority.IsEmpty() || priority.Equals("price");
        }

        public bool IsUseTqPay()
        {
            return GetShopConfigList().isUseTQPay();
        }

        public bool GetSpecialPriceNotDiscountPrice()
        {
            return GetShopConfigList().getSpecialPriceNotDiscountPrice();
        }

        public string CustomLoosePrefix()
        {
            return GetShopConfigList().customLoosePrefix();
        }

        public static void SetEmpty()
        {
            // Clearing the list in place also empties it for any caller still holding the
            // reference returned by GetStaffList.
            if (sInstance != null)
            {
                sInstance.mShop = null;
                sInstance.mListStaff?.Clear();
            }

            // The next Get() builds a new instance, so every getter reloads from LocalData.
            sInstance = null;
        }
    }
}
