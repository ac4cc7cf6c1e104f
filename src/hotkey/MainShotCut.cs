/*
 * Holds the cashier screen's hotkey bindings and stores them as JSON under the local key
 * "KEY_BIND_MAIN". Get loads the saved bindings once. When the stored JSON yields null, it falls
 * back to the Def defaults and saves them. Reset and ClearReset replace the instance with the
 * defaults or with all-None bindings, and save it. Attach binds the instance to a CashierFragment
 * and registers a key-to-action map with HotKeyManager, using this instance as the owner. Save
 * detaches first, so the hotkeys stay unregistered until Attach runs again.
 */
using System;
using System.Windows.Input;

using lorverel.view.control.menumain;
using lorverel.util;

namespace lorverel.hotkey
{
    public class MainShotCut
    {
        /// <summary>
        /// Each field holds the key for one cashier command, and Def and Clear use Key.None for
        /// commands with no key. Only twelve of these fields get an action in Register2HotKey; the
        /// rest are only stored and saved.
        /// </summary>
        public Key Pay;//下单

        public Key HangupOrder;//挂单

        public Key ModifyNum;//修改商品数量

        public Key EditNum;//批量修改数量

        public Key DeletePro;//删除商品

        public Key ClearOrder;//清空账单

        public Key LoginMember;//会员登录

        public Key UpdateProData;//同步生鲜秤商品信息

        public Key PrintLastOrder;//打印最后一笔账单

        public Key OrderList;//账单列表

        public Key Handover;//交接班

        public Key TemporaryPro;//临时商品

        public Key SettingCenter;//设置中心

        public Key OpenCashBox;//开钱箱

        public Key Refund;//退款

        public Key MemberInfo;//会员信息

        public Key ShoppingCard;//消费卡交易

        public Key ProStockNum;//库存查询

        public Key ExchangePro;//兑换商品

        public Key ShortcutKeyTable;//快捷键表

        public Key QueryPrice;//商品查价

        public Key CheckProPrice;//查看账单中商品价格

        public Key LockScreen;//锁屏

        public Key AddVip;//新增会员

        public Key EditProDuct;//修改商品信息

        public Key UpgradeVersion;//系统升级

        public Key SetProIsGift;//设置商品为赠品

        public Key SetStaffPsw;//修改员工登录密码

        public Key WriteOffSencondCard;//二代商品卡核销

        public Key BuySencondCard;//二代购卡

        public Key ThirdPartyLogistics;//三方物流

        public Key QuickRefun;//快捷退款

        public Key WriteOff;//核销

        public Key ProcessStart;//流程投递

        public Key ConfirmPayOrder;//确认购买

        private static MainShotCut sInstance;
        /// <summary>
        /// Only the first call reads local storage; later calls return the cached instance.
        /// </summary>
        public static MainShotCut Get()
        {
            if (sInstance != null) return sInstance ?? (sInstance = new MainShotCut());
            sInstance = JsonUtils.FromJson<MainShotCut>(LocalData.Get("KEY_BIND_MAIN", ""), false);
            if (sInstance == null)
            {
                // Reset both builds the defaults and saves them, so a first run writes the default
                // bindings to local storage.
                Reset();
            }
            return sInstance ?? (sInstance = new MainShotCut());
        }

        public static void Reset()
        {
            sInstance = Def();
            sInstance.Save();
        }
        public static void ClearReset()
        {
            sInstance = Clear();
            sInstance.Save();
        }

        /// <summary>
        /// Binds letters such as P, M, U, X and H. With fuse enabled, HotKeyManager lets these
        /// letters through only because they are in this owner's map.
        /// </summary>
        private static MainShotCut Def()
        {
            var shotCut = new MainShotCut
            {
                Pay = Key.Add,
                HangupOrder = Key.P,
                ClearOrder = Key.F11,
                LoginMember = Key.M,
                UpdateProData = Key.None,
                PrintLastOrder = Key.Y,
                ModifyNum = Key.None,
                EditNum = Key.Q,
                DeletePro = Key.U,
                OrderList = Key.None,
                Handover = Key.None,
                TemporaryPro = Key.I,
                SettingCenter = Key.None,
                OpenCashBox = Key.X,
                Refund = Key.None,
                MemberInfo = Key.None,
                ShoppingCard = Key.None,
                ProStockNum = Key.None,
                ShortcutKeyTable = Key.None,
                ExchangePro = Key.None,
                WriteOff = Key.F2,
                QueryPrice = Key.None,
                CheckProPrice = Key.None,
                LockScreen = Key.None,
                AddVip = Key.None,
                EditProDuct = Key.None,
                UpgradeVersion = Key.None,
                SetProIsGift = Key.H,
                SetStaffPsw = Key.None,
                WriteOffSencondCard = Key.None,
                BuySencondCard = Key.None,
                ThirdPartyLogistics = Key.None,
                QuickRefun = Key.None,
                ProcessStart = Key.None,
                ConfirmPayOrder = Key.W
            };
            return shotCut;
        }

        /// <summary>
        /// Sets every command to Key.None; ClearReset uses it to drop all cashier bindings.
        /// </summary>
        private static MainShotCut Clear()
        {
            var shotCut = new MainShotCut
            {
                Pay = Key.None,
                HangupOrder = Key.None,
                ClearOrder = Key.None,
                LoginMember = Key.None,
                UpdateProData = Key.None,
                PrintLastOrder = Key.None,
                ModifyNum = Key.None,
                EditNum = Key.None,
                DeletePro = Key.None,
                OrderList = Key.None,
                Handover = Key.None,
                TemporaryPro = Key.None,
                SettingCenter = Key.None,
                OpenCashBox = Key.None,
                Refund = Key.None,
                MemberInfo = Key.None,
                ShoppingCard = Key.None,
                ProStockNum = Key.None,
                ShortcutKeyTable = Key.None,
                ExchangePro = Key.None,
                WriteOff = Key.None,
                QueryPrice = Key.None,
                CheckProPrice = Key.None,
                LockScreen = Key.None,
                AddVip = Key.None,
                EditProDuct = Key.None,
                UpgradeVersion = Key.None,
                SetProIsGift = Key.None,
                SetStaffPsw = Key.None,
                WriteOffSencondCard = Key.None,
                BuySencondCard = Key.None,
                ThirdPartyLogistics = Key.None,
                QuickRefun = Key.None,
                ProcessStart = Key.None,
                ConfirmPayOrder = Key.None,
            };
            return shotCut;
        }

        /// <summary>
        /// Private, so instances come only from Def, Clear or the JSON load in Get.
        /// </summary>
        private MainShotCut()
        {
        }

        /// <summary>
        /// Detach clears Owner and unregisters this instance before the object is stored. The
        /// fragment is not saved, and callers must call Attach again to get the keys back.
        /// </summary>
        public void Save()
        {
            Detach();
            LocalData.PutObj("KEY_BIND_MAIN", this);
        }

        /// <summary>
        /// Marked with the project's JsonIgnore attribute; Save also sets it to null before
        /// storing.
        /// </summary>
        [JsonIgnore]
        public CashierFragment Owner { get; set; }
        
        

        private void Refresh()
        {
            var owner = Owner;
        }

        public void Attach(CashierFragment w)
        {
            // Attaching the same fragment twice does nothing. A different fragment first drops the
            // old registration, so only one set of actions is live.
            if (Equals(Owner, w)) return;
            Detach();
            Owner = w;
            Register2HotKey();
            Refresh();
        }

        private void Detach()
        {
            Owner = null;
            HotKeyManager.Get().UnRegister(this);
        }

        /// <summary>
        /// Builds the map from the field values at this moment, so bindings changed later take
        /// effect only on the next Attach.
        /// </summary>
        private void Register2HotKey()
        {
            if (Owner == null) return;
            // The local copy keeps the lambdas pointed at this fragment even after Detach sets
            // Owner to null.
            var owner = Owner;
            var actions = new Map<Key, Action>();
            actions.Put(Pay, () => owner.Pay(""));
            actions.Put(HangupOrder, owner.Hangup);
            actions.Put(ClearOrder, owner.ClearOrder);
            actions.Put(LoginMember, owner.OnClickMemberContainer);
            actions.Put(EditNum, owner.OnClickEditNum);
            actions.Put(DeletePro, owner.OnClickDeletePro);
            actions.Put(OpenCashBox, owner.OpenCashBox);
            actions.Put(PrintLastOrder, owner.PrintLastOrder);
            actions.Put(SetProIsGift, owner.SetProIsGiftPro);
            actions.Put(WriteOff, owner.WriteOff);
            actions.Put(ConfirmPayOrder, owner.ConfirmPayOrder);
            actions.Put(TemporaryPro, owner.CreatCodeless);
            // Adds the payment screen's MicroPay key (J in PayShotCut's defaults) to the cashier
            // map; it is read from PayShotCut when the map is built.
            actions.Put(PayShotCut.Get().MicroPay, () => owner.Pay("刷码支付"));
            HotKeyManager.Get().Register(this, actions);
        }
    }
}
