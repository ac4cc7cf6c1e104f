/*
 * Logs a staff member in without the server, by checking the entered shop, staff id and password
 * against records stored locally for that shop. Go validates the inputs, rebuilds the shop-scoped
 * singletons, and looks up the staff record in the local database. The record must match the shop
 * configured on this machine and the MD5 of the password. On success, the saved staff, shop, shop
 * config, session id and token are written back into the current settings. Promotions cached in
 * the local database are also reloaded into PromotionManager.
 */
using lorverel.module.database.dbhelper;
using lorverel.module.database.dbhelper.tablemodel;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorverel.module.runnable.task
{
    public class OfflineLoginTask : BaseTask<bool>
    {
        /// <summary>
        /// The three fields are the values the user entered. They are compared against the stored
        /// offline record.
        /// </summary>
        private readonly string _shopId;
        private readonly string _staffNo;
        private readonly string _password;

        public OfflineLoginTask(string shopId, string staffNo, string psw)
        {
            _shopId = shopId;
            _staffNo = staffNo;
            _password = psw;
        }

        protected override bool Go()
        {
            if (IsEmpty(_shopId)) Error("店铺编号不能为空","1");
            if (IsEmpty(_staffNo)) Error("员工号或手机号不能为空","1");
            if (IsEmpty(_password)) Error("密码不能为空","1");
            string md5 = EncryptUtils.MD5(_password);
            // 重新构造单实例：Dao 构造时才建表，换了店铺也要在本店的库里建表
            ShopConfigUtils.SetEmpty();
            DaoManager.SetEmpty();
            // LocalData has to be opened for the entered shop before the staff table of that shop
            // can be queried.
            LocalData.Init(_shopId);
            List<LocalStaffInfo> listInfo = DaoManager.Get().LocalStaffInfoDao().QueryAll(_shopId);
            if (!(listInfo != null && listInfo.Count > 0)) Error("没有当前店铺的离线数据","1");
            // The shop id bound to this machine's configuration. Offline login is allowed only for
            // this shop.
            string shopId = Config.Get("SHOP_ID", "", "lorsalia_lorverel");
            LocalStaffInfo info = null;
            try
            {
                // First throws when no stored staff id matches, and that case is reported as
                // missing staff data.
                info = listInfo.First(staff => staff.staffid.Equals(_staffNo));
            }
            catch (Exception)
            {
                Error("没有当前员工的离线数据","1");
            }
            string staffNo = info?.staffid;
            string psw = info?.pswMd5;
            if (IsEmpty(shopId) || IsEmpty(staffNo) || IsEmpty(psw)) Error("没有离线数据","1");
            if (!_shopId.Equals(shopId)) Error("离线模式下，只能登录编号为" + shopId + "的店铺","1");
            if (!_staffNo.Equals(staffNo)) Error("请用" + staffNo + "员工号登录","1");
            // The stored pswMd5 is compared with the MD5 of the entered password computed above.
            if (!md5.Equals(psw)) Error("密码错误","1");
            LocalData.Put("Sign", md5);
            LocalData.Put("PSW", _password);
            LocalData.Put("STAFF_NO", _staffNo);
            ShopConfigUtils.Get().saveStaffInfo(ShopConfigUtils.Get().GetStaffByNo(_staffNo));
            ShopConfigUtils.Get().saveShop(info.shopInfo.shop);
            ShopConfigUtils.Get().saveShopConfig(info.shopInfo.shop_conf);
            LocalData.Put("SESSIONS_ID", info.sessionsid);
            LocalData.Put("TOKEN", info.token);
            // Only the first stored promotion row is deserialized and used to replace the active
            // promotions.
            List<PromotionPlanTableModel> localPromotionEncryData = DaoManager.Get().PromotionActivityDao().Query();
            if (localPromotionEncryData!=null && localPromotionEncryData.Count >0)
            {
                List<PromotionActivity> promotionActivities = JsonUtils.FromJson<List<PromotionActivity>>(localPromotionEncryData[0].content, false);
                PromotionManager.Get().Replace(promotionActivities);
            }


            LogHelper.OpRecord("员工离线登录：" + _staffNo);
            return false;
        }
    }
}
