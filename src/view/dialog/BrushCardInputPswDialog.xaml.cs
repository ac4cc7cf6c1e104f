/*
 * Asks for authorization by card swipe or typed password before a guarded cash-desk action. The
 * constructor maps the action name to a password kind. The dialog then listens to the IC card
 * reader and to Enter, and both paths end in OnReadSuc, which compares the input with the shop's
 * password of that kind. A match reports true through acOK and closes the dialog shortly after;
 * the reader watcher is dropped on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware.reader;
using lorverel.hotkey;
using lorverel.module.runnable;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// BrushCardInputPswDialog.xaml 的交互逻辑
    /// </summary>
    public partial class BrushCardInputPswDialog : BaseDialog, ReaderWatcher
    {
        public Action<bool> acOK;
        private string psw = "";
        public string NowType { get; set; }


        /**
操作购物车
 */
        private const string OperatorGoods = "EditShoppingCartPsw";

        /**
         退货撤单
          */
        private const string RefundOrder = "RefundOrderPsw";

        /**
          售卖过期商品
          */
        private const string SalesExpiredPro = "SalesExpiredPro";
        /**
         折扣密码
          */
        private const string DiscountRequires = "DiscountRequires";

        /**
         * 单品议价
         */
        private const string SetOrderProBargain = "SetOrderBargain";

        /// <summary>
        /// type:退货撤单、售卖过期商品、整单打折、整单议价、单品议价，其余为操作购物车
        /// </summary>
        /// <param name="type"></param>
        /// <param name="owner"></param>
        public BrushCardInputPswDialog(string type = "", Window owner = null) : base(owner)
        {
            // Two names share one password kind: 整单议价 uses the same password as 整单打折. An empty or
            // unknown type falls back to the shopping-cart password.
            NowType = type switch
            {
                "退货撤单" => RefundOrder,
                "售卖过期商品" => SalesExpiredPro,
                "整单打折" => DiscountRequires,
                "整单议价" => DiscountRequires,
                "单品议价" => SetOrderProBargain,
                _ => OperatorGoods
            };
            InitializeComponent();
        }

        protected override void InitData()
        {
            // The watcher is registered before the reader is opened, so a card read from the
            // running reader reaches OnReadSuc.
            ICReaderManager.Get().RegisterWatcher(this);
            ICReaderManager.Get().OpenIfNotRunning();
            Map<Key, Action> keymap = new Map<Key, Action>();
            keymap.Put(Key.Escape, Close, KeyAlreadyExistAction.REPLACE);
            // Enter checks the typed characters collected in psw, the same way a card read is
            // checked.
            keymap.Put(Key.Enter, () => OnReadSuc(psw), KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, keymap);
        }

        protected override void InitView()
        {
            if(NowType.Equals(SalesExpiredPro)) tvHint.Text = "商品保质期异常,需刷卡授权";
            ViewOnClick.OnClickDown(tvClosed, (object sender, MouseButtonEventArgs args) =>
            {
                Close();
                args.Handled = true;
            });
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            // Typed characters build up until a wrong check clears them.
            psw += e.Text;
        }

        public void OnReadSuc(string data)
        {
            if (isClosed) return;//已关闭的“对话框”不作处理
            var TYPE = NowType;
            // Starts with the shopping-cart password; the switch covers all five kinds, so this
            // value is replaced for each of them.
            string pswStr = ShopConfigUtils.Get().EditShoppingCartPsw();
            switch (TYPE)
            {
                case OperatorGoods:
                    pswStr = ShopConfigUtils.Get().EditShoppingCartPsw();
                    break;
                case RefundOrder:
                    pswStr = ShopConfigUtils.Get().RefundOrderPsw();
                    break;
                case DiscountRequires:
                    pswStr = ShopConfigUtils.Get().GetDiscountRequiresPassword();
                    break;
                case SalesExpiredPro:
                    pswStr = ShopConfigUtils.Get().IsAllowSalesExpiredPro();
                    break;
                case SetOrderProBargain:
                    pswStr = ShopConfigUtils.Get().GetBargainingPassword();
                    break;
            }
            if (data.Equals(pswStr))
            {
                acOK?.Invoke(true);
                // The callback runs at once, and the dialog closes after a short delay.
                TaskManager.PostDelay(Close, 300, true);
            }
            else
            {
                // A wrong value keeps the dialog open and clears the typed buffer for another try.
                tvHint.Text = "密码错误，请重新刷卡";
                psw = "";
            }
        }

        public void OnReadFail(string errMsg)
        {

        }

        public void SetListing(Action<bool> action)
        {
            acOK = action;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregisters before the base close, so the reader no longer holds this closed dialog
            // as a watcher.
            ICReaderManager.Get().UnRegisterWatcher(this);
            base.OnClosed(e);
        }
    }
}
