/*
 * Runs the checkout payment dialog for the order held by OrderManager. The window wires its child
 * controls (pay list, input bar, pay info and discount bar) and itself to one PayActionEventBus.
 * Choosing a pay item, confirming a price or logging in a member then comes back here as watcher
 * callbacks. OnClickPay checks the entered amount, works out cash change and passes a PayMethod to
 * PrePay. PrePay either opens a scan-code or shopping-card dialog or queues a PayTask. Once
 * OnPayOnce sees the order paid up, PreFinishOrder runs FinalPayTask and then FinishOrderTask, and
 * OnOrderFinish clears the order and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware.led;
using lorverel.hardware.scangun;
using lorverel.hotkey;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.refund;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.@global;
using lorverel.net;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.view.dialog.InputDialog;

namespace lorverel.view.window
{
    public partial class PayWindow: BaseDialog, PayActionWatcher
    {
        private OrderManager mOrderMng;
        private Order mOrder;
        /// <summary>
        /// Set by OnPayItemSelected; while it is null, OnClickPay stops after its price checks.
        /// </summary>
        private PayItemModel? mSelectedIPayItem;
        private ScanGunHelper mScanGunHelper;
        /// <summary>
        /// Supplied by the caller. A non-empty pay type overrides the configured default pay
        /// method. A "刷码支付" type with a valid auth code takes the GoToPay fast path.
        /// </summary>
        private string mPayType = "";
        private string mPayCode = "";
        private PayActionEventBus mEventBus;
        /// <summary>
        /// Set before a pay or finish task starts, and cleared on failure or when the order is
        /// still unpaid. PrePay refuses a new payment while it is true.
        /// </summary>
        private bool mIsPaying = false;
        private bool DirectPayAfterCaughtCode = false;
        private bool firstAutoErase = true;
        private List<Staff> mListStaff = new List<Staff>();
        private CashierSetting mCashierConfig;
        /// <summary>
        /// The scan-code dialog currently shown. It is replaced on each ShowMicroPayDialog call,
        /// and GoToPay feeds the caller's code into it.
        /// </summary>
        private MicroPayDialog mDialogMicroPay;
        private ShoppingCardPayDialog? ShoppingCardPay;
        /// <summary>
        /// Receives a copy of the finished order, because the live order is cleared before this is
        /// invoked.
        /// </summary>
        public Action<Order> FinishOrderAction; 

        public PayWindow(string payType = "", string payCode = "", Window owner = null): base(owner) {
            mPayType = payType;
            mPayCode = payCode;
            InitializeComponent();
        }
        
        protected override void InitData() {
            mOrderMng = OrderManager.Get();
            mOrder = mOrderMng.GetOrder();
            // Cash change is recomputed for each payment in OnClickPay, so any earlier value is
            // dropped here.
            mOrder.change_price = 0;
            mCashierConfig = GlobalSetting.Get().CashierSetting;
            DirectPayAfterCaughtCode = GlobalSetting.Get().CashierSetting.DirectPayAfterCaughtCode;
            mEventBus = new PayActionEventBus();

            // All child bars subscribe to the same bus, so a notification raised by one control
            // reaches the others and this window.
            crlPayListBar.Subscriber(mEventBus);
            crlInputBar.Subscriber(mEventBus);
            // The "挂单" strike is routed to HangUp, the same action as the hang-up hotkey.
            crlInputBar.StrikeAction = (string e) => {
                if (e.Equals("挂单")) HangUp();
            };
            crlPayInfoControl.Subscriber(mEventBus);
            crlDsicountBar.Subscriber(mEventBus);
            // For "打折", auto erase is re-applied for the selected pay item, and the order-changed
            // event is raised only if an erase was applied. "手动核销" opens the write-off dialog.
            crlDsicountBar.ActionAfterDiscount = (s, f) => {
                switch (s) {
                    case "打折":
                        if (AutoFraction(mSelectedIPayItem?.Name)) mEventBus.NotifyForOrderDataChanged();
                        break;
                    case "手动核销":
                        WriteOffThis();
                        break;
                    default: break;
                }
            };
            // Registers this window as a watcher, so bus notifications reach OnPayOnce,
            // OnPayItemSelected and the member callbacks.
            mEventBus.Register(this);
            
            mScanGunHelper = new ScanGunHelper();
            mScanGunHelper.SetListener((string code, bool scanGun) => {
                
                // A scan that arrives after the order has finished closes the window. Before that,
                // scanned codes are not acted on here.
                if (IsClosing)
                {
                    Close();
                }
            });
            // Hotkeys are keyed by mEventBus and are unregistered with it in OnClosed.
            RegisterHotKey();
            mListStaff = ShopConfigUtils.Get().GetStaffList();
        }

        /// <summary>
        /// Set by OnOrderFinish after a successful finish. It gates scanner input in OnTextInput
        /// and the close in the scan listener.
        /// </summary>
        private bool IsClosing = false;

        protected override void InitView() {
            lvPayList.ItemsSource = mOrderMng.GetPays();
            crlSaleStaff.PreviewMouseLeftButtonUp += (o, e) => {
                OnClickSaleStaff();
                e.Handled = true;
            };
            lvSaleStaff.PreviewMouseLeftButtonUp += (o, e) => { 
                var item = ItemsControl.ContainerFromElement(lvSaleStaff, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item == null) return;
                if (item.DataContext is Staff staff) SelectSaleStaff(staff);
                e.Handled = true;
            };
            lvSaleStaff.ItemsSource = mListStaff;
            lvSaleStaff.SelectedIndex = 0;
            ViewOnClick.OnClickDown(bdClose, (sender, args) => {
                Close();
                args.Handled = true;
            });
            RefreshUI();
            // With WalletPayAfterLogin on and a member already logged in, balance pay is
            // preselected, unless the caller asked for "刷码支付".
            if (GlobalSetting.Get().CashierSetting.WalletPayAfterLogin && mOrder.isLogined() && !mPayType.Equals("刷码支付")) {
                crlPayListBar.SelectPayItemByName("余额支付");
            } else {
                var defPay = GlobalSetting.Get().CashierSetting.DefPay;
                if (this.mPayType.NotEmpty()) defPay = mPayType;
                // An auth code passed by the caller leaves pay selection to GoToPay, so no default
                // is selected here.
                if (mPayCode.NotEmpty() && Utils.IsPayAuthCode(mPayCode)) return;
                if (!string.IsNullOrEmpty(defPay)) {
                    if (defPay.Equals("刷码支付")) {
                        // Scan pay is selected after a 200 ms delay and skipped if the window has
                        // closed by then. Unlike the other branches, no input price is prefilled.
                        PostDelay(() => {
                            if (isClosed) return;
                            crlPayListBar.SelectPayItemByName(defPay);
                        }, 200, true);
                    } else {
                        crlPayListBar.SelectPayItemByName(defPay);
                        crlInputBar.SetPrice(mOrder.getUnpaidPrice().Format());
                    }
                    
                } else {
                    // With no default configured, cash is chosen and the input is prefilled with
                    // the unpaid amount.
                    crlPayListBar.SelectPayItemByName("现金支付");
                    crlInputBar.SetPrice(mOrder.getUnpaidPrice().Format());
                }
            }
        }

        void RegisterHotKey() {
            var payShotCut = PayShotCut.Get();
            Map<Key, Action> map = new Map<Key, Action>();
            
            // REPLACE lets a later entry win when two configured shortcuts share a key. For
            // example, if WriteOff and Pay use the same key, WriteOff is bound.
            map.Put(payShotCut.HangupOrder,HangUp, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.Pay,OnEnter, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.SelectedScales, ShowSaleStaffListPop, KeyAlreadyExistAction.REPLACE);
            // WPF reports F10 as Key.System, so the staff popup is also bound to Key.System when
            // F10 is the configured key.
            if (payShotCut.SelectedScales == Key.F10) {
                map.Put(Key.System, ShowSaleStaffListPop, KeyAlreadyExistAction.REPLACE);
            }
            map.Put(payShotCut.WriteOff, WriteOffThis, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.Erase, ShowEraseDialog, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.Coupon, crlDsicountBar.ShowCouponCodeDialog, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.Discount, crlDsicountBar.OrderDiscountOrBargain, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.PaymentCodePay, crlDsicountBar.MemberBounsPay, KeyAlreadyExistAction.REPLACE);
            map.Put(payShotCut.EraseDime, crlDsicountBar.EraseDime, KeyAlreadyExistAction.REPLACE);
            map.Put(MainShotCut.Get().LoginMember, crlPayInfoControl.OnClickMemberContainer, KeyAlreadyExistAction.REPLACE);
            map.Put(Key.Back, crlInputBar.OnClickBackspace, KeyAlreadyExistAction.REPLACE); //Backspace 
            map.Put(Key.Delete, crlInputBar.Clear, KeyAlreadyExistAction.REPLACE);
            // Escape first closes the staff popup. Only when the popup is closed does it close the
            // window.
            map.Put(Key.Escape, () => {
                if (Pop.IsOpen) Pop.IsOpen = false;
                else this.Close();
            }, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(mEventBus, map);
        }

        private void OnEnter() {
            if (Pop.IsOpen) {
                // While the staff popup is open, Enter picks the highlighted staff. A null
                // selection makes SelectSaleStaff show a warning.
                SelectSaleStaff((Staff)lvSaleStaff.SelectedItem);
            } else {
                crlInputBar.OnClickConfirm();
            }
        }

        private void ShowEraseDialog() {
            PayBsProxy.ShowEraseDialog(this, mOrder, (suc, msg) => {
                if (suc) {
                    RefreshUI();
                } else {
                    Toast.WaringGlobal(msg, 2);
                }
            });
        }

        /// <summary>
        /// Scanner text is analysed only once IsClosing is set.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e) {
            base.OnTextInput(e);
            if (IsClosing) mScanGunHelper.Analysis(e);
        }

        /*
         * INPUT PRICE 
         */
        protected override void OnPreviewTextInput(TextCompositionEventArgs e) {
            base.OnPreviewTextInput(e);
            var text = e.Text;
            crlInputBar.OnClickNum(text);
        }
        //快捷键
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            HotKeyManager.Get().Handle(mEventBus, e, true);
        }

        protected override bool OnEscKeyDown() {
            Close();
            return true;
        }

        /// <summary>
        /// Acts as a toggle. With a sales staff set, a click clears the staff. Otherwise the
        /// permission check runs first, and the staff popup opens only if it passes.
        /// </summary>
        private void OnClickSaleStaff() {
            if(mOrder.sale_staff != null) {
                mOrder.sale_staff = null;
                lvSaleStaff.SelectedItem = null;
                RefreshUI();
            } else {
                if (AuthManager.Get().unable("选择销售员")) {
                    var authIsEnough = false;
                    // ShowDialog blocks, so authIsEnough has been set by the listener before it is
                    // checked. Closing the dialog without granting the right aborts the selection.
                    var applyForRightDialog = new ApplyForRightDialog("选择销售员", this);
                    applyForRightDialog.SetListener((param) => {
                        authIsEnough = true;
                    });
                    applyForRightDialog.ShowDialog();
                    if (!authIsEnough) return;
                }
                ShowSaleStaffListPop();
            }
        }

        /// <summary>
        /// Toggles the popup. Focusing the first row lets the arrow keys and Enter choose a staff
        /// right away.
        /// </summary>
        private void ShowSaleStaffListPop() {
            if (Pop.IsOpen) {
                Pop.IsOpen = false;
            } else {
                if (mListStaff.Count == 0){
                    ToastWaring("尚未设置导购员", 2);
                } else {
                    Pop.IsOpen = true;
                    (lvSaleStaff.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // When a whole-order bargain is set, the user is offered the choice to restore every
            // product's original price.
            if (mOrder.isSetOrderBargain)
            {
                AlertDialog("是否移除整单议价", () =>
                {
                    foreach (var orderPro in mOrder.pro_list)
                    {
                        orderPro.Price = orderPro.OriginalPrice;
                    }

                    mOrder.isSetOrderBargain = false;
                });
            }
            
            // True when an automatic "抹零" discount line is present on the order.
            var autoPayMethod = (mOrder?.pay_list.Any((method) => method.type.Equals("优惠") && method.Name.Equals("抹零")))!.Value;
            var needAlert = autoPayMethod;
            var pays = mOrder!.GetPayTypePayMethod();
            // With no real payments taken, closing goes ahead, and only the "抹零" line is removed.
            if (pays.Count <= 0) {
                if (!needAlert) return;
                var method = mOrder?.GetPayByName("抹零");
                mOrder?.RemovePay(method);
                return;
            }
            // Reporter.cancelPay is called with the order total before the user answers. The close
            // is then cancelled so the taken payments can be handled.
            Reporter.Get().cancelPay(mOrder.getTotalPrice());
            //显示已有支付项
            e.Cancel = true;
            AlertDialog("已有支付款项，是否清空并返回", () => {
                // After the refund task completes, Close is called again, which runs this method
                // once more.
                TaskManager.Get().Enqueue(new RefundByOrderTask(mOrder, pays.ToArray()), result => {
                    Close();
                });
            });

        }

        private void HangUp() {
            var pays = mOrder?.GetPayTypePayMethod();
            // If payments exist, the order is hung up only after confirmation, and the close is
            // posted 100 ms later rather than called directly.
            if (pays!.Count > 0) {
                AlertDialog("已有支付款项，是否清空并挂单", () => {
                    HangupOrderManager.Get().hangUp(mOrder);
                    mOrderMng.Clear();
                    PostDelay(Close, 100, true);
                });
            } else {
                HangupOrderManager.Get().hangUp(mOrder);
                mOrderMng.Clear();
                Close();
            }
        }

        private void SelectSaleStaff(Staff staff) {
            if(staff == null) {
                ToastWaring("请选择导购员", 2);
            } else {
                mOrder.sale_staff = staff;
                Pop.IsOpen = false;
                RefreshUI();
            }
        }
        
        /// <summary>
        /// Also mirrors the order to the customer display, so every payment or staff change shows
        /// there too.
        /// </summary>
        private void RefreshUI() {
            this.lvPayList.Items.Refresh();
            this.crlPayInfoControl.RefreshUI();
            var saleStaff = mOrder.sale_staff;
            tvStaffName.Text = saleStaff == null ? "选择导购员" : saleStaff.name;
            ViceScreenManager.Get().ShowOrder(mOrder);
        }


        /// <summary>
        /// Ignored once the window is closed. A paid-up order moves on to finishing, and otherwise
        /// mIsPaying is released for the next payment.
        /// </summary>
        public void OnPayOnce(PayMethod payMethod) {
            if (isClosed) return;
            RefreshUI();
            if (mOrder!.isPayup())
            {
              PreFinishOrder();   
            }
            else
            {
               mIsPaying = false;
            }
        }

        private void PreFinishOrder() {
            if(!mOrder.isPayup()) {
                ToastWaring("订单未支付", 2);
                return;
            }
            // FinalPayTask may add further payments through ActionOnAddPay. The order is checked
            // again afterwards, and FinishOrderTask runs only if it is still paid up.
            var task = new FinalPayTask(mOrder) {
                ActionOnAddPay = p => {
                    mOrderMng.AddPay(p);
                }
            };
            task.SetDoneAction(res => {
                RefreshUI();
                if (res.IsSucceed) {
                    if (mOrder!.isPayup()){
                        var task = new FinishOrderTask(mOrder);
                        task.SetDoneAction(OnOrderFinish);
                        task.ExecAsync();
                    } else {
                        mIsPaying = false;
                    }
                } else {
                    ToastWaring(res.ErrMsg, 2);
                    mIsPaying = false;
                }
            });
            task.ExecAsync();
        }

        private void OnOrderFinish(TaskResult<bool> result) {
           // Task results can arrive off the UI thread, so all handling is marshalled back to it.
           RunOnUiThread(() => {
               if (!result.IsSucceed) {
                   ToastWaring(result.ErrMsg, 2);
                   mIsPaying = false;
               } else {
                   ShopConfigUtils.Get().saveSerialNo(mOrder.getSerialNoInt());
                   // The copy is taken before mOrderMng.Clear, so FinishOrderAction and the change
                   // announcement see the finished order's values.
                   Order copy = mOrder.Copy();
                   mOrderMng.Clear();
                   ViceScreenManager.Get().ShowOrderPro("0", "0", "0");
                   // The order is already saved and cleared at this point, so a closed window just
                   // skips the UI updates.
                   if (isClosed) return;
                   crlInputBar.IsEnabled = false;
                   IsClosing = true;
                   FinishOrderAction?.Invoke(copy);
                   // A positive change amount is announced by voice, built as "找零", the formatted
                   // amount and "元".
                   if (copy.change_price > 0) {
                       var fen = copy.change_price.Format();
                       var msg = "找零" + fen + "元";
                       TaskManager.Get().Add2Stack(new VoiceBroadcastTask(msg));
                   }
                   Close();
               }
           }); 
        }

        protected override void OnClosed(EventArgs e) {
            HotKeyManager.Get().UnRegister(mEventBus);
            mEventBus.Clear();
            //订单掣销时 移除此前折扣(如果有的话)
            mOrder.RemoveDiscount();
            // The LED display shows the real price only when an LED port is configured.
            if (!TextUtils.isEmpty(GlobalSetting.Get().DeviceSetting.LedPort)) {
                LedUtils.Get().Show(DecimalUtils.Format(mOrder.getRealPrice()), ShowType.Total);
            }
            base.OnClosed(e);
        }

        public void OnPayItemSelected(PayItemModel payItem) {
            mSelectedIPayItem = payItem;
            var name = payItem.Name;
            // With auto erase on, selecting cash applies the erase and clears the input if it took
            // effect. For other methods, EraseOnlyCash removes an automatic "抹零" line unless a
            // cash payment already exists. Without EraseOnlyCash, the erase applies to any method.
            if (mCashierConfig.AutoEraseEnable) {
                if (name == "现金支付") {
                    if (AutoFraction(name)) {
                        crlInputBar.Clear();
                        RefreshUI();
                    }
                } else {
                    if(mCashierConfig.EraseOnlyCash) {
                        var payByName = mOrder!.GetPayByName("抹零");
                        if (payByName is { is_auto: true } && !mOrder.ContainPay("现金支付")) {
                            mOrder.RemovePay(payByName);
                            RefreshUI();
                        }
                    }else {
                        AutoFraction(name);
                        RefreshUI();
                    }
                }
            }

            // Scan and shopping-card pay start paying as soon as they are selected, without
            // waiting for a confirm.
            if (name.Equals("刷码支付") || name.Equals("购物卡支付")) {
                mEventBus.NotifyForOnClickPay();
            }
        }

        /// <summary>
        /// Returns whether PayBsProxy.AutoErase applied an erase to the order.
        /// </summary>
        private bool AutoFraction(string? payMethod = "") {
            var b = PayBsProxy.AutoErase(mOrder, payMethod);
            if (!b) return b;
            if (firstAutoErase) firstAutoErase = false;
            return b;
        }

        public void OnMemberLogin(Member member) {
            RefreshUI();
        }

        public void OnMemberLogout(Member member) {
            RefreshUI();
        }

        public void OnClickHangUp() {
            
        }

        public void GoToPay() {
            float unpaidPrice = mOrder!.getUnpaidPrice();
            // Fast path for a code caught before the window opened. The price is set to the unpaid
            // amount and scan pay is selected.
            if(mPayType.NotEmpty() && mPayCode.NotEmpty() && mPayType.Equals("刷码支付") && Utils.IsPayAuthCode(mPayCode)) {
                //设置用户要支付的价格
                crlInputBar.SetPrice(DecimalUtils.Format(unpaidPrice));
                LogHelper.Info("购物车界面快速刷码支付");
                //触发刷码支付
                PostDelay(() => {
                    if (isClosed) return;
                    if (mDialogMicroPay is {IsVisible: true} ) {
                        mDialogMicroPay?.OnGetCode(mPayCode, false);
                    }
                }, 400, true);
                //预约刷码支付
                crlPayListBar.SelectPayItemByName("刷码支付");
            }
        }

        public void WriteOffThis() {
            var fen = DecimalUtils.Format(mOrder!.getUnpaidPrice());
            // The scan dialog runs in query mode for the unpaid amount. A returned method is added
            // and passed straight to OnPayOnce, and null just refreshes the view.
            var dialog = new MicroPayDialog(fen, mOrder, this);
            dialog.SetQueryMode(true);
            dialog.SetListener(method => {
                RunOnUiThread(() => {
                    if (method != null) {
                        mOrderMng.AddPay(method);
                        OnPayOnce(method);
                    } else {
                        RefreshUI();
                    }
                });
            });
            dialog.ShowDialog();
        }
        public void OnClickPay() {
            float uallPaid = mOrder!.getUnpaidPrice(); //未付
            string cprice = crlInputBar.GetPrice();
            float iprice = DecimalUtils.Trim(cprice);//输入val
            // An already paid-up order with no payment running is finished when Eq() holds for the
            // entered price, instead of adding a payment.
            if (iprice.Eq() && mOrder.isPayup() && !mIsPaying) {
                mIsPaying = true;
                PreFinishOrder();
                return;
            }
            if (iprice <= 0) {
                Toast.Waring("金额有误", 2);
                return;
            }
            if (mSelectedIPayItem == null) return;
            var payItem = mSelectedIPayItem;
            var payMethod = payItem.Name;
            bool isCash = payMethod.Equals("现金支付");
            bool isMember = payMethod.Equals("余额支付");
            // Non-cash amounts within 0.1 of the unpaid amount, or above it, are snapped to it.
            // With 25.30 unpaid, both 25.25 and 30 become 25.30. Cash keeps an overpayment so
            // change can be given.
            if (!isCash && (Math.Abs(uallPaid - DecimalUtils.Trim(iprice, 2)) < 0.1 || iprice > uallPaid)) {
                iprice = uallPaid;
                //更新输入框的结算金额
                crlInputBar.SetPrice(DecimalUtils.Format(uallPaid));
            }
            if (isMember && Global.sOfflineMode) {
                Toast.WaringGlobal("当前为离线模式不允许使用会员支付", 2);
                return;
            }
            // Balance pay without a member starts member login. The login is accepted only while
            // the daily login count stays below the configured maximum.
            if (isMember && !mOrder.isLogined()) {
                ToastWaring("请先登录会员", 2);
                PayBsProxy.LoginMember(this, member => {
                    var maxLoginTimes = ShopConfigUtils.Get().GetMaxMemberLoginTimes();
                    if (maxLoginTimes.NotEmpty()) {
                        // With a maximum of "3", a member logged in 2 times is accepted. At 3, the
                        // password dialog is shown if a password is configured, and otherwise an
                        // alert.
                        if (DecimalUtils.ParseInt(maxLoginTimes) > member.getLoginTimes()) {
                            mOrder.LoginMember(member);
                            mEventBus.NotifyForMemberLogin(member);
                            RefreshUI();
                        } else {
                            //是否超出最高登录限制
                            var pswTips = ShopConfigUtils.Get().GetOverMemberLoginTimesPsw();
                            if (pswTips.NotEmpty()) {
                                var memberOverLoginTimesPswDialog = new MemberOverLoginTimesPswDialog(
                                        () => {
                                            mOrder.LoginMember(member);
                                            mEventBus.NotifyForMemberLogin(member);
                                            RefreshUI();
                                        }
                                    );
                                memberOverLoginTimesPswDialog.ShowDialog();
                            } else {
                                AlertDialog("超出会员当天登录限制最高次数");
                            }
                        }
                    } else {
                        mOrder.LoginMember(member);
                        mEventBus.NotifyForMemberLogin(member);
                        RefreshUI(); 
                    }
                });
                return;
            }

            if (isCash) {
                // With 87.50 unpaid and 100 entered, change is 12.50. It is stored as change_price
                // and the payment becomes 87.50. Change of 100 or more is rejected and the input
                // cleared.
                float change = iprice - uallPaid;
                if(change > 0) {
                    if (change >= 100) {
                        Toast.Waring("找零金额不能大于100", 2);
                        crlInputBar.Clear();
                        return;
                    }
                    iprice -= mOrder.change_price = change;
                }
            } else {
                mOrder.change_price = 0;
            }
            var leftUnpaid = DecimalUtils.Trim2decimal((double)(uallPaid - iprice));
            // Paying more than is owed is blocked for every method except scan pay. The PayMethod
            // keeps both the amount to charge and the amount originally typed.
            if (leftUnpaid < 0 && !payMethod.Equals("刷码支付")) {
                Toast.WaringGlobal("支付金额不能大于待付金额", 2);
            } else {
                var method = new PayMethod(payMethod, iprice, DecimalUtils.Trim(cprice, 2));
                PrePay(method);
            }
        }

        private void PrePay(PayMethod payMethod) {
            if (mIsPaying) {
                ToastWaring("正在支付中..", 2);
                return;
            }
            var s = payMethod.Name;
            var price = payMethod.price;
            var orderMember = mOrder.member;
            // Scan pay and shopping card hand off to their dialogs and return. Balance pay returns
            // for a missing login or, when WalletPayNoEnough is set, for an insufficient wallet.
            // Only the remaining cases reach PayTask.
            switch (s) {
                case "刷码支付": {
                    ShowMicroPayDialog();
                    return;
                }
                case "购物卡支付": {
                    PreShoppingCardPay(price);
                    return;
                }
                case "余额支付": {
                    if (!mOrder.isLogined()) {
                        crlPayInfoControl.OnClickMemberContainer();
                        return;
                    }
                    if (mOrder.isLogined() && DecimalUtils.Trim(orderMember!.wallet, 2) < price && GlobalSetting.Get().CashierSetting.WalletPayNoEnough) {
                        AlertDialog("会员余额不足是否前往充值", () => {
                            var cardNo = orderMember!.getCardNo();
                            var dialog = new MemberRechargeDialog(this, orderMember);
                            // Once the recharge dialog closes, the member is queried again so the
                            // new wallet balance is used and announced on the bus.
                            dialog.Closed += (sender, args) => {
                                TaskManager.Get().Enqueue(new QueryMemberTask(cardNo), result => {
                                    if (isClosed) return;
                                    if (result.IsSucceed) {
                                        mOrder.member = result.Data;
                                        mEventBus.NotifyForMemberLogin(result.Data);
                                    } else {
                                        ToastWaring(result.ErrMsg, 2);
                                    }

                                });
                            };
                            dialog.ShowDialog();
                        });
                        return;
                    }
                    break;
                }
            }
            // Set before queuing and cleared on failure. A success is reported through
            // NotifyForPayOnce, and OnPayOnce then either releases the flag or finishes the order.
            mIsPaying = true;
            var task = new PayTask(mOrder, payMethod) {
                ActionOnAddPay = p => {
                    mOrderMng.AddPay(p);
                    mEventBus.NotifyForPayOnce(p);
                }
            };
            task.SetDoneAction(res => {
                if (res.IsSucceed) {
                    var data = res.Data;
                    mOrderMng.AddPay(data);
                    mEventBus.NotifyForPayOnce(data);
                } else {
                    ToastWaring(res.ErrMsg, 2);
                    mIsPaying = false;
                }
            });
            TaskManager.Get().Enqueue(task);
        }
        
        private void ShowMicroPayDialog() {
            // The "请出示付款码" voice prompt plays only when no code came from the caller and
            // DirectPayAfterCaughtCode is on.
            if (mPayCode.IsEmpty() && DirectPayAfterCaughtCode) {
                TaskManager.Get().Add2Stack(new VoiceBroadcastTask("请出示付款码"));
            }
            // Only one scan dialog exists at a time; the previous one is closed first.
            mDialogMicroPay?.Close();
            mDialogMicroPay = new MicroPayDialog(
                crlInputBar.GetPrice(), 
                mOrder, 
                null) {
                ActionVerifyCoupon = method => {
                    // A coupon verified in the dialog is recorded and passed straight to OnPayOnce
                    // rather than through the bus.
                    RunOnUiThread(() => {
                        if (method == null) return;
                        mOrderMng.AddPay(method);
                        OnPayOnce(method);
                    });
                }
            };
            mDialogMicroPay.SetListener(method => {
                RunOnUiThread(() => {
                    // A payment goes through the bus so every subscriber updates. A null result
                    // only signals that the order data changed.
                    if (method != null) {
                        mOrderMng.AddPay(method);
                        mEventBus.NotifyForPayOnce(method);
                    } else {
                        mEventBus.NotifyForOrderDataChanged();
                    }
                });
            });
            mDialogMicroPay.ShowDialog();
        }

        //使用购物卡订单面额
        private void PreShoppingCardPay(float price) {
            // Shopping-card pay is refused in offline mode.
            if (Global.sOfflineMode) {
                Toast.WaringGlobal("当前为离线模式不允许使用购物卡支付", 2);
                return;
            }
            ShoppingCardPay?.Close();
            ShoppingCardPay = new ShoppingCardPayDialog(this, mOrder, price);
            ShoppingCardPay.SetListener(method => {
                mOrderMng.AddPay(method);
                OnPayOnce(method);
            });
            ShoppingCardPay.ShowDialog();
            // The dialog is modal, so this runs after it closes and resets the input to whatever
            // is still unpaid.
            this.crlInputBar.tvInputPrice.Text = DecimalUtils.Format(mOrder.getUnpaidPrice());
        }

        public void OnOrderDataChanged() {
            RefreshUI();
        }

        public void OnInputPriceChanged(string payMethod, string value) {
            
        }

        private void OnClickRemovePayMethod(object sender, MouseButtonEventArgs e) {
            // Finds the clicked row. Clicks outside any row are ignored.
            var item = ItemsControl.ContainerFromElement(lvPayList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null)return;
            var dataContext = item.DataContext;
            if (dataContext is PayMethod payMethod) {
                AlertDialog("确认移除" + payMethod.name + "吗?", () => {
                    // After removal the input is reset to the new unpaid amount, so the next
                    // payment defaults to the remaining balance.
                    PayBsProxy.RemovePayMethod(this, mOrder, payMethod);
                    crlInputBar.SetPrice(DecimalUtils.Format(mOrder!.getUnpaidPrice()));
                    RefreshUI();
                });
            }
            e.Handled = true;
        }
    }
}
