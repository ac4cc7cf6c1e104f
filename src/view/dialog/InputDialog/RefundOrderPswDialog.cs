/*
 * Password prompt guarding order refunds. Confirm compares the entry with the refund password from
 * ShopConfigUtils; a match runs acOK and closes the dialog, and a mismatch shows a warning, clears
 * the input and keeps the dialog open.
 */
using System;
using System.Windows;
using lorverel.module.shop;

namespace lorverel.view.dialog.InputDialog
{
    public class RefundOrderPswDialog : InputNumDialog
    {
        public Action acOK;
        public RefundOrderPswDialog(Action action,  Window owner) : base(owner)
        {
            acOK = action;
        }

        protected override void AfterInit()
        {
            base.AfterInit();
            SetPswType();
            tvHint.Text = "请输入操作密码以继续";
            SetAction((psw) =>
            {
                string syPsw = ShopConfigUtils.Get().RefundOrderPsw();
                // string.Equals compares ordinally and is case-sensitive.
                if (psw.Equals(syPsw))
                {
                    if(this.acOK != null)
                        this.acOK();
                    return true;
                }
                ToastWaring("密码错误", 2);
                tvInput.Clear();
               
                return false;
            });
        }
    }
}
