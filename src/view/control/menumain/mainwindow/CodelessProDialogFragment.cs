/*
 * A dialog that builds an ad-hoc product without a bar code from an on-screen keypad price and
 * quantity, with a choice of selling by piece, by 斤 or by 公斤. The keypad sends digits, dot and
 * backspace to whichever of the two text boxes was last selected, and the first key after
 * selecting a box replaces its text. Scale readings arriving through OnGet fill the quantity in
 * the chosen weight unit, while OnKeep and OnFloating track whether the reading is steady. Any
 * text change recomputes the displayed total. Confirm validates the price and stability,
 * optionally marks the product as a gift after a permission check, and hands the product to the
 * owner callback.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.module.product.model;
using lorverel.util;
using lorverel.view.control.keyboard;
using lorverel.view.dialog;

namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// CodelessProDialogFragment.xaml 的交互逻辑
    /// </summary>
    public partial class CodelessProDialogFragment : BaseUserControl, IKeyboardEventListener
    {
        /// <summary>
        /// Owner callback; close passes (true, null) and confirm passes the built product. The
        /// close handlers call it without a null check, so SetListener must run before they are
        /// clicked.
        /// </summary>
        private Action<bool, Product> Action;
        private List<TextBox> mListTextBox;
        private TextBox mCurTextBox;
        public CodelessProDialogFragment()
        {
            InitializeComponent();
        }
        protected override void InitData()
        {
            mListTextBox = new List<TextBox>() { tbQuantity, tbUnitPrice };
            this.crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            btClose.Click += (sender, args) =>
            {
                // Reports a close to the owner.
                Action.Invoke(true, null);
                args.Handled = true;
            };
            ViewOnClick.OnClickDown(tbClose, (sender, args) =>
            {
                Action.Invoke(true, null);
                args.Handled = true;
            });
            btEnter.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };
            rbtPiece.Click += (sender, args) =>
            {
                // The unit radio buttons only relabel the quantity field; the quantity is
                // re-converted only when the next weight reading arrives.
                tbNumInfo.Text = "数/重(件)";
                args.Handled = true;
            };
            rbtJin.Click += (sender, args) =>
            {
                tbNumInfo.Text = "数/重(斤)";
                args.Handled = true;
            };
            rbtWeighty.Click += (sender, args) =>
            {
                tbNumInfo.Text = "数/重(公斤)";
                args.Handled = true;
            };
            MouseButtonEventHandler ibClick = (sender, args) =>
            {
                SelectInputBox(sender as TextBox);
                args.Handled = true;
            };
            foreach (TextBox tb in mListTextBox)
            {
                tb.MouseLeftButtonDown += ibClick;
            }
            this.tbQuantity.TextChanged += (sender, e) =>
            {
                RefreshUI();
                e.Handled = true;
            };

            this.tbUnitPrice.TextChanged += (sender, e) =>
            {
                RefreshUI();
                e.Handled = true;
            };
            // The price box starts as the keypad target.
            SelectInputBox(tbUnitPrice);
        }

        private void RefreshUI()
        {
            var quantity = tbQuantity.Text;
            var unitPrice = tbUnitPrice.Text;
            // Total is the price trimmed to 2 and the quantity trimmed to 5 digits, multiplied,
            // e.g. price 12.5 and quantity 2 show ￥ followed by 25 as formatted by DecimalUtils.
            float num = DecimalUtils.Trim(quantity, 5);
            tbTotalPrice.Text = "￥" + DecimalUtils.Format(DecimalUtils.Trim(unitPrice, 2) * num);
        }

        private void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            foreach (TextBox ed in mListTextBox)
            {
                ed.BorderBrush = BrushUnselect;
            }
            et.BorderBrush = BrushSelect;
            // Makes the next keypad key overwrite the box instead of appending.
            mRestInput = true;
        }
        private SolidColorBrush BrushUnselect = new SolidColorBrush() { Color = Colors.LightGray };
        private SolidColorBrush BrushSelect = new SolidColorBrush() { Color = Color.FromRgb(0xff, 0x66, 0x33) };//#FF6633
        /// <summary>
        /// True until the first key after a box is selected.
        /// </summary>
        private bool mRestInput = true;
        /// <summary>
        /// Last reading; after OnGet in a weight mode it holds the converted and trimmed value.
        /// </summary>
        private float mWeight = 0f;
        public void SetListener(Action<bool, Product> action)
        {
            this.Action = action;
        }

        private void Append(string input)
        {
            // Only single-character keys are accepted.
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;
            TextBox ed = mCurTextBox;
            if (ed == null) return;
            string srcString = ed.Text;
            int len = srcString.Length;
            int MAX_COUNT = 8;
            // Boxes are capped at 8 characters; further keys are ignored.
            if (len >= MAX_COUNT) return;

            bool clickDot = input.Equals(".");
            if (mRestInput)
            {
                //首次输入
                ed.Text = clickDot ? "0." : input;
                mRestInput = false;
            }
            else
            {
                bool containDot = srcString.Contains(".");
                if (containDot)
                {
                    if (clickDot) return;
                    int dotIndex = srcString.IndexOf(".");
                    if (mCurTextBox == tbQuantity)
                    {
                        // Quantity keeps at most three decimals: "1.23" (length 4, dot at 1,
                        // difference 3) accepts one more digit, while "1.234" (difference 4)
                        // rejects it.
                        if (len - dotIndex > 3) return;
                    }
                    else
                    {
                        // Price keeps at most two decimals: "1.2" gives 2 and may grow to "1.23",
                        // then 3 rejects further digits.
                        if (len - dotIndex > 2) return;
                    }
                }
                else
                {
                    if (clickDot && len == 0)
                    {
                        //首字符是小数点
                        ed.Text = "0.";
                        return;
                    }
                }
                string newString = srcString + input;
                ed.Text = newString;
            }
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
            if (mCurTextBox == null) return;
            string srcString = mCurTextBox.Text;
            int len = srcString.Length;
            if (len > 0)
                mCurTextBox.Text = srcString.Substring(0, len - 1);
        }
        public void OnClickFunctionButton()
        {
        }

        public void OnClickConfirm()
        {
            // Rejects an empty price or one that trims to zero or less.
            if (StringExtensions.IsEmpty(tbUnitPrice.Text) || DecimalUtils.Trim(tbUnitPrice.Text, 2) <= 0)
            {
                Toast.WaringGlobal("商品价格错误", 2);
                return;
            }
            Product pro = new Product()
            {
                name = "无码商品",
                price = tbUnitPrice.Text
            };
            // If no unit radio is checked, type and unit_name stay unset.
            if (rbtPiece.IsChecked.GetValueOrDefault())
            {
                pro.type = "普通";
                pro.unit_name = "件";
            }
            else if (rbtJin.IsChecked.GetValueOrDefault())
            {
                pro.type = "散称";
                pro.unit_name = "斤";
            }
            else if (rbtWeighty.IsChecked.GetValueOrDefault())
            {
                pro.type = "散称";
                pro.unit_name = "公斤";
            }

            // With a positive reading in a weight mode, the confirm waits until the scale reports
            // a steady value.
            if (mWeight > 0 && !rbtPiece.IsChecked.GetValueOrDefault())
            {
                if (!isSteady)
                {
                    Toast.WaringGlobal("重量未稳重，请稍后", 2);
                    return;
                }
            }

            // An empty quantity defaults to 1.
            string num = StringExtensions.IsEmpty(tbQuantity.Text) ? "1" : tbQuantity.Text;
            pro.num = num;
            if (tbSetProToGift.IsChecked.GetValueOrDefault())
            {
                if (AuthManager.Get().able("赠品", false))
                {
                    pro.is_gift = true;
                    pro.gift_from = "普通赠送";
                    net.Reporter.Get().SetProAsGift("设为赠品，商品" + pro.name + "，条码：" + pro.bar_code + "，数量" + pro.num);
                }
                else
                {
                    // Without the gift right the user may request it; the listener sets the gift
                    // fields only when the dialog invokes it. The product is passed on either way,
                    // without gift fields if the request is not granted.
                    ApplyForRightDialog arDialog = new ApplyForRightDialog("赠品", null);
                    arDialog.SetListener(param =>
                    {
                        pro.is_gift = true;
                        pro.gift_from = "普通赠送";
                        net.Reporter.Get().SetProAsGift("设为赠品，商品" + pro.name + "，条码：" + pro.bar_code + "，数量" + pro.num);
                    });
                    arDialog.ShowDialog();
                }
            }
            this.Action?.Invoke(true, pro);
        }
        public void OnGet(float weight)
        {
            mWeight = weight;
            if (rbtPiece.IsChecked.GetValueOrDefault())
                return;
            // Converts the raw reading to the chosen unit and trims to three decimals; writing the
            // quantity text then triggers RefreshUI.
            mWeight = DecimalUtils.Trim(ProductUtils.getWeightByUnit(mWeight, rbtJin.IsChecked.GetValueOrDefault() ? "斤" : "公斤"), 3);
            tbQuantity.Text = DecimalUtils.Format3(mWeight);
        }
        /// <summary>
        /// Set by OnKeep and cleared by OnFloating; it starts false, so weight-mode confirms are
        /// refused until a steady notice arrives.
        /// </summary>
        private bool isSteady = false;
        public void OnKeep()
        {
            isSteady = true;
        }

        public void OnFloating()
        {
            isSteady = false;
        }
    }
}
