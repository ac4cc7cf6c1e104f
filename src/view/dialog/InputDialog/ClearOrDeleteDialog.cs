/*
 * Password prompt for editing the cart. On confirm it compares the entry with the shopping-cart
 * edit password from ShopConfigUtils; a match runs acOK and closes the dialog, and a mismatch
 * shows a warning and clears the input.
 */
using System;
using lorverel.module.shop;
using lorverel.view.dialog.InputDialog;

namespace lorverel.view.dialog.InputDialog
{
    public class ClearOrDeleteDialog : InputNumDialog
    {
        public Action acOK;
        public ClearOrDeleteDialog(Action action, HandyControl.Controls.Window owner = null) : base(owner)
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
                string syPsw = ShopConfigUtils.Get().EditShoppingCartPsw();
                // acOK runs before true is returned, so the action executes while the dialog is
                // still open.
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
