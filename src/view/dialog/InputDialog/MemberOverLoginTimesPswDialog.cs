/*
 * Password prompt shown when a member goes over the daily login limit. The entry is compared with
 * the configured override password; a match runs acOK and closes the dialog, and a mismatch shows
 * a warning and clears the input.
 */
using System;
using System.Windows;
using lorverel.module.shop;

namespace lorverel.view.dialog.InputDialog
{
    /// <summary>
    /// 会员每天登录超过限制次数后输入的密码
    /// </summary>
    public class MemberOverLoginTimesPswDialog : InputNumDialog
    {
        public Action acOK;
        public MemberOverLoginTimesPswDialog(Action action, Window owner = null) : base(owner)
        {
            acOK = action;
        }

        protected override void AfterInit()
        {
            base.AfterInit();
            SetPswType();
            tvHint.Text = "超出会员当天登录限制最高次数,请输入密码后继续操作";
            // Returning false keeps the dialog open, and InputNumDialog then replaces the hint set
            // above with its retry message.
            SetAction((psw) =>
            {
                string syPsw = ShopConfigUtils.Get().GetOverMemberLoginTimesPsw();
                if (psw.Equals(syPsw))
                {
                    if (this.acOK != null)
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
