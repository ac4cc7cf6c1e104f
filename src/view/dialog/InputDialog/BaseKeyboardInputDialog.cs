/*
 * Numeric keypad dialog that edits a text box from physical keys, hotkeys and an on-screen
 * keyboard control, and all of them go through Append and BackSpace. Append keeps the text within
 * a maximum length, a single decimal point, a fixed number of decimal places and an optional upper
 * limit. mRestInput decides whether the next key replaces the text or extends it. The F11 function
 * key either clears the input or, when its label shows the code-request text, starts a 60-second
 * countdown and requests an SMS code for mVipCardNo. OnClickConfirm is left empty for subclasses
 * to fill in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.hotkey;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.keyboard;
using Brushes = System.Windows.Media.Brushes;
using Timer = System.Timers.Timer;

namespace lorverel.view.dialog.InputDialog
{
    public partial class BaseKeyboardInputDialog : BaseDialog, IKeyboardEventListener
    {
        private string mDefValue;
        
        public bool mAllowInputDot = true;//是否允许输入点
        public int mAllowDecimalPlace = 2;//保留小数点位数
        public int mMaxLength = 20;//最多允许输入长度
        public bool mRestInput = true;//下次点击数字键，是否要重置输入（比如点击之后自动在后面添加）
        private bool ISZero = false;//输入数据大于限制额度时候是否直接清零
        protected bool mIsDecimalType = true;//交给默认的数字键盘监听处理
        private float mLimitValue = 0;
        /// <summary>
        /// Counts how many times an appended digit pushed the value over mLimitValue while ISZero
        /// reset it to 0.00.
        /// </summary>
        public int moreThanW = 0;
        private double mBaseFontSize = 0;//输入框原始字号

		/// <summary>
		/// Timestamp of the first text-input event, set only once by OnTextInput while
		/// isFirstInputTime is true.
		/// </summary>
		public long firstInputTime = 0;
		public bool isFirstInputTime = true;   //是否首次按键

        public string mSmsCode = "";
        public string mVipCardNo = "";

        public TextBox mCurTextBox;

        protected SolidColorBrush BrushUnselect = new SolidColorBrush { Color = Colors.LightGray };
        protected SolidColorBrush BrushSelect = new SolidColorBrush { Color = Color.FromRgb(12, 76, 119) };

        /// <summary>
        /// Text boxes whose borders SelectInputBox resets. InitData adds tvInput, and any other box
        /// must be added here for the highlight to move correctly between boxes.
        /// </summary>
        public List<TextBox> mListTextBox = new List<TextBox>();
        public BaseKeyboardInputDialog(string defValue = "", Window owner = null) : base(owner)
        {
            mDefValue = defValue;
            InitializeComponent();
        }

        protected override void InitData()
        {
            mListTextBox.Add(tvInput);
            // Back, Return and F11 are bound to BackSpace, OnClickConfirm and
            // OnClickFunctionButton for this dialog, replacing any existing binding for the same
            // key.
            Map<Key, Action> map = new Map<Key, Action>();
            map.Put(Key.Back, BackSpace, KeyAlreadyExistAction.REPLACE);
            map.Put(Key.Return, OnClickConfirm, KeyAlreadyExistAction.REPLACE);
            map.Put(Key.F11, OnClickFunctionButton, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, map);
        }

        protected override void InitView()
        {
            if (!string.IsNullOrEmpty(mDefValue)) tvInput.Text = mDefValue;

            Back.OnClickDown((sender, e) =>
            {
                Close();
                e.Handled = true;
            });
            tvInput.TextChanged += TextBox_TextChanged;

            SelectInputBox(tvInput);

            gInputInfo.OnClickDown((sender, args) =>
            {
                SelectInputBox(tvInput);
                args.Handled = true;
            });
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("清空(F11)");

            if (!mIsDecimalType)
                enableHotKeyFuse = false;
        }

        /// <summary>
        /// Shrinks the font as the text grows, measured from the size first seen. Up to 13
        /// characters keeps that size, 14 to 20 subtracts 8 and over 20 subtracts 20, but the size
        /// never goes below 10. With a base of 30, 15 characters give 22 and 25 characters give 10.
        /// </summary>
        public void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (mBaseFontSize <= 0) mBaseFontSize = this.tvInput.FontSize;
            double currentLarge = mBaseFontSize;
            int currentLength = this.tvInput.Text.Length;
            double realLarge = 0;
            if (currentLength <= 20)
            {
                if (currentLength <= 13)
                    realLarge = currentLarge;
                else if (currentLength > 13)
                    realLarge = currentLarge - 8;
            }
            else if (currentLength > 20)
                realLarge = currentLarge - 20;
            realLarge = realLarge > 10 ? realLarge : 10;
            this.tvInput.FontSize = realLarge;
        }

        /// <summary>
        /// Makes the chosen box the target of Append and BackSpace and highlights only its border.
        /// It also sets mRestInput, so the next key replaces the box's text.
        /// </summary>
        protected void SelectInputBox(TextBox et)
        {
            mCurTextBox = et;
            foreach (TextBox t in mListTextBox)
            {
                t.BorderBrush = BrushUnselect;
            }

            et.BorderBrush = BrushSelect;

            mRestInput = true;
        }

        public void setInputValue(string value)
        {
            tvInput.Text = value;
            mRestInput = true;
        }

        public void setAllowDecimalPlace(int allowPlace)
        {
            mAllowDecimalPlace = allowPlace;
        }
		public bool IsInputProPrice = false;
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
			// Only the first keystroke records firstInputTime; later input leaves it unchanged.
			if (isFirstInputTime)
			{
				firstInputTime = DateUtils.getTimeStamp();
				isFirstInputTime = false;
			}
			Append(e.Text);
        }

        /// <summary>
        /// Applies one key to mCurTextBox. Empty or multi-character input is ignored, as is input
        /// with no target box, a box already at mMaxLength, or a dot when dots are not allowed.
        /// </summary>
        public void Append(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length > 1)
                return;

            if (mCurTextBox == null)
                return;

            string now = mCurTextBox.Text;
            int length = now.Length;
            if (length >= mMaxLength)
                return;

            bool isDot = input.Equals(".");
            if (isDot && !mAllowInputDot)
                return;

            // The first key after a selection or reset replaces the whole text, and a dot becomes
            // "0." so the value never starts with a bare point.
            if (mRestInput)
            {
                // Only the single typed digit is checked here; if it exceeds the limit it is
                // replaced by 0.00 or by the formatted limit.
                if (mLimitValue > 0)
                {
                    if (DecimalUtils.Trim(input, 2) > mLimitValue)
                    {
                        input = ISZero ? "0.00" : DecimalUtils.Format(mLimitValue);
                    }
                }
                mCurTextBox.Text = isDot ? "0." : input;
                mRestInput = false;
            }
            else
            {
                bool hasDot = now.Contains(".");
                if (hasDot)
                {
                    if (isDot)
                        return;

                    int index = now.IndexOf(".", System.StringComparison.Ordinal);
                    // length - index counts the dot plus the digits after it. With two places,
                    // "12.3" (4 - 2 = 2) still accepts a digit, but "12.34" (5 - 2 = 3) does not.
                    if (length - index > mAllowDecimalPlace)
                        return;
                }
                else
                {
                    // A dot typed into an empty box writes "0." instead of a lone point.
                    if (isDot && length == 0)
                    {
                        mCurTextBox.Text = "0.";
                        return;
                    }
                }

                string str = now + input;
                // If the extended value exceeds the limit, it is replaced by 0.00 or by the limit.
                // mRestInput is then set, so the next key starts over instead of appending.
                if (mLimitValue > 0)
                {
                    if (DecimalUtils.Trim(str, 2) > mLimitValue)
                    {
                        if (ISZero)
                        {
                            str = "0.00";
                            moreThanW++;
                            mRestInput = true;
                        }
                        else
                        {
                            str = DecimalUtils.Format(mLimitValue);
                            mRestInput = true;
                        }

                    }
                }
                mCurTextBox.Text = str;
            }
        }

        protected override bool OnEscKeyDown()
        {
            Close();
            return true;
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
            BackSpace();
        }

        private void BackSpace()
        {
            if (mCurTextBox == null)
                return;

            string now = mCurTextBox.Text;
            int length = now.Length;
            // Removes the last character and leaves an empty box unchanged.
            switch (length)
            {
                case 0:
                    break;
                case 1:
                    mCurTextBox.Text = "";
                    break;
                default:
                    mCurTextBox.Text = now.Substring(0, length - 1);
                    break;
            }
        }

        public void SetVipCardNo(string cardno)
        {
            mVipCardNo = cardno;
        }


        
        public virtual void OnClickFunctionButton()
        {
            // The countdown label that DelaySend writes matches neither of these texts, so
            // pressing the key during the countdown clears the input instead of requesting a new
            // code.
            if (crlKeyboard.tvFn.Text.EqualsAnyOne("验证码(F11)", "重新发送"))
            {
                timeCount = 60;
                DelaySend();
                GetVipSmscode();
            }
            else
            {
                tvInput.Text = "";
            }
        }


        /// <summary>
        /// 获取会员操作验证码
        /// </summary>
        public void GetVipSmscode()
        {
            // Requests a code for the card in mVipCardNo and stores the returned code in mSmsCode
            // on success. Responses that arrive after the dialog has closed are dropped, and no
            // failure callback is passed.
            ParamsMap paramsMap = Map("type", "card_no");
            paramsMap.Put("card_no", mVipCardNo);
            
            HttpRequester.Post<VipSmscodeResult>(ApiClient.GET_VIP_SMSCODE, paramsMap, (data) =>
            {
                if (isClosed)
                    return;

                if (data.IsSucceed())
                {
                    mSmsCode = data.code;
                }
                
            }, null);
        }

        /// <summary>
        /// Seconds left before the function key offers a resend; OnClickFunctionButton resets it to
        /// 60 before each countdown.
        /// </summary>
        private int timeCount = 60;

        /// <summary>
        /// Each call schedules one tick a second later on the UI thread. The tick decrements
        /// timeCount, updates the label and schedules the next tick until the count reaches zero,
        /// then shows the resend label. Closing the dialog ends the chain.
        /// </summary>
        private void DelaySend()
        {
            PostDelay(() =>
            {
                if (isClosed)
                    return;

                timeCount--;
                if (timeCount <= 0)
                {
                    crlKeyboard.SetFnText("重新发送");
                }
                else
                {
                    crlKeyboard.SetFnText($"{timeCount}s重新发送");
                    DelaySend();
                }
            }, 1000);
        }

        /// <summary>
        /// Does nothing here; subclasses read tvInput and decide whether to close.
        /// </summary>
        public virtual void OnClickConfirm()
        {
        }

        #region 复用exs页提现后代码
        /// <summary>
        /// A positive limit caps the values typed through Append; zero, the default, turns the
        /// check off.
        /// </summary>
        public void SetLimit(float limit)
        {
            mLimitValue = limit;
        }

        /// <summary>
        /// Chooses whether an over-limit value is replaced by 0.00 instead of by the limit itself.
        /// </summary>
        public void SetLimiZero(bool isZero)
        {
            ISZero = isZero;
        }
        #endregion

        #region 设置商品金额上限
        /// <summary>
        /// When this is true, InputPriceDialog rejects confirmed amounts above 10000.
        /// </summary>
        public void SetIsInputProPriceValue(bool isInputProprice = false)
        {
            this.IsInputProPrice = isInputProprice;
        }
        #endregion
    }
}
