/*
 * Holds the payment screen's hotkey bindings and stores them as JSON under "KEY_BIND_PAY". Get
 * loads them on the first call. When the stored JSON yields null, it falls back to Def and saves
 * it. Reset saves the defaults. ClearReset saves a set where every binding is None except Pay,
 * which stays on Return. Unlike MainShotCut, this class registers nothing with HotKeyManager;
 * MainShotCut reads MicroPay from it when it builds the cashier map.
 */
using System.Windows.Input;
using lorverel.util;

namespace lorverel.hotkey
{
    public class PayShotCut
    {
        /// <summary>
        /// Each field holds the key for one payment-screen action, and Key.None leaves an action
        /// without a key.
        /// </summary>
        public Key CashPay; //1现金支付
        public Key BankCardPay; //2银行卡支付
        public Key MicroPay; //3刷码支付
        public Key WalletPay; //4储值卡支付（钱包卡）
        public Key ShoppingCardPay; //5储值卡支付（商品卡）
        public Key WechatAccounting; //8微信记账支付（淘宝到家记账）
        public Key AlipayAccounting; //9支付宝记账支付(会员补差-后面的该支付按键都复用)
        public Key PaymentCodePay; //10.消费劵支付(付款码支付)
        public Key CustomPay1; //11.自定义支付1
        public Key CustomPay2; //12.自定义支付2
        public Key MorePay; //更多

        public Key MoreMicroPay; //更多-刷码支付
        public Key Pay; //需要进入支付界面的支付

        //隐藏支付时相关的按键
        public Key SelectSaleStaff; //选择销售员
        public Key LoginMember; //会员登录
        public Key HangupOrder; //挂单
        public Key Discount; //账单折扣
        public Key Erase; //去零
        public Key EraseDime; //去分
        public Key Coupon; //购物券
        public Key WriteOff; //核销（物料券）
        public Key MTCoupon; //美团券
        public Key DYCoupon; //抖音券
        public Key SelectedScales; //选择保存秤重快捷键
        public Key Bargain; //商品砍价
        public Key SaveChangePrice; //钱箱退款
        public Key bkPrintReceipt; //打印小票
        public Key bkAddVipPay; //新增会员
        public Key bkQZMemberPay; //钱掌柜会员集点
        public Key bkQZSwipCardPay; //钱掌柜会员刷卡
        public Key bkFriendPirce; //会员改价
        private static PayShotCut sInstance;

        public static PayShotCut Get()
        {
            // Only the first call reads local storage; later calls return the cached instance.
            if (sInstance != null) return sInstance ?? (sInstance = new PayShotCut());
            sInstance = JsonUtils.FromJson<PayShotCut>(LocalData.Get("KEY_BIND_PAY", ""), false);
            if (sInstance == null)
            {
                Reset();
            }

            return sInstance ?? (sInstance = new PayShotCut());
        }

        public static void ClearReset()
        {
            sInstance = Clear();
            sInstance.Save();
        }

        public static void Reset()
        {
            sInstance = Def();
            sInstance.Save();
        }


        /// <summary>
        /// Pay is the one binding left set, on Return, so Enter still maps to it after ClearReset.
        /// </summary>
        private static PayShotCut Clear()
        {
            var shotCut = new PayShotCut
            {
                bkAddVipPay = Key.None,
                MTCoupon = Key.None,
                Coupon = Key.None,
                bkPrintReceipt = Key.None,
                Erase = Key.None,
                EraseDime = Key.None,
                DYCoupon = Key.None,
                MicroPay = Key.None,
                BankCardPay = Key.None,
                LoginMember = Key.None,
                Discount = Key.None,
                HangupOrder = Key.None,
                SaveChangePrice = Key.None,
                WriteOff = Key.None,
                Bargain = Key.None,
                WalletPay = Key.None,
                ShoppingCardPay = Key.None,
                WechatAccounting = Key.None,
                AlipayAccounting = Key.None,
                PaymentCodePay = Key.None,
                CustomPay1 = Key.None,
                CustomPay2 = Key.None,
                MorePay = Key.None,
                SelectSaleStaff = Key.None,
                MoreMicroPay = Key.None,
                bkFriendPirce = Key.None,
                Pay = Key.Return,
                CashPay = Key.None,
                bkQZMemberPay = Key.None,
                bkQZSwipCardPay = Key.None,
                SelectedScales = Key.None
            };
            return shotCut;
        }

        /// <summary>
        /// HangupOrder P, LoginMember M and WriteOff F2 match MainShotCut's defaults. CashPay on
        /// Subtract sits beside the cashier screen's Pay on Add.
        /// </summary>
        private static PayShotCut Def()
        {
            var shotCut = new PayShotCut
            {
                bkAddVipPay = Key.None,
                MTCoupon = Key.None,
                Coupon = Key.C,
                bkPrintReceipt = Key.None,
                Erase = Key.R,
                EraseDime = Key.T,
                DYCoupon = Key.None,
                SelectedScales = Key.F10,
                MicroPay = Key.J,
                BankCardPay = Key.K,
                LoginMember = Key.M,
                Discount = Key.O,
                HangupOrder = Key.P,
                SaveChangePrice = Key.None,
                WriteOff = Key.F2,
                Bargain = Key.None,
                WalletPay = Key.F4,
                ShoppingCardPay = Key.F5,
                PaymentCodePay = Key.F3,
                CustomPay1 = Key.F8,
                WechatAccounting = Key.F7,
                AlipayAccounting = Key.F6,
                CustomPay2 = Key.None,
                MorePay = Key.F9,
                SelectSaleStaff = Key.None,
                MoreMicroPay = Key.None,
                bkFriendPirce = Key.None,
                Pay = Key.Return,
                CashPay = Key.Subtract,
                bkQZMemberPay = Key.None,
                bkQZSwipCardPay = Key.None
            };
            return shotCut;
        }

        private PayShotCut()
        {
        }

        /// <summary>
        /// Stores the instance directly; there is no owner reference to clear first, unlike
        /// MainShotCut.Save.
        /// </summary>
        public void Save()
        {
            LocalData.PutObj("KEY_BIND_PAY", this);
        }
    }
}
