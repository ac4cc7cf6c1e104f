/*
 * Dialog that changes one product's stock in one of three modes chosen by the type string:
 * stock-in with an optional purchase price, an add-or-reduce adjustment, or a stock count. The
 * user types on an on-screen number keyboard into whichever input box is highlighted, and which
 * boxes accept input depends on the mode. Confirming validates the number, builds a one-product
 * list, then makes two HTTP calls: one to create the order, then one to audit it using the
 * returned id. Only when both succeed is a success toast shown, the dialog closed and the listener
 * called; any failure shows a warning and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.module.product.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog
{
    /// <summary>
    /// 单个商品的库存操作: 商品入库(采购入库单)、库存调整(库存变更单)、库存盘点(盘点单)。
    /// 先建单, 再审核, 审核通过后库存才变化
    /// </summary>
    public partial class AdjustProductStockDialog : BaseDialog, IKeyboardEventListener
    {
        /// <summary>
        /// These constants double as the dialog title and as the prefix of the result messages.
        /// </summary>
        public const string TYPE_IN_STOCK = "商品入库";
        public const string TYPE_ADJUST = "库存调整";
        public const string TYPE_CHECK = "库存盘点";

        private readonly Product mProduct;

        /// <summary>
        /// 商品入库、库存调整、库存盘点之一
        /// </summary>
        private readonly string mType;

        /// <summary>
        /// Called only after both the create and the audit calls succeed, and only ever with true.
        /// </summary>
        private Action<bool> mAction;

        /// <summary>
        /// The box the number keyboard types into; set by SelectInputBox.
        /// </summary>
        private TextBox mCurTextBox;
        /// <summary>
        /// Boxes that can be selected for keyboard input: the number box always, plus the price box
        /// only for stock-in.
        /// </summary>
        private List<TextBox> mListTextBox;

        private readonly SolidColorBrush BrushUnselect = new SolidColorBrush { Color = Colors.LightGray };
        private readonly SolidColorBrush BrushSelect = new SolidColorBrush
            { Color = Color.FromRgb(255, 102, 51) };

        public AdjustProductStockDialog(Product pro, string type, Window owner = null) : base(owner)
        {
            mProduct = pro;
            mType = type;
            InitializeComponent();
        }

        /// <summary>
        /// 保存成功后回调 true
        /// </summary>
        public void SetListener(Action<bool> action)
        {
            mAction = action;
        }

        protected override void InitData()
        {
            // InitView wires a click handler to each box in this list, so the list must exist
            // before then.
            mListTextBox = new List<TextBox> { tbNum };
            if (mType.Equals(TYPE_IN_STOCK))
                mListTextBox.Add(tbPrice);
            // Sends the number keyboard's presses to this dialog's IKeyboardEventListener methods.
            crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            gClosed1.OnClickDown((sender, e) =>
            {
                Close();
                e.Handled = true;
            });
            gClosed2.OnClickDown((sender, e) =>
            {
                Close();
                e.Handled = true;
            });
            bdOnEsc.OnClickDown((sender, e) =>
            {
                Close();
                e.Handled = true;
            });
            bdOnEnter.OnClickDown((sender, e) =>
            {
                OnClickConfirm();
                e.Handled = true;
            });

            foreach (var box in mListTextBox)
            {
                // Handled in the preview phase and marked handled, so clicking a box selects it
                // through SelectInputBox.
                box.PreviewMouseLeftButtonDown += (sender, args) =>
                {
                    SelectInputBox((TextBox)sender);
                    args.Handled = true;
                };
            }

            tbAdd.Click += (sender, args) =>
            {
                SelectAdjustType(true);
                args.Handled = true;
            };
            tbReduce.Click += (sender, args) =>
            {
                SelectAdjustType(false);
                args.Handled = true;
            };

            tbTitle.Text = mType;
            tbProName.Text = mProduct?.name;
            tbBarCode.Text = mProduct?.bar_code;
            // A null product leaves the name and bar code blank and shows the stock as an empty
            // string.
            tbProStock.Text = mProduct?.curr_stock ?? "";

            switch (mType)
            {
                case TYPE_IN_STOCK:
                    tbNumHint.Text = "入库数量";
                    spAdjustType.Visibility = Visibility.Collapsed;
                    // Stock-in starts with the product's cost price filled in as the purchase
                    // price.
                    tbPrice.Text = mProduct?.cost_price ?? "";
                    break;
                case TYPE_ADJUST:
                    tbNumHint.Text = "调整数量";
                    spPrice.Visibility = Visibility.Collapsed;
                    // An adjustment starts in add mode.
                    SelectAdjustType(true);
                    break;
                // Any other type string gets the count layout here, while OnClickConfirm sends
                // requests only for the three known types.
                default:
                    tbNumHint.Text = "实盘数量";
                    spAdjustType.Visibility = Visibility.Collapsed;
                    spPrice.Visibility = Visibility.Collapsed;
                    break;
            }

            // The number box starts selected, so keyboard input goes there until another box is
            // clicked.
            SelectInputBox(tbNum);
        }

        protected override bool OnEnterKeyDown()
        {
            OnClickConfirm();
            return true;
        }

        private void SelectAdjustType(bool isAdd)
        {
            tbAdd.IsChecked = isAdd;
            tbReduce.IsChecked = !isAdd;
        }

        /// <summary>
        /// 数字键盘输入到这个输入框, 并高亮它
        /// </summary>
        private void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            foreach (var box in mListTextBox)
            {
                box.BorderBrush = BrushUnselect;
            }

            et.BorderBrush = BrushSelect;
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        public void OnClickDot()
        {
            Append(".");
        }

        public void OnClickBackspace()
        {
            var box = mCurTextBox;
            if (box == null) return;
            var oldValue = box.Text;
            var oldLen = oldValue.Length;
            // An empty box is left as it is.
            if (oldLen > 0) box.Text = oldValue.Substring(0, oldLen - 1);
        }

        /// <summary>
        /// The keyboard's function button does nothing in this dialog.
        /// </summary>
        public void OnClickFunctionButton()
        {
        }

        /// <summary>
        /// 最多 8 个字符, 一个小数点, 小数点后最多 3 位
        /// </summary>
        private void Append(string input)
        {
            // Only single characters are accepted; e.g. "12" or an empty string is ignored.
            if (string.IsNullOrEmpty(input) || input.Length > 1)
                return;
            var box = mCurTextBox;
            if (box == null) return;
            var oldValue = box.Text ?? "";
            // The length limit counts the dot, so "1234.567" is 8 characters and blocks any
            // further input.
            if (oldValue.Length >= 8) return;
            var dotIndex = oldValue.IndexOf(".", StringComparison.Ordinal);
            if (input.Equals("."))
            {
                if (dotIndex >= 0) return;
                // A leading dot becomes "0."; e.g. pressing the dot on an empty box gives "0.".
                box.Text = oldValue.Length == 0 ? "0." : oldValue + input;
                return;
            }

            // oldValue.Length - dotIndex counts the dot plus the digits after it; e.g. "2.12"
            // gives 4 - 1 = 3 and accepts one more digit, while "2.125" gives 5 - 1 = 4 > 3 and
            // refuses a fourth decimal.
            if (dotIndex >= 0 && oldValue.Length - dotIndex > 3) return;
            box.Text = oldValue + input;
        }

        private static bool TryParse(string text, out decimal value)
        {
            // Uses the invariant culture so the dot is always read as the decimal separator,
            // matching what Append produces.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        public void OnClickConfirm()
        {
            if (mProduct == null) return;
            var numText = tbNum.Text;
            if (numText.IsEmpty())
            {
                ToastWaring("请填写" + tbNumHint.Text);
                return;
            }

            // Negative values are refused, and zero is refused except in a stock count, where an
            // actual count of 0 is allowed; e.g. "0" passes for 库存盘点 but not for 库存调整.
            if (!TryParse(numText, out var num) || num < 0 || (num == 0 && !mType.Equals(TYPE_CHECK)))
            {
                ToastWaring("错误的数量");
                return;
            }

            // The entry sends the number text as typed, not the parsed decimal.
            var pro = new Map<string, string>
            {
                { "proid", mProduct.proid },
                { "bar_code", mProduct.bar_code ?? "" },
                { "num", numText }
            };
            // Holds the top-level request fields; the product list is added to it after the mode
            // switch.
            var map = Map();
            string addUrl;
            string auditUrl;
            switch (mType)
            {
                case TYPE_IN_STOCK:
                    var priceText = tbPrice.Text;
                    // An empty price is left out of the product entry instead of being sent as
                    // empty.
                    if (priceText.NotEmpty())
                    {
                        if (!TryParse(priceText, out var price) || price < 0)
                        {
                            ToastWaring("错误的进货价");
                            return;
                        }

                        pro.Put("price", priceText);
                    }

                    addUrl = ApiClient.ADD_PURCHASE_ORDER;
                    auditUrl = ApiClient.PURCHASE_ORDER_AUDIT;
                    break;
                case TYPE_ADJUST:
                    // 类型 1=增加,2=减少; 库存变化类型 2=库存变更
                    map.Put("type", tbReduce.IsChecked == true ? "2" : "1");
                    map.Put("stock_update_type", "2");
                    addUrl = ApiClient.ADD_STOCK_EDIT;
                    auditUrl = ApiClient.AUDIT_STOCK_EDIT;
                    break;
                case TYPE_CHECK:
                    addUrl = ApiClient.ADD_INVENTORY_ORDER;
                    auditUrl = ApiClient.INVENTORY_ORDER_AUDIT;
                    break;
                default:
                    // Unknown types send nothing and show no message.
                    return;
            }

            // prolist is sent as a JSON array holding the single product entry.
            map.Put("prolist", JsonUtils.ToJson(new List<Map<string, string>> { pro }));
            var remark = tbRemark.Text;
            if (remark.NotEmpty()) map.Put("remark", remark);

            try
            {
                // 先建单
                var addResult = HttpRequester.PostSync<AddStockOrderResult>(addUrl, map, 10);
                if (!addResult.IsSucceed())
                {
                    ToastWaring(addResult.getErrMsg());
                    return;
                }

                // A successful create result with no id still counts as a failure, because the
                // audit call needs that id.
                var orderId = addResult.result?.id;
                if (orderId.IsEmpty())
                {
                    ToastWaring(mType + "失败");
                    return;
                }

                // 再审核, 审核后库存生效
                var auditResult = HttpRequester.PostSync<BaseResult>(auditUrl, Map("id", orderId), 10);
                // An audit failure leaves the dialog open; confirming again creates another order
                // before auditing it.
                if (!auditResult.IsSucceed())
                {
                    ToastWaring(auditResult.getErrMsg());
                    return;
                }
            }
            catch (Exception e)
            {
                // An exception from either call is logged, and the user sees a generic failure
                // message.
                LogHelper.Warn(mType + "失败：" + e.Message);
                ToastWaring(mType + "失败，请稍后再试");
                return;
            }

            // Reached only when both calls have succeeded.
            ToastSuccess(mType + "成功");
            Close();
            // The listener runs after Close, so the caller can refresh its own view once the
            // dialog is gone.
            mAction?.Invoke(true);
        }
    }
}
