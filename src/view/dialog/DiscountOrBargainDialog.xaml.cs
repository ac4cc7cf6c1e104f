/*
 * Dialog for applying an order-wide discount or a negotiated price, entered on an on-screen
 * keypad. Two tabs switch isDiscount: discount mode reads the input as a rate out of 10, and
 * bargain mode reads it as the amount to collect. Every keypad press goes through Append, which
 * limits what can be typed. Every text change reruns RefreshUI to preview the receivable amount
 * and the saving against the order total. OnClickConfirm passes the mode label and the parsed
 * value to the callback set by SetListener and closes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using lorverel.module.order.model;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog;

public partial class DiscountOrBargainDialog : BaseDialog, IKeyboardEventListener
{
    /// <summary>
    /// Receives the mode label and the entered number on confirm. It is not called if the dialog is
    /// closed another way.
    /// </summary>
    private Action<string, float> Action;

    private Order mOrder;
    
    public DiscountOrBargainDialog(Window window, Order order) : base(window)
    {
        mOrder = order;
        InitializeComponent();
    }

    /// <summary>
    /// Mode flag read by RefreshUI and OnClickConfirm; the dialog starts in discount mode.
    /// </summary>
    private bool isDiscount = true;

    protected override void InitData()
    {
        crlKeyboard.SetListener(this);
        // Relabels the keypad's function button, which clears the input (see
        // OnClickFunctionButton).
        crlKeyboard.SetFnText("清空");
    }

    protected override void InitView()
    {
        tbClose.OnClickDown((sender,args) =>
        {
            Close();
            args.Handled = true;
        });
        
        tbOrderDiscount.OnClickDown((sender,args) =>
        {
            isDiscount = true;
            tbOrderDiscount.Foreground = Brushes.White;
            tbOrderBargain.Foreground = Brushes.DarkGray;
            tbHintInfo.Text = "已打折的商品不会再次打折";
            args.Handled = true;
        });
        
        tbOrderBargain.OnClickDown((sender,args) =>
        {
            isDiscount = false;
            tbOrderBargain.Foreground = Brushes.White;
            tbOrderDiscount.Foreground = Brushes.DarkGray;
            tbHintInfo.Text = "请输入议价金额";
            args.Handled = true;
        });
        
        // Keeps the preview in step with every edit; the call below draws it once for the initial
        // empty input.
        tvInput.TextChanged += (sender, args) =>
        {
            RefreshUI();
            args.Handled = true;
        };
        RefreshUI();
    }

    private void RefreshUI()
    {
        var totalPrice = mOrder.getTotalPrice();
        var input = tvInput.Text;
        if (input.IsEmpty())
        {
            tbOrderInfo.Text = "应收:" + totalPrice.Format();
        }
        else
        {
            var trim = input.Trim(2);
            if (isDiscount)
            {
                // A rate above 10 gives no saving, so only the total is shown.
                if (trim > 10)
                {
                    tbOrderInfo.Text = "应收:" + totalPrice.Format();
                }
                else
                {
                    // The saving is total × (10 − rate) / 10, so a total of 100 at rate 8 gives 20
                    // off.
                    var discountPrice = (totalPrice * (10 - trim) / 10).Format();
                    tbOrderInfo.Text = "应收:" + totalPrice.Format() + ",整单优惠:" + discountPrice;
                }
            }
            else
            {
                // In bargain mode the input is the new amount: a total of 100 with input 85 gives
                // 15 off. An input of 100 or more is shown as the receivable amount with no
                // saving.
                if (trim < totalPrice)
                {
                    var bargainPrice = (totalPrice - trim).Format();
                    tbOrderInfo.Text = "应收:" + totalPrice.Format() + ",整单优惠:" + bargainPrice;
                }
                else
                {
                    tbOrderInfo.Text = "应收:" + trim.Format();
                }
            }
        }
    }

    public void SetListener(Action<string,float> action)
    {
        Action = action;
    }

    public void OnClickNum(string num)
    {
        Append(num);
    }

    private void Append(string input)
    {
        // Accepts only one character at a time.
        if (string.IsNullOrEmpty(input) || input.Length > 1)
            return;
        
        // Ignores key presses while the window is not active.
        if(!IsActive)
            return;
        
        var oldValue = tvInput.Text;
        var oldLen = oldValue.Length;
        // Caps the input at 7 characters.
        if (oldLen >= 7)
            return;

        bool isInputDot = input.Equals(".");
        bool isContainDot = oldValue.Contains(".");
        if (isContainDot)
        {
            if (isInputDot) return;
            
            int curSize = oldValue.IndexOf(".", StringComparison.Ordinal);
            // Allows at most two decimals. "1.2" (length 3, dot at index 1, difference 2) accepts
            // one more digit; "1.23" (difference 3) rejects it.
            if (oldLen - curSize > 2)
                return;
        }
        else
        {
            // A leading dot becomes "0." so the text always starts with a digit.
            if (isInputDot && oldLen == 0)
            {
                tvInput.Text = "0.";
                return;
            }
        }

        tvInput.Text = oldValue + input;
    }

    public void OnClickDot()
    {
        Append(".");
    }

    public void OnClickBackspace()
    {
        var oldValue = tvInput.Text;
        var oldLen = oldValue.Length;
        if (oldLen > 0)
        {
            tvInput.Text = tvInput.Text.Substring(0, oldLen - 1);
        }
    }

    public void OnClickFunctionButton()
    {
        tvInput.Clear();
    }

    public void OnClickConfirm()
    {
        var flag = isDiscount ? "整单打折" : "整单议价";
        var input = tvInput.Text;
        var trim = input.Trim(2);
        // A discount above 10 is refused and the dialog stays open; bargain values are passed on
        // as entered.
        if (isDiscount && trim > 10)
        {
            ToastWaring("折扣不能大于10");
            return;
        }
      
        Action?.Invoke(flag,trim);
        Close();
    }
}
