/*
 * Generic keypad prompt whose confirm button passes the typed text to the callback set by
 * SetAction. A result of true closes the dialog, false keeps it open with a retry hint, and with
 * no callback the dialog closes at once. Subclasses call SetPswType to mask the input for password
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using HandyControl.Controls;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.view.dialog.InputDialog
{
    public class InputNumDialog : BaseKeyboardInputDialog
    {
        private Func<string, bool> mFunctionOK;
        private List<RefundPay> mListPay;
        private float mDistributableMoney;

        public InputNumDialog(System.Windows.Window owner) : base("", owner)
        {
        }


        public void SetAction(Func<string, bool> fun)
        {
            mFunctionOK = fun;
        }

        protected override void InitView()
        {
            base.InitView();

            tvTitle.Text = "请输入";

            tvHint.Text = "";
        }

        public override void OnClickConfirm()
        {
            if (mFunctionOK == null)
            {
                Close();
                return;
            }

            if (mFunctionOK(tvInput.Text))
            {
                Close();
            }
            else
            {
                tvHint.Text = "密码错误，请重新输入";
            }
        }

        
        protected void SetPswType()
        {
            // The placeholder is emptied before ViewUtils switches the box to password display.
            tvInput.SetValue(InfoElement.PlaceholderProperty, "");
            ViewUtils.SetPasswordType(tvInput);
        }
    }
}
