/*
 * Masked password prompt for a shopping card. On confirm the entry goes to the SetAction callback:
 * true closes the dialog, false shows a retry hint, and with no callback the dialog closes at
 * once.
 */
using System;
using System.Windows;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.view.dialog.InputDialog
{
    public class ShoppingCardPswDialog : BaseKeyboardInputDialog
    {
        private Func<string, bool> mFunctionOK;

        public ShoppingCardPswDialog(Window owner) : base("", owner)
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
            // Masking is applied in InitView, so the box is already a password field once the view
            // is built.
            SetPswType();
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
                // The input is kept on failure, unlike in InputPriceDialog, which clears it.
                tvHint.Text = "密码错误，请重新输入";
            }
        }

        private void SetPswType()
        {
            tvInput.SetValue(HandyControl.Controls.InfoElement.PlaceholderProperty, "");
            ViewUtils.SetPasswordType(tvInput);
        }

    }
}
