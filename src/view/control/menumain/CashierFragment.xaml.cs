/*
 * Runs the checkout page. Keys go first to an open overlay panel, then to the search picker, then
 * to the 散称 search box, and otherwise build the mInput buffer or fire the main hotkeys. Enter
 * sends the buffer to FindAndAdd: a pay code opens payment; otherwise a code lookup, then a
 * keyword search, then the not-found prompt, with each product found ending in AddProduct.
 * AddProduct applies the scale weight and the expiry check before OrderManager gets the line.
 * RefreshUI redraws the page from OrderManager, and order events post that redraw onto the UI
 * thread. Scale readings set mWeight and mIsSteady and are passed on to the open panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.@global;
using lorverel.hardware;
using lorverel.hardware.scale;
using lorverel.hardware.scale.aiscale;
using lorverel.hotkey;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.order.model.hanguporder;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.util;
using lorverel.view.control.keyboard;
using lorverel.view.control.menumain.mainwindow;
using lorverel.view.dialog;
using lorverel.view.dialog.InputDialog;
using lorverel.view.window;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 收银页：扫码/输入找商品加入购物车，显示购物车、合计与会员，快捷键操作，打开收款窗口
    /// </summary>
    public partial class CashierFragment : BaseUserControl, OrderEventWatcher
    {
        /// <summary>
        /// MainWindow clears this when it shows the cached page again.
        /// </summary>
        public bool IsFirstLoad = true;

        /// <summary>
        /// Called with ("订单详情", order number) to jump to the order in 报表.
        /// </summary>
        private readonly Action<string, string> mJumpAction;

        /// <summary>
        /// Shared manager from OrderManager.Get(), set in InitData; InitView and every cart action
        /// read it, so InitData must have run before any of them.
        /// </summary>
        private OrderManager mOrderMng;

        /// <summary>
        /// What the keys typed so far spell: a barcode, an item number or a search word.
        /// </summary>
        private string mInput = "";

        /// <summary>
        /// Last scale reading in grams, and whether the scale called it steady.
        /// </summary>
        private float mWeight = 0f;
        private bool mIsSteady = false;

        /// <summary>
        /// Copied from the device setting by LoadSetting. When true, the 散称 column stays open, its
        /// toggle button is hidden, and closing the AI column reopens it.
        /// </summary>
        private bool mIsFreshVersions;

        /// <summary>
        /// 散称商品 and AI recognition share the side column; only one shows at a time.
        /// </summary>
        private ProductCateInfoFragment mFragLoosePro;
        /// <summary>
        /// Created on the first ShowAIScale and reused afterwards, so its listener is attached
        /// once; it stays null until AI recognition has been shown.
        /// </summary>
        private AIScaleDiscernFragment mFragAIScale;

        /// <summary>
        /// Typed keys fill the 散称 search box instead of the cart input while its keyboard is on.
        /// </summary>
        private bool mInputToLooseSearch = false;

        /// <summary>
        /// The panel shown over the cart (line editor, codeless item, quick pay, finished order);
        /// null when none is open. Keys go to it while it is open.
        /// </summary>
        private UIElement mCurPop;

        /// <summary>
        /// jumpAction may be null; the finished-order summary then only closes itself when asked to
        /// jump.
        /// </summary>
        public CashierFragment(Action<string, string> jumpAction = null)
        {
            mJumpAction = jumpAction;
            InitializeComponent();
        }

        protected override void InitData()
        {
            mOrderMng = OrderManager.Get();
            // Registering as a watcher makes cart changes made outside this page reach
            // PostRefreshUI through the OrderEventWatcher methods at the end of the class.
            OrderEventBus.Get().Register(this);
        }

        protected override void InitView()
        {
            // MainWindow takes the page out of its container and puts it back when the menu is
            // switched, and every Unloaded marks it closed; showing it again opens it again.
            Loaded += (sender, args) => { isClosed = false; };

            // Binds the live list from OrderManager; RefreshUI binds it again and calls
            // Items.Refresh after each change.
            lvOrderPro.ItemsSource = mOrderMng.GetPros();
            lvOrderPro.MouseDoubleClick += (sender, args) =>
            {
                // Walks up from the clicked element to its ListViewItem, so a double-click on
                // empty space below the rows finds no item and opens no editor.
                var item = ItemsControl.ContainerFromElement(lvOrderPro, args.OriginalSource as DependencyObject) as ListViewItem;
                if (item?.DataContext is OrderPro pro) EditOrderPro(pro);
                args.Handled = true;
            };

            bdSearch.OnClickDown((sender, args) =>
            {
                OnEnterInput();
                args.Handled = true;
            });
            bdMember.OnClickDown((sender, args) =>
            {
                OnClickMemberContainer();
                args.Handled = true;
            });
            bdMemberBouns.OnClickDown((sender, args) =>
            {
                ChangeMemberBouns();
                args.Handled = true;
            });

            // An empty payType lets 收款 on an empty cart fall back to quick pay, while 刷码支付 opens
            // the pay window preset to scanning.
            btPay.Click += (sender, args) => { Pay(""); args.Handled = true; };
            btMicroPay.Click += (sender, args) => { Pay("刷码支付"); args.Handled = true; };
            btHangup.Click += (sender, args) => { Hangup(); args.Handled = true; };
            btClearOrder.Click += (sender, args) => { ClearOrder(); args.Handled = true; };
            btEditNum.Click += (sender, args) => { OnClickEditNum(); args.Handled = true; };
            btDeletePro.Click += (sender, args) => { OnClickDeletePro(); args.Handled = true; };
            btSetGift.Click += (sender, args) => { SetProIsGiftPro(); args.Handled = true; };
            btCodeless.Click += (sender, args) => { CreatCodeless(); args.Handled = true; };
            btLoosePro.Click += (sender, args) => { ToggleLoosePro(); args.Handled = true; };
            btAIScale.Click += (sender, args) => { ToggleAIScale(); args.Handled = true; };
            btOpenCashBox.Click += (sender, args) => { OpenCashBox(); args.Handled = true; };
            btPrintLastOrder.Click += (sender, args) => { PrintLastOrder(); args.Handled = true; };
            btWriteOff.Click += (sender, args) => { WriteOff(); args.Handled = true; };
            btConfirmPayOrder.Click += (sender, args) => { ConfirmPayOrder(); args.Handled = true; };
            btQuickPay.Click += (sender, args) => { ShowQuickPay(); args.Handled = true; };

            // LoadSetting also performs the first RefreshUI, so totals and member info are drawn
            // before the page is used.
            LoadSetting();
        }

        /// <summary>
        /// Reads the settings the page depends on: fresh edition (散称 column), AI recognition and
        /// the main hotkeys, which a settings page may have saved (and so detached) meanwhile.
        /// </summary>
        public void LoadSetting()
        {
            // LoadSetting is public and attaches the main hotkeys again on every call, so running
            // it after a settings change restores hotkey handling.
            MainShotCut.Get().Attach(this);
            mIsFreshVersions = GlobalSetting.Get().DeviceSetting.IsFreshVersions;
            btLoosePro.Visibility = mIsFreshVersions ? Visibility.Collapsed : Visibility.Visible;
            // The weight box shows only when a scale brand is configured.
            bdWeight.Visibility = string.IsNullOrEmpty(GlobalSetting.Get().DeviceSetting.ScaleBrand)
                ? Visibility.Collapsed : Visibility.Visible;

            // In the fresh edition the 散称 column is opened on every load; otherwise it is closed,
            // but only when it is the fragment currently in the side column.
            if (mIsFreshVersions)
            {
                ShowLoosePro();
            }
            else if (crlSideContainer.Children.Contains(mFragLoosePro))
            {
                HideSide();
            }

            // AI recognition shows only while it is switched on and its licence is active; the
            // recognition service is connected first (Init does nothing once it has succeeded).
            if (GlobalSetting.Get().AiSetting.SetOpenAI) AiScaleManager.Get().Init();
            // This runs after the 散称 step, and ShowSide replaces the side column's content. So in
            // the fresh edition with AI active, only the AI fragment remains, and closing it
            // brings 散称 back.
            if (GlobalSetting.Get().AiSetting.SetOpenAI && AiScaleManager.Get().IsAIActive())
                ShowAIScale();
            else if (mFragAIScale != null && crlSideContainer.Children.Contains(mFragAIScale))
                HideSide();

            // Redraws once after the settings have been applied.
            RefreshUI();
        }

        #region 按键

        /// <summary>
        /// Preview handler: decides which keys are consumed before ordinary key-down handling and
        /// which go to the hotkey manager.
        /// </summary>
        public void OnPreviewKeyDown(KeyEventArgs e)
        {
            // While an input method is composing, the real key is in ImeProcessedKey, so scanners
            // and typing keep working with an input method active.
            var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (mCurPop != null)
            {
                // HandlePopKey returns false only for the finished-order summary, which has just
                // closed; that key then carries on through the checks below.
                if (HandlePopKey(key))
                {
                    e.Handled = true;
                    return;
                }
            }

            // While the search list is open, hotkeys never fire. Keys the list does not use are
            // left unhandled, and the list has already closed itself.
            if (popSearch.IsOpen)
            {
                if (HandleSearchListKey(key)) e.Handled = true;
                return;
            }

            // While a code or word is being typed, letters and digits belong to it and do not
            // fire the hotkeys bound to them.
            if ((mInput.Length > 0 || mInputToLooseSearch) && KeyToText(key) != null)
                return;

            // Whatever is left is offered to the hotkey manager with the main hotkey set.
            HotKeyManager.Get().Handle(MainShotCut.Get(), e);
        }

        /// <summary>
        /// Typing path, using the same routing order as OnPreviewKeyDown. Text keys extend mInput,
        /// Back and Delete edit it, Enter submits it, and Up and Down move the cart selection; any
        /// other key is ignored.
        /// </summary>
        public void HandleKeyDown(Key key)
        {
            if (mCurPop != null && HandlePopKey(key)) return;
            // When the list passes a key on, for example a digit, it has closed, and the digit
            // starts new input below.
            if (popSearch.IsOpen && HandleSearchListKey(key)) return;

            // In 散称 typing mode every remaining key goes to that search box, including Up and
            // Down, which it ignores.
            if (mInputToLooseSearch && mFragLoosePro != null)
            {
                HandleLooseSearchKey(key);
                return;
            }

            var text = KeyToText(key);
            if (text != null)
            {
                // Item codes and barcodes are at most a few dozen characters long.
                if (mInput.Length < 64) mInput += text;
                // A 65th character is dropped, but the display is still refreshed.
                RefreshInput();
                return;
            }

            switch (key)
            {
                case Key.Back:
                    // Back on empty input changes nothing; Delete clears the whole input.
                    if (mInput.Length > 0) mInput = mInput.Substring(0, mInput.Length - 1);
                    RefreshInput();
                    break;
                case Key.Delete:
                    mInput = "";
                    RefreshInput();
                    break;
                case Key.Enter:
                    OnEnterInput();
                    break;
                case Key.Up:
                    MoveSelection(-1);
                    break;
                case Key.Down:
                    MoveSelection(1);
                    break;
            }
        }

        /// <summary>
        /// Digits, letters, dot and minus as typed; null for any other key.
        /// </summary>
        internal static string KeyToText(Key key)
        {
            // Ctrl and Alt combinations are commands, not typing.
            if ((System.Windows.Input.Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return null;
            // Top-row and numpad digits map by their offset from D0 or NumPad0; for example
            // NumPad7 minus NumPad0 is 7, giving "7".
            if (key >= Key.D0 && key <= Key.D9) return (key - Key.D0).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return (key - Key.NumPad0).ToString();
            if (key >= Key.A && key <= Key.Z)
            {
                // CapsLock XOR Shift: either one alone gives upper case, both together give lower
                // case, and neither gives lower case.
                var upper = System.Windows.Input.Keyboard.IsKeyToggled(Key.CapsLock) ^ ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                // Key.ToString gives the letter's name, such as "A", so the case is set explicitly
                // from the flag above.
                var letter = key.ToString();
                return upper ? letter.ToUpper() : letter.ToLower();
            }
            switch (key)
            {
                // Dot and minus are accepted from both the numpad and the main keyboard.
                case Key.Decimal:
                case Key.OemPeriod:
                    return ".";
                case Key.Subtract:
                case Key.OemMinus:
                    return "-";
            }
            // A null result tells callers the key is a command, not text.
            return null;
        }

        /// <summary>
        /// Keys for the open panel: digits, dot, backspace and Enter go to its number pad. The
        /// finished-order summary closes on any key, and the key then works as usual.
        /// </summary>
        private bool HandlePopKey(Key key)
        {
            // The summary closes on any key and the key is handled as usual, so scanning the next
            // item straight after payment closes the summary and starts new input.
            if (mCurPop is FinishOederInfoFragment)
            {
                ClosePop();
                return false;
            }

            // Panels that implement the keypad interface get "." as OnClickDot and digits as
            // OnClickNum; letters and minus fall through both branches and are dropped.
            if (mCurPop is IKeyboardEventListener listener)
            {
                var text = KeyToText(key);
                if (text != null)
                {
                    if (text.Equals(".")) listener.OnClickDot();
                    else if (char.IsDigit(text[0])) listener.OnClickNum(text);
                }
                else
                {
                    switch (key)
                    {
                        case Key.Back:
                            listener.OnClickBackspace();
                            break;
                        case Key.Enter:
                            listener.OnClickConfirm();
                            break;
                    }
                }
            }
            // true is returned even for panels without the interface and for unmapped keys, so
            // while any panel other than the summary is open, no key reaches the hotkeys or the
            // cart input.
            return true;
        }

        private bool HandleSearchListKey(Key key)
        {
            switch (key)
            {
                case Key.Up:
                    // Up stops at the first row and Down at the last: with 3 results, Down from
                    // index 2 stays at 2.
                    if (lbSearchResult.SelectedIndex > 0) lbSearchResult.SelectedIndex--;
                    lbSearchResult.ScrollIntoView(lbSearchResult.SelectedItem);
                    return true;
                case Key.Down:
                    if (lbSearchResult.SelectedIndex < lbSearchResult.Items.Count - 1) lbSearchResult.SelectedIndex++;
                    lbSearchResult.ScrollIntoView(lbSearchResult.SelectedItem);
                    return true;
                case Key.Enter:
                    // Enter with nothing selected only closes the list.
                    var product = lbSearchResult.SelectedItem as Product;
                    popSearch.IsOpen = false;
                    if (product != null) AddProduct(product);
                    return true;
                // Back and Delete close the list without touching mInput.
                case Key.Back:
                case Key.Delete:
                    popSearch.IsOpen = false;
                    return true;
            }
            // Any other key closes the list and goes on to the input.
            popSearch.IsOpen = false;
            return false;
        }

        private void HandleLooseSearchKey(Key key)
        {
            // Edits the 散称 fragment's search box directly; Enter searches its text through
            // SearchLooseInput.
            var tb = mFragLoosePro.GetSearchTextBox();
            var text = KeyToText(key);
            if (text != null)
            {
                // AppendText always adds at the end of the box, wherever the caret is.
                tb.AppendText(text);
                return;
            }
            switch (key)
            {
                case Key.Back:
                    if (tb.Text.Length > 0) tb.Text = tb.Text.Substring(0, tb.Text.Length - 1);
                    break;
                case Key.Delete:
                    tb.Clear();
                    break;
                case Key.Enter:
                    SearchLooseInput();
                    break;
            }
        }

        private void RefreshInput()
        {
            tbInput.Text = mInput;
            // The hint shows only while the input is empty.
            tbInputHint.Visibility = mInput.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MoveSelection(int step)
        {
            var count = lvOrderPro.Items.Count;
            if (count == 0) return;
            // SelectedIndex is -1 when nothing is selected, so Down picks row 0 (-1 + 1), and Up
            // is clamped from -2 to 0.
            var index = lvOrderPro.SelectedIndex + step;
            if (index < 0) index = 0;
            // Clamps to the last row, so Down on the last line keeps it selected.
            if (index >= count) index = count - 1;
            lvOrderPro.SelectedIndex = index;
            lvOrderPro.ScrollIntoView(lvOrderPro.SelectedItem);
        }

        #endregion

        #region 找商品、加入购物车

        private void OnEnterInput()
        {
            // The buffer is cleared before the asynchronous lookup starts, so the next scan can
            // begin while the lookup runs. Input that is empty or only whitespace does nothing.
            var code = mInput.Trim();
            mInput = "";
            RefreshInput();
            if (code.IsEmpty()) return;
            FindAndAdd(code);
        }

        /// <summary>
        /// A payment code scanned into a full cart pays at once; a code finds its product in the
        /// pool or on the server; anything else is searched as a word.
        /// </summary>
        private void FindAndAdd(string code)
        {
            // All three conditions are needed: a payment code, a non-empty cart and the autopay
            // setting. A payment code scanned into an empty cart goes on to the product lookup.
            if (Utils.IsPayAuthCode(code) && mOrderMng.GetPros().Count > 0 &&
                GlobalSetting.Get().CashierSetting.IsShoppingcartAutopay)
            {
                // Opens the pay window in 刷码支付 mode with the scanned code, and GoToPay runs once
                // its content has been rendered.
                OpenPayWindow("刷码支付", code, window => window.GoToPay());
                return;
            }

            ProPool.Get().FindProByCode(code, result =>
            {
                // Results are applied through RunOnUiThread because they change the cart and the
                // controls.
                RunOnUiThread(() =>
                {
                    // A failed lookup or a missing list leaves null, and null entries are filtered
                    // out, so the checks below see either a usable list or null.
                    var list = result.IsSucceed ? result.Data?.ProList?.Where(p => p != null).ToList() : null;
                    if (list != null && list.Count > 0)
                    {
                        // One match is added at once; several open the picker with the first row
                        // selected.
                        if (list.Count == 1) AddProduct(list[0]);
                        else ShowSearchResult(list);
                        return;
                    }

                    // A full barcode that is not found is not a search word.
                    if (IsBarcode(code))
                        OnProNotFound(code, result.ErrMsg);
                    else
                        SearchByKeyword(code, result.ErrMsg);
                });
            });
        }

        private static bool IsBarcode(string code)
        {
            // True only for at least 8 characters that are all digits: "12345678" passes,
            // "1234567" and "1234567A" do not.
            return code.Length >= 8 && code.All(char.IsDigit);
        }

        /// <summary>
        /// errMsg is the error from the code lookup, and it is still shown when the keyword search
        /// also finds nothing.
        /// </summary>
        private void SearchByKeyword(string keyword, string errMsg)
        {
            ProPool.Get().SearchProByKeyword(keyword, result =>
            {
                RunOnUiThread(() =>
                {
                    var list = result.IsSucceed ? result.Data?.ProList?.Where(p => p != null).ToList() : null;
                    if (list == null || list.Count == 0)
                    {
                        // OnProNotFound checks only that the text is all digits, not its length,
                        // so a short number such as "1234" that matches nothing can still be
                        // offered for quick creation.
                        OnProNotFound(keyword, errMsg);
                        return;
                    }
                    if (list.Count == 1) AddProduct(list[0]);
                    else ShowSearchResult(list);
                });
            });
        }

        /// <summary>
        /// An unknown barcode may be created on the spot when the setting allows it, the staff has
        /// the right to create products and the till is online.
        /// </summary>
        private void OnProNotFound(string code, string errMsg)
        {
            // Quick creation is offered only for all-digit codes, with the setting on and the till
            // online; in every other case a warning toast is shown.
            if (code.All(char.IsDigit) && GlobalSetting.Get().CashierSetting.OpenNewProductFastCreat && !Global.sOfflineMode)
            {
                AlertDialog($"未找到商品（{code}），是否快速新建该商品?", () =>
                {
                    // The staff right is checked only after the cashier has agreed to create the
                    // product.
                    if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_CREAT_PRODUCT))
                    {
                        Toast.WaringGlobal("没有新增商品的权限", 2);
                        return;
                    }
                    // ShowDialog blocks until the dialog closes, so the pool lookup below sees any
                    // product it saved.
                    new QuickCreatProductDialog(code, Window.GetWindow(this)).ShowDialog();
                    // The dialog stores a created product in the pool.
                    var product = ProPool.Get().GetProduct(code);
                    // If nothing was saved, nothing is added.
                    if (product != null) AddProduct(product);
                });
                return;
            }
            // The lookup's own error message is preferred over the generic text.
            Toast.WaringGlobal(errMsg.NotEmpty() ? errMsg : "未找到商品：" + code, 2);
        }

        private void ShowSearchResult(List<Product> list)
        {
            // The first row is preselected so that Enter adds it at once.
            lbSearchResult.ItemsSource = list;
            lbSearchResult.SelectedIndex = 0;
            popSearch.IsOpen = true;
        }

        private void OnClickSearchResult(object sender, MouseButtonEventArgs e)
        {
            // Uses the same container lookup as the cart list; a click outside any row adds
            // nothing but is still marked handled.
            var item = ItemsControl.ContainerFromElement(lbSearchResult, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is Product product)
            {
                popSearch.IsOpen = false;
                AddProduct(product);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Weighed goods take the steady scale weight in their own unit. Goods whose code carries
        /// the amount (is_loose) keep the quantity the code gives.
        /// </summary>
        private OrderPro AddProduct(Product product)
        {
            // Returns null whenever the product is rejected, so callers such as the AI 添加 action
            // skip their follow-up steps.
            if (product == null) return null;
            // Weighed means a weight unit and not is_loose; is_loose goods keep the quantity their
            // code gave.
            var isWeigh = !product.is_loose && ProductUtils.isUnitOfWeight(product.unit_name);
            if (isWeigh)
            {
                // A positive weight must be steady before it is used; a floating reading rejects
                // the product.
                if (mWeight > 0)
                {
                    if (!mIsSteady)
                    {
                        Toast.WaringGlobal("重量未稳定，请稍后", 2);
                        return null;
                    }
                    // Converts the gram reading into the product's own weight unit with
                    // getWeightByUnit, cuts it to 3 decimals and writes the result into num on the
                    // Product object passed in.
                    product.num = DecimalUtils.Format3(DecimalUtils.Trim(ProductUtils.getWeightByUnit(mWeight, product.unit_name), 3));
                }
                else if (!GlobalSetting.Get().CashierSetting.WeightProIsAllowNoNumAdd)
                {
                    Toast.WaringGlobal("请将商品放在秤上称重", 2);
                    return null;
                }
            }

            // Goods past their expiry date sell only with the shop's 售卖过期商品 authorisation.
            if (DateTime.TryParse(product.expire_date, out var expireDate) && expireDate.Date < DateTime.Today &&
                ShopConfigUtils.Get().IsAllowSalesExpiredPro().NotEmpty())
            {
                var isAllowed = false;
                var dialog = new BrushCardInputPswDialog("售卖过期商品", Window.GetWindow(this));
                // The callback sets the flag, and ShowDialog blocks, so the flag is read after the
                // dialog has closed; closing it without a correct password leaves false.
                dialog.SetListing(isRight => isAllowed = isRight);
                dialog.ShowDialog();
                if (!isAllowed) return null;
            }

            var pro = new OrderPro(product);
            // Scanning the same item again adds to its line when 叠加 is on; weighed lines always
            // stay apart.
            var merge = GlobalSetting.Get().CashierSetting.ShoppingCardProIsOverlay && !isWeigh && !product.is_loose;
            // With merge set, OrderManager may fold the new line into an existing equal line
            // instead of appending it.
            mOrderMng.addPro(pro, merge);
            RefreshUI();
            // A merged scan lands on the line it joined.
            var index = mOrderMng.GetPros().FindIndex(p => ReferenceEquals(p, pro) || p.Equals(pro));
            // If neither the new object nor an equal line is found, the last row is selected.
            lvOrderPro.SelectedIndex = index >= 0 ? index : lvOrderPro.Items.Count - 1;
            if (lvOrderPro.SelectedItem != null) lvOrderPro.ScrollIntoView(lvOrderPro.SelectedItem);
            // Returns the new OrderPro even when it was merged into another line.
            return pro;
        }

        private OrderPro GetSelectedPro()
        {
            // With no selection, the last cart line is used, so editing, deleting or gifting acts
            // on the latest item; an empty cart gives null.
            if (lvOrderPro.SelectedItem is OrderPro pro) return pro;
            var pros = mOrderMng.GetPros();
            return pros.Count > 0 ? pros[pros.Count - 1] : null;
        }

        #endregion

        #region 购物车操作

        /// <summary>
        /// A price change on a line needs the 单品议价 password when the shop sets one: by card,
        /// or typed in.
        /// </summary>
        private void EditOrderPro(OrderPro pro)
        {
            if (pro == null) return;
            // Card mode is checked first, then a typed password if one is set; with neither, the
            // editor opens at once. An empty type opens the editor in its general mode.
            if (ShopConfigUtils.Get().GetIsBargainingPswCard())
            {
                var dialog = new BrushCardInputPswDialog("单品议价", Window.GetWindow(this));
                dialog.SetListing(isRight =>
                {
                    if (isRight) ShowEditorPro(pro, "");
                });
                dialog.ShowDialog();
            }
            else if (ShopConfigUtils.Get().GetBargainingPassword().NotEmpty())
            {
                new OrderProBargainPswDialog(() => ShowEditorPro(pro, "")).ShowDialog();
            }
            else
            {
                ShowEditorPro(pro, "");
            }
        }

        private void ShowEditorPro(OrderPro pro, string type)
        {
            // The quantity is captured before editing so that a change can be reported with both
            // the old and the new value.
            var oldNum = pro.Num;
            var fragment = new EditorProFragment(pro, type);
            fragment.SetListener((close, orderPro) =>
            {
                ClosePop();
                // A null result means the editor was cancelled; the panel closes either way.
                if (orderPro == null) return;
                // A quantity change is reported on its own, then the edit as a whole, and only
                // then does OrderManager take the change.
                if (!oldNum.Equals(orderPro.Num)) Reporter.Get().modifyOrderProNum(orderPro, oldNum, orderPro.Num);
                Reporter.Get().editOrderPro(orderPro);
                mOrderMng.editPro(orderPro);
                RefreshUI();
            });
            ShowPop(fragment);
        }

        public void OnClickEditNum()
        {
            var pro = GetSelectedPro();
            if (pro == null)
            {
                Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // Opens the same editor in 数量 mode without the bargaining password that EditOrderPro
            // asks for.
            ShowEditorPro(pro, "数量");
        }

        public void OnClickDeletePro()
        {
            var pro = GetSelectedPro();
            if (pro == null)
            {
                Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // The line is reported and removed only after the password check succeeds.
            CheckCartPsw(() =>
            {
                Reporter.Get().delOrderPro(pro);
                mOrderMng.delPro(pro);
                RefreshUI();
            });
        }

        public void ClearOrder()
        {
            if (mOrderMng.GetPros().Count == 0)
            {
                Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // The cashier confirms first and the password is asked second; cancelling either
            // leaves the cart unchanged.
            AlertDialog("是否清空购物车?", () =>
            {
                CheckCartPsw(() =>
                {
                    // The order is taken before Clear so that the report and the manual-clear
                    // event both receive the filled order.
                    var order = mOrderMng.GetOrder();
                    Reporter.Get().clearOrder(order);
                    OrderEventBus.Get().NotifyForManualClear(order);
                    mOrderMng.Clear();
                    RefreshUI();
                });
            });
        }

        /// <summary>
        /// Deleting lines and clearing the cart ask for the 操作购物车 password the same way the
        /// hang-up list does: typed in when one is set, else by card.
        /// </summary>
        private void CheckCartPsw(Action ok)
        {
            // In typed-password mode, a shop with no cart password runs the action at once;
            // otherwise a card dialog with an empty title is used.
            if (ShopConfigUtils.Get().GetIsHandInputPsw())
            {
                if (!ShopConfigUtils.Get().EditShoppingCartPsw().Equals(""))
                    new ClearOrDeleteDialog(ok).ShowDialog();
                else
                    ok();
            }
            else
            {
                var dialog = new BrushCardInputPswDialog("", Window.GetWindow(this));
                dialog.SetListing(isRight =>
                {
                    if (isRight) ok();
                });
                dialog.ShowDialog();
            }
        }

        public void SetProIsGiftPro()
        {
            var pro = GetSelectedPro();
            if (pro == null)
            {
                Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // Refund lines are ignored without any message.
            if (pro.IsRefundPro) return;
            if (pro.IsGift)
            {
                Toast.WaringGlobal("该商品已是赠品", 2);
                return;
            }

            // Marks the line as a 普通赠送 gift, reports it with name, barcode and quantity, and saves
            // it through OrderManager.
            Action setGift = () =>
            {
                pro.IsGift = true;
                pro.GiftFrom = "普通赠送";
                Reporter.Get().SetProAsGift($"设为赠品，商品{pro.Name}，条码：{pro.Barcode}，数量{pro.Num}");
                mOrderMng.editPro(pro);
                RefreshUI();
            };
            // Staff holding the 赠品 right set the gift directly; others go through the
            // right-request dialog, which runs setGift from its listener.
            if (AuthManager.Get().able("赠品", false))
            {
                setGift();
            }
            else
            {
                var dialog = new ApplyForRightDialog("赠品", null);
                dialog.SetListener(param => setGift());
                dialog.ShowDialog();
            }
        }

        public void CreatCodeless()
        {
            // The codeless item panel adds its product as a new line, never merged, and selects it
            // as the last row.
            var fragment = new CodelessProDialogFragment();
            fragment.SetListener((close, product) =>
            {
                ClosePop();
                if (product == null) return;
                mOrderMng.addPro(new OrderPro(product), false);
                RefreshUI();
                lvOrderPro.SelectedIndex = lvOrderPro.Items.Count - 1;
            });
            ShowPop(fragment);
            // The panel is given the current reading and the steady state at once; after that it
            // receives readings only through OnGet, OnKeep and OnFloating.
            if (mWeight > 0) fragment.OnGet(mWeight);
            if (mIsSteady) fragment.OnKeep();
        }

        #endregion

        #region 会员

        public void OnClickMemberContainer()
        {
            var order = mOrderMng.GetOrder();
            // The member box toggles: a logged-in member is logged out after confirmation,
            // otherwise the login dialog opens.
            if (order.isLogined())
            {
                AlertDialog("是否退出当前会员?", () =>
                {
                    order.LogoutMenber();
                    RefreshUI();
                });
            }
            else
            {
                // The callback logs the chosen member into the current order and redraws the page.
                PayBsProxy.LoginMember(Window.GetWindow(this), member =>
                {
                    order.LoginMember(member);
                    RefreshUI();
                });
            }
        }

        /// <summary>
        /// 修改会员积分, for the member logged in on the order and staff with that right.
        /// </summary>
        private void ChangeMemberBouns()
        {
            var member = mOrderMng.GetOrder().member;
            // Without a member there is nothing to change; the button for this shows only while a
            // member is logged in, as RefreshUI sets.
            if (member == null) return;
            if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_ALTER_BOUNS))
            {
                Toast.WaringGlobal("没有修改会员积分的权限", 2);
                return;
            }
            new ChangeMemberBounsDialog(Window.GetWindow(this), member).ShowDialog();
        }

        #endregion

        #region 收款

        public void Pay(string payType)
        {
            // Ignored while a panel is open.
            if (mCurPop != null) return;
            if (mOrderMng.GetPros().Count == 0)
            {
                // With nothing in the cart, 收款 books an amount without goods.
                if (payType.IsEmpty()) ShowQuickPay();
                else Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // Opens the pay window with no preset code.
            OpenPayWindow(payType, "");
        }

        private void OpenPayWindow(string payType, string payCode, Action<PayWindow> onShown = null)
        {
            // The window is modal and owned by this page's window; a finished payment comes back
            // through OnOrderFinished.
            var window = new PayWindow(payType, payCode, Window.GetWindow(this))
            {
                FinishOrderAction = OnOrderFinished
            };
            if (onShown != null)
            {
                // The handler removes itself, so onShown runs once, after the first render; it is
                // used for GoToPay with a scanned code and for WriteOffThis.
                EventHandler shown = null;
                shown = (sender, args) =>
                {
                    window.ContentRendered -= shown;
                    onShown(window);
                };
                window.ContentRendered += shown;
            }
            window.ShowDialog();
            // Redraws after the window closes, whether or not payment finished.
            RefreshUI();
        }

        private void ShowQuickPay()
        {
            if (mCurPop != null) return;
            // Quick pay is only for an empty cart; with goods in the cart the normal pay window is
            // used.
            if (mOrderMng.GetPros().Count > 0)
            {
                Toast.WaringGlobal("购物车已有商品，请直接收款", 2);
                return;
            }
            var fragment = new QuickPayOrderRragment();
            fragment.Action = (isFinish, order) =>
            {
                ClosePop();
                // Only a finished quick-pay order opens the summary; a cancelled one just closes
                // the panel.
                if (isFinish) OnOrderFinished(order);
            };
            ShowPop(fragment);
        }

        /// <summary>
        /// Shows the finished order's summary unless the setting closes it straight away.
        /// </summary>
        private void OnOrderFinished(Order order)
        {
            // Marshalled to the UI thread because it touches controls and the panel container.
            RunOnUiThread(() =>
            {
                RefreshUI();
                // A null order, or the setting that closes the summary at once, leaves only the
                // redraw.
                if (order == null || GlobalSetting.Get().CashierSetting.OrderFinishCloseDetial) return;
                var fragment = new FinishOederInfoFragment(order, (type, no) =>
                {
                    ClosePop();
                    mJumpAction?.Invoke(type, no);
                });
                // The summary closing itself closes the panel only if it is still the current one,
                // so a panel that has replaced it is left open.
                fragment.IsCloseInterface = b =>
                {
                    if (mCurPop == fragment) ClosePop();
                };
                ShowPop(fragment);
            });
        }

        /// <summary>
        /// 核销: records a payment the customer already made, in the pay window's query mode.
        /// </summary>
        public void WriteOff()
        {
            if (mCurPop != null) return;
            if (mOrderMng.GetPros().Count == 0)
            {
                Toast.WaringGlobal("购物车没有商品", 2);
                return;
            }
            // Needs goods in the cart, then opens the pay window and switches it to WriteOffThis
            // after the first render.
            OpenPayWindow("", "", window => window.WriteOffThis());
        }

        /// <summary>
        /// Orders that wait for the customer's payment.
        /// </summary>
        public void ConfirmPayOrder()
        {
            // Opens regardless of the cart's contents.
            new WaitGatheringOrderDialog(Window.GetWindow(this)).ShowDialog();
        }

        #endregion

        #region 挂单

        /// <summary>
        /// A full cart is hung up; an empty one opens the hung-up orders to fetch one back.
        /// </summary>
        public void Hangup()
        {
            if (mCurPop != null) return;
            var order = mOrderMng.GetOrder();
            // With an empty cart there is nothing to hang up, so the list of hung-up orders opens
            // instead.
            if (mOrderMng.GetPros().Count == 0)
            {
                if (HangupOrderManager.Get().getSize() == 0)
                {
                    Toast.WaringGlobal("没有挂起的订单", 2);
                    return;
                }
                var dialog = new HangupOrderListDialog(Window.GetWindow(this))
                {
                    ActionFetch = FetchHangupOrder
                };
                dialog.ShowDialog();
                return;
            }

            // A parsed limit of 0 or less means no limit; with a limit of 5 and 5 orders already
            // hung up, the new one is refused.
            var maxCount = DecimalUtils.ParseInt(ShopConfigUtils.Get().GetMaxHangupCount());
            if (maxCount > 0 && HangupOrderManager.Get().getSize() >= maxCount)
            {
                Toast.WaringGlobal($"挂单数量已达上限{maxCount}笔", 2);
                return;
            }
            // The order is handed to HangupOrderManager before the cart is cleared.
            HangupOrderManager.Get().hangUp(order);
            mOrderMng.Clear();
            RefreshUI();
            Toast.SuccessGlobal("挂单成功", 2);
        }

        private void FetchHangupOrder(HangupOrder hangupOrder)
        {
            // A null entry or one without lines changes nothing.
            if (hangupOrder?.pro_list == null || hangupOrder.pro_list.Count == 0) return;
            // A fetched order goes back into the cart that was empty when the list was opened.
            foreach (var pro in hangupOrder.pro_list)
            {
                // Lines are added without merging, so they come back exactly as they were hung up.
                mOrderMng.addPro(pro, false);
            }
            // A member stored with the order is logged in again.
            if (hangupOrder.member != null) mOrderMng.GetOrder().LoginMember(hangupOrder.member);
            RefreshUI();
        }

        #endregion

        #region 其他快捷键

        public void OpenCashBox()
        {
            // Only staff with the open-cash-box right can open it, and each manual opening is
            // reported.
            if (ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_OPEN_CASHBOX))
            {
                CashBoxUtils.OpenCashBox();
                Reporter.Get().openCashBoxManual();
            }
            else
            {
                Toast.WaringGlobal("没有主动开钱箱的权限", 2);
            }
        }

        /// <summary>
        /// Reprints the receipt of the last finished order, like the finished-order summary does.
        /// </summary>
        public void PrintLastOrder()
        {
            var lastOrderModel = Global.sLastOrderModel;
            // Needs a last finished order that has print data.
            if (lastOrderModel == null || lastOrderModel.print_data.IsEmpty())
            {
                Toast.WaringGlobal("没有可打印的订单", 2);
                return;
            }
            // The task type string depends on whether a PrintType above 0 is set.
            var type = GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "PrintLastOrderlpt" : "lpt";
            // The reprint is queued through TaskManager rather than printed here, and mIsReprint
            // marks it as a reprint.
            TaskManager.Get().Add2Stack(new PrintTicketByPrintDataTask(lastOrderModel.print_data)
                { mIsReprint = true }, type, 50);
        }

        #endregion

        #region 散称商品、AI识别

        private void ToggleLoosePro()
        {
            // Hides the column only when 散称 is both in it and visible; in any other case the
            // column is shown.
            if (mFragLoosePro != null && crlSideContainer.Children.Contains(mFragLoosePro) &&
                crlSideContainer.Visibility == Visibility.Visible)
                HideSide();
            else
                ShowLoosePro();
        }

        private void ShowLoosePro()
        {
            // The fragment and its listeners are created once; later calls call Loading on it
            // again before showing it.
            if (mFragLoosePro == null)
            {
                mFragLoosePro = new ProductCateInfoFragment();
                mFragLoosePro.SetListerent(noCodePro =>
                {
                    // Looks the item up by product id in the pool first and falls back to its
                    // barcode; if both fail, a toast names the item.
                    var product = ProPool.Get().GetProByProId(noCodePro.proid)?.Copy() ??
                                  ProPool.Get().GetProduct(noCodePro.bar_code);
                    if (product == null)
                    {
                        Toast.WaringGlobal("未找到商品：" + noCodePro.name, 2);
                        return;
                    }
                    AddProduct(product);
                });
                mFragLoosePro.SetOperaListerent(opera =>
                {
                    switch (opera)
                    {
                        case "键盘":
                            // 键盘 toggles whether typed keys fill the search box instead of the
                            // cart input, and 关闭 always stops that.
                            mInputToLooseSearch = !mInputToLooseSearch;
                            break;
                        case "搜索":
                            SearchLooseInput();
                            break;
                        case "退格":
                            var tb = mFragLoosePro.GetSearchTextBox();
                            // The on-screen backspace removes the last character of the search
                            // box.
                            if (tb.Text.Length > 0) tb.Text = tb.Text.Substring(0, tb.Text.Length - 1);
                            break;
                        case "关闭":
                            mInputToLooseSearch = false;
                            break;
                    }
                });
            }
            else
            {
                mFragLoosePro.Loading();
            }
            ShowSide(mFragLoosePro);
        }

        private void SearchLooseInput()
        {
            // The box is cleared and its text goes through FindAndAdd, so payment codes, item
            // codes and keywords all work here as they do in the cart input.
            var tb = mFragLoosePro.GetSearchTextBox();
            var text = tb.Text.Trim();
            tb.Clear();
            if (text.NotEmpty()) FindAndAdd(text);
        }

        private void ToggleAIScale()
        {
            // A visible AI column closes; otherwise the setting and the licence are checked before
            // it opens.
            if (mFragAIScale != null && crlSideContainer.Children.Contains(mFragAIScale) &&
                crlSideContainer.Visibility == Visibility.Visible)
            {
                HideSide();
                return;
            }
            if (!GlobalSetting.Get().AiSetting.SetOpenAI)
            {
                Toast.WaringGlobal("请先在设置中开启AI电子秤", 2);
                return;
            }
            if (!AiScaleManager.Get().IsAIActive())
            {
                Toast.WaringGlobal("AI识别服务未激活", 2);
                return;
            }
            ShowAIScale();
        }

        private void ShowAIScale()
        {
            if (mFragAIScale == null)
            {
                mFragAIScale = new AIScaleDiscernFragment();
                mFragAIScale.SetListerent((type, product) =>
                {
                    switch (type)
                    {
                        case "关闭":
                            HideSide();
                            // After closing, the fresh edition gets its 散称 column back.
                            if (mIsFreshVersions) ShowLoosePro();
                            break;
                        case "置零":
                            // 置零 zeroes the scale.
                            ScaleManager.Get().Zero();
                            break;
                        case "添加":
                            // A rejected product, for example on an unsteady weight, skips the
                            // learning step and the voice announcement.
                            var pro = AddProduct(product);
                            if (pro == null) break;
                            // The pick teaches the recognition what was on the scale.
                            AiScaleManager.Get().AILearn(Global.aiRequestId, pro);
                            // When the setting is on, the product's name is spoken through a
                            // queued voice task.
                            if (GlobalSetting.Get().AiSetting.IsReportAIProName)
                                TaskManager.Get().Add2Stack(new VoiceBroadcastTask(pro.Name));
                            break;
                    }
                });
            }
            ShowSide(mFragAIScale);
        }

        private void ShowSide(UIElement fragment)
        {
            // Replaces whatever fragment was in the column, so only one side fragment exists at a
            // time; re-showing the same one keeps it.
            if (!crlSideContainer.Children.Contains(fragment))
            {
                crlSideContainer.Children.Clear();
                crlSideContainer.Children.Add(fragment);
            }
            crlSideContainer.Visibility = Visibility.Visible;
        }

        private void HideSide()
        {
            // Hiding the column also ends 散称 typing mode, so keys return to the cart input.
            crlSideContainer.Children.Clear();
            crlSideContainer.Visibility = Visibility.Collapsed;
            mInputToLooseSearch = false;
        }

        #endregion

        #region 弹出面板

        private void ShowPop(UIElement fragment)
        {
            // Only one panel exists at a time: the previous one and the search list are closed
            // first.
            ClosePop();
            popSearch.IsOpen = false;
            crlPopContainer.Children.Add(fragment);
            crlPopContainer.Visibility = Visibility.Visible;
            mCurPop = fragment;
        }

        private void ClosePop()
        {
            // The summary's timer is stopped before the panel is removed.
            if (mCurPop is FinishOederInfoFragment finish) finish.mTimer?.Stop();
            crlPopContainer.Children.Clear();
            crlPopContainer.Visibility = Visibility.Collapsed;
            mCurPop = null;
        }

        #endregion

        #region 电子秤

        /// <summary>
        /// Writes to controls directly, unlike OnKeep and OnFloating, so it must be called on the
        /// UI thread. It does not change mIsSteady.
        /// </summary>
        public void OnGet(float weight)
        {
            mWeight = weight;
            // The weight arrives in grams: 1250 g shows as 1.25 kg to three decimals.
            tbWeight.Text = (weight / 1000f).Format3() + "kg";
            // 客显：重量，及选中的称重商品的单价、总价
            var pro = GetSelectedPro();
            // The unit price is 0 unless the selected line, or the last line when nothing is
            // selected, uses a weight unit.
            var price = pro != null && pro.UnitName.isUnitOfWeight() ? pro.Price : 0f;
            // The total is the unit price times the weight converted into that line's unit.
            ViceScreenManager.Get().ShowOrderPro(price.Format(), (price * weight.getWeightByUnit(pro?.UnitName)).Format(), tbWeight.Text);
            // Only the quantity editor and the codeless panel use live weight.
            switch (mCurPop)
            {
                case EditorProFragment editor:
                    editor.OnGet(weight);
                    break;
                case CodelessProDialogFragment codeless:
                    codeless.OnGet(weight);
                    break;
            }
            // The AI fragment gets readings only while it is in the side column.
            if (mFragAIScale != null && crlSideContainer.Children.Contains(mFragAIScale))
                mFragAIScale.OnGet(weight);
        }

        /// <summary>
        /// Steady and floating readings come on the scale's thread.
        /// </summary>
        public void OnKeep(float weight)
        {
            RunOnUiThread(() =>
            {
                // A steady reading also updates the stored weight, which AddProduct then uses.
                mIsSteady = true;
                mWeight = weight;
                ViceScreenManager.Get().ShowScaleStatus(1);
                switch (mCurPop)
                {
                    case EditorProFragment editor:
                        editor.OnKeep();
                        break;
                    case CodelessProDialogFragment codeless:
                        codeless.OnKeep();
                        break;
                }
            });
        }

        public void OnFloating()
        {
            RunOnUiThread(() =>
            {
                // Floating makes AddProduct reject weighed goods until the next steady reading.
                mIsSteady = false;
                ViceScreenManager.Get().ShowScaleStatus(0);
                switch (mCurPop)
                {
                    case EditorProFragment editor:
                        editor.OnFloating();
                        break;
                    case CodelessProDialogFragment codeless:
                        codeless.OnFloating();
                        break;
                }
            });
        }

        #endregion

        #region 界面刷新

        private void RefreshUI()
        {
            var order = mOrderMng.GetOrder();
            // Binds the list again and refreshes it so that line edits made in place show.
            lvOrderPro.ItemsSource = mOrderMng.GetPros();
            lvOrderPro.Items.Refresh();
            // Count, total, discount and unpaid amount all come from the current order.
            tbProCount.Text = order.getOrderCount().ToString();
            tbTotalPrice.Text = order.getTotalPrice().Format();
            tbDiscountPrice.Text = order.getDiscountsPrice().Format();
            tbRealPrice.Text = order.getUnpaidPrice().Format();

            if (order.isLogined())
            {
                var member = order.member;
                var tel = member.tel ?? "";
                // 11-digit numbers show the first 3 and last 4 digits.
                if (tel.Length >= 11) tel = tel.Substring(0, 3) + "****" + tel.Substring(7, 4);
                tbMemberInfo.Text = $"会员：{member.name} {tel}";
                // The points button shows only while a member is logged in.
                tbMemberWallet.Text = $"余额:{member.wallet} 积分:{member.bonus}";
                bdMemberBouns.Visibility = Visibility.Visible;
            }
            else
            {
                tbMemberInfo.Text = "会员登录(M)";
                bdMemberBouns.Visibility = Visibility.Collapsed;
            }
            // The customer display mirrors the order on every redraw.
            ViceScreenManager.Get().ShowOrder(order);
        }

        private void PostRefreshUI()
        {
            // Events that arrive while the page is unloaded are dropped; Loaded clears the flag
            // again.
            if (isClosed) return;
            RunOnUiThread(RefreshUI);
        }

        /// <summary>
        /// Every cart-changing order event redraws the page through PostRefreshUI; OnPreFinish,
        /// OnPayError and OnUnregister leave it unchanged.
        /// </summary>
        public void OnMemberLogin(Member member) => PostRefreshUI();
        public void OnMemberLogout(Member member) => PostRefreshUI();
        public void OnAddedPro(OrderPro pro) => PostRefreshUI();
        public void OnDelPro(OrderPro pro) => PostRefreshUI();
        public void OnEditPro(OrderPro pro) => PostRefreshUI();
        public void OnAddPayMethod(PayMethod payMethod) => PostRefreshUI();
        public void OnOrderDataChanged() => PostRefreshUI();

        public void OnPreFinish(Order order)
        {
        }

        public void OnFinish(Order order) => PostRefreshUI();
        public void OnClear(Order order) => PostRefreshUI();
        public void OnManualClear(Order order) => PostRefreshUI();

        public void OnPayError(PayMethod payMethod, string msg)
        {
        }

        public void OnUnregister(OrderEventWatcher watcher)
        {
        }

        #endregion
    }
}
