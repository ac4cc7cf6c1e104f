/*
 * Keypad prompt for a menu function's sort number that starts with the given value. Confirm closes
 * the dialog and passes the entered text, parsed at three decimal places, to the callback set by
 * SetAction.
 */
using System;
using System.Windows;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.view.dialog.InputDialog
{
    public class SetMenuItemSortDialog : BaseKeyboardInputDialog
    {
        /// <summary>
        /// The new modifier hides an inherited member of the same name, so SetAction and
        /// OnClickConfirm use this float callback.
        /// </summary>
        private new Action<float> mAction;
        private bool mIsLoading;
        private string mSort;

        public SetMenuItemSortDialog(string defValue = "", Window owner = null) : base(defValue, owner)
        {
            mSort = defValue;
        }

        protected override void InitView()
        {
            base.InitView();

            tvTitle.Text = "功能排序";

            tvHint.Text = "请输入序号";

        }

        public override void OnClickConfirm()
        {
            base.OnClickConfirm();

            string sortText = tvInput.Text ?? mSort;

            // The dialog closes before the callback runs.
            Close();
            mAction?.Invoke(DecimalUtils.Trim(sortText, 3));
        }

        public void SetAction(Action<float> action)
        {
            mAction = action;
        }
    }
}
