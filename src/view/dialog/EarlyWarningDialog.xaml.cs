/*
 * Dialog for setting a product's stock warning (minimum stock) or expiry warning (shelf life, days
 * of advance warning and production date). Two toggle buttons pick the mode, and each mode makes
 * its first input box the keypad target. A non-empty type argument fixes the mode and hides the
 * selector. mCurTextBox is shared state: SelectInputBox sets and highlights it, and Append and
 * OnClickBackspace edit only that box. OnClickConfirm checks the staff permission for the chosen
 * mode, validates the fields, posts synchronously, and closes only on a successful reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HandyControl.Controls;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.util;
using lorverel.view.control.keyboard;
using System.Windows;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace lorverel.view.dialog;

public partial class EarlyWarningDialog : BaseDialog, IKeyboardEventListener
{
    private Product mProduct;

    /// <summary>
    /// Preset mode. The stock value forces stock mode, any other non-empty value forces expiry
    /// mode, and an empty value leaves both tabs available.
    /// </summary>
    private string mType = "";

    /// <summary>
    /// Keypad target. It is null until SelectInputBox runs, and the keypad handlers do nothing
    /// while it is null.
    /// </summary>
    private TextBox mCurTextBox;
    /// <summary>
    /// The three keypad-editable boxes. InitView iterates this list, so InitData must have filled
    /// it first.
    /// </summary>
    private List<TextBox> mListTextBox;

    /// <summary>
    /// Border colours: grey for idle boxes and orange for the keypad target.
    /// </summary>
    SolidColorBrush BrushUnselect = new SolidColorBrush { Color = Colors.LightGray };
    SolidColorBrush BrushSelect = new SolidColorBrush
        { Color = Color.FromRgb(255, 102, 51) };

    bool mRestInput = true;

    public EarlyWarningDialog(Product pro, Window window, string type = "") : base(window)
    {
        mProduct = pro;
        mType = type;
        InitializeComponent();
    }

    protected override void InitData()
    {
        mListTextBox = new List<TextBox>()
        {
            tbSafeStock,
            tbQgpDay,
            tbWarnInAdvance
        };
        crlKeyboard.SetListener(this);
    }

    protected override void InitView()
    {
        FullScreen(false);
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
        
        
        tbInStockWarn.Click += (sender, args) =>
        {
            InStockWarn();
            args.Handled = true;
        };

        tbPastDueWarn.Click += (sender, args) =>
        {
            PastDueWarn();
            args.Handled = true;
        };

        // One shared handler lets a tap on any of the three boxes make that box the keypad target.
        MouseButtonEventHandler mouseDown = (sender, args) =>
        {
            SelectInputBox((TextBox)sender);
            args.Handled = true;
        };

        foreach (var box in mListTextBox)
        {
            box.MouseLeftButtonDown += mouseDown;
        }

        // A preset type hides the mode selector, so the user cannot switch to the other warning.
        if (mType.NotEmpty())
        {
            gSelectedInfo.Visibility = Visibility.Collapsed;
            if (mType.Equals("库存"))
            {
                InStockWarn();
            }
            else
            {
                PastDueWarn();
            }
        }
        else
        {
            // Without a preset type the dialog opens in stock mode.
            InStockWarn();
        }

        tbProName.Text = mProduct?.name;
        tbBarCode.Text = mProduct?.bar_code;
        // Fields fall back to empty text when the product or the value is null.
        tbWarnInAdvance.Text = mProduct?.overdue_warn_days ?? "";
        tbQgpDay.Text = mProduct?.qgp ?? "";
        tbSafeStock.Text = mProduct?.stock_bottom ?? "";
        tbSpe.Text = "规格:" + mProduct?.spe;
        tbProStock.Text = mProduct?.curr_stock ?? "";

        var produceDate = mProduct?.produce_date;
        if (!produceDate.NotEmpty()) return;

        // Only an exact year-month-day date fills the picker; any other format leaves it empty.
        if (DateTime.TryParseExact(produceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var date))
        {
            DatePicker.SelectedDate = date;
        }
    }

    private void SelectInputBox(TextBox et)
    {
        mCurTextBox = et;
        // Resets every border before highlighting, so only one box looks selected.
        foreach (var box in mListTextBox)
        {
            box.BorderBrush = BrushUnselect;
        }

        et.BorderBrush = BrushSelect;

        mRestInput = true;
    }

    private void InStockWarn()
    {
        // Targets the minimum-stock box so that keypad input lands in the visible panel.
        SelectInputBox(tbSafeStock);
        tbInStockWarn.IsChecked = true;
        tbPastDueWarn.IsChecked = false;
        spExpiredWarnInfo.Visibility = Visibility.Collapsed;
        spSafeStock.Visibility = Visibility.Visible;
    }

    private void PastDueWarn()
    {
        // Targets the shelf-life box first; the advance-warning box is chosen by tapping it.
        SelectInputBox(tbQgpDay);
        tbPastDueWarn.IsChecked = true;
        tbInStockWarn.IsChecked = false;
        spExpiredWarnInfo.Visibility = Visibility.Visible;
        spSafeStock.Visibility = Visibility.Collapsed;
    }

    public void OnClickNum(string num)
    {
        Append(num);
    }
   

    public void OnClickDot()
    {
      
    }

    public void OnClickBackspace()
    {
        var box = mCurTextBox;
        if (box == null) return;
        var oldValue = box.Text;
        var oldLen = oldValue.Length;
        // Removes the last character of the target box; an empty box is left unchanged.
        if (oldLen > 0) box.Text = oldValue.Substring(0, oldLen - 1);
    }

    public void OnClickFunctionButton()
    {
    }

    public void OnClickConfirm()
    {
        var map = Map();
        BaseResult? res = null;
        // The checked toggle decides which endpoint and which fields are used.
        if (tbInStockWarn.IsChecked == true)
        {
            ////获取设置预警的权限
            var auth = ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_STOCK_WARNING);
            // Without the permission, only a warning is shown and nothing is sent.
            if (auth)
            {
                var stockWarn = tbSafeStock.Text;
                if (stockWarn.IsEmpty())
                {
                    Toast.WaringGlobal("请填写预警库存");
                    return;
                }

                map.Put("proid", mProduct.proid);
                map.Put("stock_bottom", stockWarn);
                try
                {
                    // Blocking post with 10 passed through to PostSync. On a failed reply the
                    // server's message is shown and the dialog stays open.
                    res = HttpRequester.PostSync<BaseResult>(ApiClient.SET_PRODUCT_STOCK_WARN, map, 10);
                    if (res.IsSucceed())
                    {
                        Toast.SuccessGlobal("设置成功");
                        Close();
                    }
                    else
                    {
                        Toast.WaringGlobal(res.getErrMsg());
                    }
                }
                catch (Exception)
                {
               
                }
            }
            else
            {
                Toast.WaringGlobal("没有库存预警的权限");
            }
        }
        else
        {
            //获取设置预警的权限
            var auth = ShopConfigUtils.Get().GetStaffAuth("403");
            // Expiry mode requires both the shelf life and the advance-warning days; the
            // production date is optional.
            if (auth)
            {
                var qgpDay = tbQgpDay.Text;
                if (qgpDay.IsEmpty())
                {
                    Toast.WaringGlobal("请填写保质期");
                    return;
                }

                var warnInAdvance = tbWarnInAdvance.Text;

                if (warnInAdvance.IsEmpty())
                {
                    Toast.WaringGlobal("请填写预警天数");
                    return;
                }

                // produce_date is sent only when the picker holds a date.
                if (DatePicker.SelectedDate != null)
                {
                    var selectedDate = DatePicker.SelectedDate.Value;
                    var formatDate = DateUtils.SimpleFormat(selectedDate);
                    map.Put("produce_date", formatDate);
                }

                map.Put("proid", mProduct.proid);
                map.Put("qgp", qgpDay);
                map.Put("warn_date", warnInAdvance);
                try
                {
                    res = HttpRequester.PostSync<BaseResult>(ApiClient.SET_PRODUCT_EXPIRE_WARN, map, 10);
                    if (res.IsSucceed())
                    {
                        Toast.SuccessGlobal("设置成功");
                        Close();
                    }
                    else
                    {
                        Toast.WaringGlobal(res.getErrMsg());
                    }
                }
                catch (Exception)
                {
              
                }
            }
            else
            {
                Toast.WaringGlobal("没有过期预警的权限");
            }
        }
    }

    private void Append(string input)
    {
        if (string.IsNullOrEmpty(input) || input.Length > 1)
            return;

        var box = mCurTextBox;
        if (box == null) return;
        var oldValue = box.Text;
        var oldLen = oldValue.Length;
        // Each box holds at most 8 characters; a full box ignores further digits.
        var maxLen = 8;
        if (oldLen < maxLen)
        {
            bool isInputDot = input.Equals(".");
            // Dots are dropped, so the boxes accept whole numbers only.
            if (isInputDot) return;

            var newValue = oldValue + input;
            box.Text = newValue;
        }
    }
}
