/*
 * Edits a product's sale price, cost price and stock with an on-screen keypad, then posts all
 * three values to the server in a single request. The dialog receives keypad events through
 * IKeyboardEventListener. Digits and the dot go through Append, which applies length and decimal
 * limits to whichever text box is currently selected. The type string passed to the constructor
 * chooses which box is selected first. On a successful post, the listener receives the three
 * entered strings and the dialog closes.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog
{
    /// <summary>
    /// EditorialGoodsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EditorialGoodsDialog : BaseDialog, IKeyboardEventListener
    {

        /// <summary>
        /// Receives true and the entered price, cost price and stock text only after a successful
        /// update.
        /// </summary>
        public Action<bool,
            (string prosPrice, string CostPrice, string currStock)> Action;
        private List<TextBox> mListTextBox;
        private TextBox mCurTextBox;
        /// <summary>
        /// When set, the next keypad character replaces the box's text instead of extending it. It
        /// is set every time a box is selected.
        /// </summary>
        private bool mRestInput;

        private string Type;
        private module.product.model.Product mProduct;

        private SolidColorBrush BrushUnselect = new SolidColorBrush()
        { Color = Colors.LightGray };
        private SolidColorBrush BrushSelect = new SolidColorBrush()
        { Color = Color.FromRgb(255, 102, 51) };


        public EditorialGoodsDialog(module.product.model.Product product, string type, Window window = null) : base(window)
        {
            this.mProduct = product;
            this.Type = type;
            InitializeComponent();
        }

        /**
               * 初始化数据
       */
        override protected void InitData()
        {
            // Boxes that can be selected and receive keypad input; SelectInputBox resets all of
            // their borders.
            mListTextBox = new List<TextBox>()
            {
                tbPrice,tbCostPrice,tbCurrStock
            };
            crlKeyboard.SetListener(this);
        }

        /**
    * 初始化视图
    */
        override protected void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Close();
            });
            // Tapping a box selects it rather than placing a caret, so the keypad stays the only
            // input.
            mListTextBox.ForEach(et => {
                et.MouseLeftButtonDown += (sender, args) =>
                {
                    SelectInputBox((TextBox)sender);
                    args.Handled = true;
                };
            });

            btClose.Click += (sender, args) =>
            {
                Close();
                args.Handled = true;
            };

            btEnter.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };

            tbProName.Text = mProduct?.name;
            tbProBarCode.Text = mProduct?.bar_code;
            tbPrice.Text = mProduct?.price;
            tbCostPrice.Text = mProduct?.CostPrice;
            tbCurrStock.Text = mProduct?.stock_sum;

            // Type values other than the three listed leave no box selected, and keypad input is
            // then ignored until the user taps one.
            switch (Type)
            {
                case "售价":
                    SelectInputBox(tbPrice);
                    break;
                case "进价":
                    SelectInputBox(tbCostPrice);
                    break;
                case "库存":
                    SelectInputBox(tbCurrStock);
                    break;

            }
            
        }

        /// <summary>
        /// Highlights only the chosen box and arms replacement, so the first keypress overwrites
        /// the prefilled value.
        /// </summary>
        private void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            mListTextBox.ForEach(c => { c.BorderBrush = BrushUnselect; });
            et.BorderBrush = BrushSelect;            
            mRestInput = true;
        }

        public void SetLister(Action<bool,
            (string prosPrice, string CostPrice, string currStock)> action)
        {
            this.Action = action;
        }

        /**
            * 点击数字
    */
        public void OnClickNum(string num)
        {
            Append(num);
        }

        /**
            * 点击小数点
    */
        public void OnClickDot()
        {
            Append(".");
        }

        /**
            * 点击回退
    */
        public void OnClickBackspace()
        {
            // Removes the last character without touching mRestInput, so a digit typed right after
            // a backspace still replaces the whole text.
            var edit_text = mCurTextBox;
            if (edit_text == null) return;

            String text = edit_text.Text;
            int len = text.Length;
            if (len > 0)
                edit_text.Text = text.Substring(0, len - 1);
        }

        /**
            * 点击功能键
    */
        public void OnClickFunctionButton()
        {

        }

        /**
            * 点击确定
    */
        public void OnClickConfirm()
        {
            var prices = tbPrice.Text;
            var CostPrices = tbCostPrice.Text;
            var currStocks = tbCurrStock.Text;

            // All three boxes must be non-empty; the values are sent as text without numeric
            // parsing.
            if (prices.IsEmpty() || CostPrices.IsEmpty() || currStocks.IsEmpty())
            {
                Toast.WaringGlobal("售价，进价，库存不能为空", 2);
                return;
            }


            BaseResult result = null;
            try
            {
                // The sku_no parameter is sent as an empty string, and the three values travel as
                // one JSON string under "data".
                var map = new ParamsMap();
                map.Put("proid", mProduct.proid);
                map.Put("sku_no", "");
                var data = new JsonObject();
                data["price"] = prices;
                data["cost_price"] = CostPrices;
                data["stock"] = currStocks; 
                map.Put("data", data.ToString());
                result = HttpRequester.PostSync<BaseResult>(ApiClient.UPDATA_PRODUCT_PROPERTY, map);
            }
            catch (Exception exception)
            {
                Toast.WaringGlobal("操作失败：" + exception.Message, 2);
                return;
            }
            

            if (result.IsSucceed())
            {//请求成功
                
                Toast.SuccessGlobal("操作成功", 2);
                Action?.Invoke(true, (prices, CostPrices, currStocks));
                Close();
            }
            else
            {
                Toast.WaringGlobal("操作失败：" + result.getErrMsg(), 2);
            }
        }

        /**
            * 拼接字符
    * 
    * @param input
    */
        private void Append(string input)
        {
            // Accepts exactly one character, and drops it once the text is already eight
            // characters long.
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;

            var edit_text = mCurTextBox;
            if (edit_text == null) return;

            String text = edit_text.Text;
            //长度修改限制
            int len = text.Length;
            int limit_len = 8;
            if (len >= limit_len) return;

            bool input_dot = input.Equals(".");
            if (mRestInput)
            {//输入前重置
                // A dot as the first keypress after selecting a box becomes "0.".
                edit_text.Text = input_dot ? "0." : input;
                mRestInput = false;
            }
            else
            {
                //输入限制
                bool isContainsDot = text.Contains(".");
                if (isContainsDot)
                {//包含小点
                    if (input_dot) return;
                    int dot_position = text.IndexOf(".");
                    if (mCurTextBox == tbCurrStock)
                    {
                        // Limits decimal places: for "12.5" the length is 4 and the dot is at
                        // index 2, so another digit is allowed and gives "12.55". Then 5 minus 2
                        // is 3, which blocks a third decimal in the price boxes; the stock box
                        // allows three decimals.
                        if (len - dot_position > 3) return;
                    }
                    else
                    {
                        if (len - dot_position > 2) return;
                    }
                }
                else
                {
                    if (input_dot)
                    {
                        // A dot on empty text also becomes "0."; a dot on non-empty text without a
                        // dot is appended normally.
                        if (len == 0)
                        {//开头输入小数点
                            edit_text.Text = "0.";
                            return;
                        }
                    }
                }

                text += input;
                edit_text.Text = text;
            }
        }
    }
}
