/*
 * Amount prompt that works like InputNumDialog, with two differences. When IsInputProPrice is set,
 * confirm first rejects values above 10000. Every rejection clears the input as well as showing a
 * hint.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.view.dialog.InputDialog
{
    public class InputPriceDialog : BaseKeyboardInputDialog
    {
        private Func<string, bool> mFunctionOK;
        private List<RefundPay> mListPay;
        private float mDistributableMoney;

        public long newTime = 0;
        public InputPriceDialog(Window owner) : base("", owner)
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

            string amount = this.tvInput.Text;
            // DecimalUtils.Trim turns the text into a number at two decimal places before the
            // comparison. The callback is never called for an amount rejected here.
            if (IsInputProPrice && DecimalUtils.Trim(amount, 2) > 10000)
            {
                tvHint.Text = "价格输入有误，请重新输入";
                tvInput.Clear();
            }           
            else if (mFunctionOK(amount))
            {
                Close();
            }
            else
            {
                tvHint.Text = "输入有误，请重新输入";
                tvInput.Clear();
            }
        }
    }
}
