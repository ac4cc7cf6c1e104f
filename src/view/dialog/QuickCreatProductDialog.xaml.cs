/*
 * Creates a product record quickly from a scanned barcode. On start it queries a product template
 * by barcode to prefill the name, prices and category, and separately asks for a suggested selling
 * price. GotFocus handlers record the active field in mCurTextBox, which the keypad methods and
 * the Up/Down hotkeys then act on. Confirm validates the form, posts the product as JSON and, on
 * success, fetches the new product by barcode to store it in ProPool, then schedules the window to
 * close.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RestSharp;
using lorverel.hotkey;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.runnable;
using lorverel.net.Result;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog
{
    public partial class QuickCreatProductDialog : BaseDialog, IKeyboardEventListener
    {
        /// <summary>
        /// The last focused field, set in OnGetFocus. It stays null until a field is focused, so
        /// the keypad and arrow handlers do nothing before then.
        /// </summary>
        private Control mCurTextBox;
        /// <summary>
        /// Filled either by the template lookup or by the category picker; while it is null,
        /// category_id is sent empty.
        /// </summary>
        private Cate ProCate = null;
        private string mCode;
        /// <summary>
        /// Replaced by the template object whenever the barcode lookup returns one.
        /// </summary>
        private GetQuickCreatProList mGetQuickCreatProList;
        public QuickCreatProductDialog(string code = "", Window owner = null) : base(owner)
        {
            mCode = code;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // The flag starts false and is set true when a key is pressed in the selling price,
            // purchase price or stock field; it is passed on to HotKeyManager.Handle.
            enableHotKeyFuse = false;
            mGetQuickCreatProList = new GetQuickCreatProList();
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("清空");
            var map = new Map<Key, Action>();
            // REPLACE lets these actions override any action already stored for Up or Down.
            map.Put(Key.Up, OnUp, KeyAlreadyExistAction.REPLACE);
            map.Put(Key.Down, OnDown, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, map);
            tbProBoard.Text = mCode;
            // An empty code makes SelectProductByCode return at once, leaving the form blank.
            SelectProductByCode(mCode);
        }

        protected override void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });

            /*点击分类*/
            gSelectClassify.OnClickDown((sender, args) =>
            {
                SelectProClass();
                args.Handled = true;
            });


            tbProBoard.GotFocus += OnGetFocus;
            tbProName.GotFocus += OnGetFocus;
            tbProSellingPrice.GotFocus += OnGetFocus;
            // Only the two price fields get the LostFocus check against the 10000 limit.
            tbProSellingPrice.LostFocus += OnLostFocus;
            tbProPurchasePrice.LostFocus += OnLostFocus;
            tbProPurchasePrice.GotFocus += OnGetFocus;
            tbProRepertory.GotFocus += OnGetFocus;

            // PreviewKeyDown hands keys to HotKeyManager so the registered Up/Down actions move
            // between fields; the barcode field has no such hook here.
            tbProName.PreviewKeyDown += EditTextOnPreviewKeyDown;
            tbProSellingPrice.PreviewKeyDown += (sender, args) =>
            {
                enableHotKeyFuse = true;
                EditTextOnPreviewKeyDown(sender, args);
            };
            tbProPurchasePrice.PreviewKeyDown += (sender, args) =>
            {
                enableHotKeyFuse = true;
                EditTextOnPreviewKeyDown(sender, args);
            };
            tbProRepertory.PreviewKeyDown += (sender, args) =>
            {
                enableHotKeyFuse = true;
                EditTextOnPreviewKeyDown(sender, args);
            };
        }

        private void OnEnter()
        {
            // Barcode, name and selling price are required, while purchase price and stock may be
            // left empty.
            if (tbProBoard.Text.IsEmpty() || tbProName.Text.IsEmpty() || tbProSellingPrice.Text.IsEmpty())
            {
                ToastWaring("商品名称或售价不能为空");
                return;
            }

            if (!Regex.IsMatch(tbProBoard.Text, "^\\d+$") || tbProBoard.Text.Contains("."))
            {
                ToastWaring("商品条码只能为数字");
                return;
            }
            if (tbProSellingPrice.Text.NotEmpty())
            {
                // The listed spellings of zero are accepted outright. Any other text whose Trim(2)
                // value is 0 or below is rejected, for example "-5".
                if (!tbProSellingPrice.Text.EqualsAnyOne("0", "0.0", "0.00", "00.00", "00", "000", "0.000", "00.000", "0.") && tbProSellingPrice.Text.Trim(2) <= 0)
                {
                    ToastWaring("商品售价有误，请重新填写");
                    return;
                }

                // The limit is inclusive: "10000" passes and "12000" is rejected. The purchase
                // price check below works the same way.
                if (tbProSellingPrice.Text.Trim(2) > 10000)
                {
                    ToastWaring("商品售价输入过大，请重新填写");
                    return;
                }
            }

            if (tbProPurchasePrice.Text.NotEmpty())
            {
                if (!tbProPurchasePrice.Text.EqualsAnyOne("0", "0.0", "0.00", "00.00", "00", "000", "0.000", "00.000", "0.") && tbProPurchasePrice.Text.Trim(2) <= 0)
                {
                    ToastWaring("进货价有误，请重新填写");
                    return;
                }

                if (tbProPurchasePrice.Text.Trim(2) > 10000)
                {
                    ToastWaring("商品进价输入过大，请重新填写");
                    return;
                }
            }

            if (tbProRepertory.Text.NotEmpty())
            {
                // Stock uses the same zero and non-positive rule but has no upper limit.
                if (!tbProRepertory.Text.EqualsAnyOne("0", "0.0", "0.00", "00.00", "00", "000", "0.000", "00.000", "0.") && tbProRepertory.Text.Trim(2) <= 0)
                {
                    ToastWaring("初始库存有误，请重新填写");
                    return;
                }
            }
            
            // 条码
            string barCode = tbProBoard.Text;
            // 商品名称
            string proName = tbProName.Text;
            // 分类ID
            string categoryId = ProCate != null ? ProCate.id : "";
            // 供应商ID
            string supplierId = "";
            // 售价
            string sell_price = tbProSellingPrice.Text;
            // 成本价
            string cost_price = tbProPurchasePrice.Text.NotEmpty() ? tbProPurchasePrice.Text.Format() : "";
            // 初始库存
            string inventory_num = tbProRepertory.Text;

            JsonObject jsonObject = new()
            {
                ["bar_code"] = barCode,
                ["name"] = proName,
                ["supplier_id"] = supplierId,
                ["category_id"] = categoryId,
                ["price"] = sell_price,
                ["cost_price"] = cost_price,
                ["inventory_num"] = inventory_num
            };

            // The whole product object travels as one JSON string in the single "data" parameter.
            string jsonParams = jsonObject.ToString();

            ParamsMap vipMap = new ParamsMap().Put("data",jsonParams);
            HttpRequester.Post<BaseResult>(ApiClient.INIT_PRODUCT_FROM_CASHIER, vipMap,
                data =>
                {
                    if (isClosed) return;
                    if (data.IsSucceed())
                    {
                        ToastSuccess("快速建档成功");
                        //保存商品到本地数据
                        SaveProInLocation(barCode);
                        // SaveProInLocation finishes its blocking request before the close is
                        // scheduled, and the close then follows 3000 ms later rather than at once.
                        PostDelay(Close, 3000, true);
                    }
                    else
                    {
                        ToastWaring(data.getErrMsg());
                    }
                }, 
                msg =>
                {
                    if (isClosed) return;
                    ToastWaring(msg);
                }
                );
        }

        /// <summary>
        /// Focus moves down in the fixed order barcode, name, selling price, purchase price, stock;
        /// at stock it stops rather than wrapping, and OnUp walks the same order back to barcode.
        /// </summary>
        private void OnDown()
        {
            if (mCurTextBox == null) return;

            if (mCurTextBox == tbProBoard)
            {
                tbProName.Focus();
            }
            else if (mCurTextBox == tbProName)
            {
                tbProSellingPrice.Focus();
            }
            else if (mCurTextBox == tbProSellingPrice)
            {
                tbProPurchasePrice.Focus();
            }
            else if (mCurTextBox == tbProPurchasePrice)
            {
                tbProRepertory.Focus();
            }
        }

        private void OnUp()
        {
            if (mCurTextBox == null) return;

            if (mCurTextBox == tbProRepertory)
            {
                tbProPurchasePrice.Focus();
            }
            else if (mCurTextBox == tbProPurchasePrice)
            {
                tbProSellingPrice.Focus();
            }
            else if (mCurTextBox == tbProSellingPrice)
            {
                tbProName.Focus();
            }
            else if (mCurTextBox == tbProName)
            {
                tbProBoard.Focus();
            }
        }

        private void EditTextOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            HotKeyManager.Get().Handle(this, e, enableHotKeyFuse);
        }

        /// <summary>
        /// 扫描枪查询快捷建档
        /// </summary>
        /// <param name="code"></param>
        private void SelectProductByCode(string code)
        {
            if (code.IsEmpty()) return;
            ParamsMap vipMap = Map();
            vipMap.Put("bar_code", code);
            HttpRequester.Post<GetQuickCreatProListResult>(ApiClient.QUERY_PRODUCT_TEMPLATE_LIST, vipMap, data =>
            {
                if(isClosed) return;
                if (!data.IsSucceed()) return;
                GetQuickCreatProList proList = data.result;
                // With no template, focus goes to the name field with the caret at the end, for
                // manual entry.
                if (proList == null)
                {
                    tbProName.Focus();
                    tbProName.ScrollToEnd();
                    tbProName.SelectionStart = tbProName.Text.Length;
                    return;
                }
                else
                {
                    // A template fills the form and builds ProCate from its category id and name,
                    // then puts the caret at the end of the selling price for review.
                    mGetQuickCreatProList = proList;
                    tbProName.Text = proList.name;
                    tbProSellingPrice.Text = proList.price;
                    tbProPurchasePrice.Text = proList.cost_price;
                    tbProClassify.Text = proList.cate_name;
                    ProCate = new Cate
                    {
                        id = proList.cate_id,
                        category_name = proList.cate_name
                    };

                    tbProSellingPrice.Focus();
                    tbProSellingPrice.ScrollToEnd();
                    tbProSellingPrice.SelectionStart = tbProSellingPrice.Text.Length;
                    return;
                }

                
            }, null);

            /* 获取售价分析 */
            HttpRequester.Post<GetRimProPriceResult>(ApiClient.GET_PRODUCT_PRICE_ANALYSIS, vipMap,OnGetRimProPriceSuccess,null);
        } 

        private void SaveProInLocation(string inputCode)
        {
            var vipMap = new ParamsMap
            {
                {"bar_code", inputCode}
            };
            // This call blocks until a result arrives or the 10 passed here takes effect; a null
            // result is only logged.
            var result = HttpRequester.PostSync<FindProByBarCodeResult>(ApiClient.GET_PRODUCT_BY_BARCODE, vipMap, 10);
            if (result == null)
            {
                LogHelper.Error("新增商品保存本地数据失败，请检查网络后重试。\r\n条码：" + inputCode);
                return;
            }

            // Each failure here is only logged, so the product exists on the server but is not
            // added to ProPool.
            if (result.result?.pro == null)
            {
                LogHelper.Error("未找到商品，请检查条码是否正确：" + inputCode);
                return;
            }

            if (!result.IsSucceed())
            {
                LogHelper.Error(result.getErrMsg());
                return;
            }

            Product product = result.result.pro;

            ProPool.Get().Put(product);
        }

        /// <summary>
        /// 编辑框获取焦点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnGetFocus(object sender, RoutedEventArgs e)
        {
            // Any Control that takes focus becomes the keypad target, not only text boxes.
            if (sender is Control tb) mCurTextBox = tb;
        }

        /// <summary>
        /// 编辑框失去焦点
        /// </summary>
        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            string price = tb.Text;
            // Values of 10000 or less are kept. Anything above, such as "12000", raises an alert
            // and clears the field.
            if (price.Trim(2) <= 10000) return;
            AlertDialog("输入价格过大，请重新输入");
            tb.Clear();
        }
        
        /// <summary>
        /// 选择分类
        /// </summary>
        private void SelectProClass()
        {
            SelectInfoDialog selectInfoDialog= new SelectInfoDialog("分类", this);
            // The picker callback updates both ProCate and the shown category name. ShowDialog is
            // modal, so this method returns only after the picker closes.
            selectInfoDialog.SetCateLisenter(cate =>
            {
                ProCate = cate;
                tbProClassify.Text = cate.category_name;
            });
            
            selectInfoDialog.ShowDialog();
        }

        public void OnClickNum(string num)
        {
            if (mCurTextBox == null) return;
            TextBox tb = (TextBox) mCurTextBox;

            /* 定义变量 */
            int length = tb.Text.Length;

            int selectLength = tb.SelectedText.Length;

            // This drops the last selectLength characters, and a full selection empties the box.
            // For example, "12.5" with two characters selected becomes "12" before the digit is
            // appended.
            if (selectLength < length)
            {
                tb.Text = tb.Text.Substring(0, length - selectLength);
            }
            else
            {
                tb.Clear();
            }

            int newTextLength = tb.Text.Length;

            bool isContain = tb.Text.Contains(".");
            if (isContain)
            {
                int index = tb.Text.IndexOf(".", StringComparison.Ordinal);
                // The count includes the dot itself. For "1.23", length 4 and index 1 give 3, so
                // the digit is refused; for "1.2" the count is 2, so "1.23" is allowed, which caps
                // input at two decimals.
                int decimals = newTextLength - index;
                if (decimals > 2) return;
            }

            tb.AppendText(num);
            tb.ScrollToEnd();
            tb.SelectionStart = tb.Text.Length;
        }

        public void OnClickDot()
        {
            TextBox tb = (TextBox) mCurTextBox;
            // The barcode and category fields never take a dot, and each other field takes at most
            // one.
            if (tb == null || tb == tbProBoard || tb == tbProClassify) return;

            if (tb.Text.Contains(".")) return;

            tb.AppendText(".");
            tb.ScrollToEnd();
            tb.SelectionStart = tb.Text.Length;
        }

        public void OnClickBackspace()
        {
            // A simulated Back key edits whatever control has keyboard focus, rather than going
            // through mCurTextBox.
            lorverel.util.Keyboard.Press(Key.Back);
        }

        public void OnClickFunctionButton()
        {
            var edt = (TextBox) mCurTextBox;
            // This clears the last focused field, and does nothing if none has been focused yet.
            edt?.Clear();
        }

        public void OnClickConfirm()
        {
            OnEnter();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Growl toasts are sent to this window's GrowlPanel while it is active, and that link
            // is switched off again in OnDeactivated.
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel,true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel,false);
        }

        #region 回调处理

        private void OnGetRimProPriceSuccess(GetRimProPriceResult data)
        {
            if (!data.IsSucceed() || data.result == null) return;
            // The suggested price is shown through Format2; on a failed or empty result,
            // tbRimSellingPrice keeps its previous text.
            this.tbRimSellingPrice.Text = data.result?.suggest_price.Format2();
        }

        #endregion
    }
}
