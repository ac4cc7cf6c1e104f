/*
 * Collects a refund reason from free text plus any number of toggled preset reasons, and passes
 * the combined string to the listener set through SetListion. Clicking a list item flips its
 * ischeck flag instead of selecting it. Enter appends each checked reason to the typed text in
 * list order, closes the dialog, then invokes okAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using lorverel.net.result;
using lorverel.util;
using Window = System.Windows.Window;

namespace lorverel.view.dialog
{
#nullable enable

    public partial class WriteRefundReasonDialog : BaseDialog
    {
        /// <summary>
        /// The ischeck flags on these items are changed in place, so the caller's objects keep the
        /// user's choices.
        /// </summary>
        public List<CancelData> mCancelDataList;
        public Action<string>? okAction;
        public string refundReason;

        public WriteRefundReasonDialog(Window owner, List<CancelData> list) : base(owner)
        {
            mCancelDataList = list;
            InitializeComponent();
        }

        protected override void InitData()
        {

        }

        protected override void InitView()
        {
            lbSelectRefundReason.ItemsSource = mCancelDataList;
            ViewOnClick.OnClickDown(crlBack, (sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(gClose, (sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(gEnter, (sender, args) =>
            {
                OnEnter();
                args.Handled = true;
            });
            lbSelectRefundReason.PreviewMouseLeftButtonUp += (sender, args) =>
            {
                if (ItemsControl.ContainerFromElement(lbSelectRefundReason, args.OriginalSource as DependencyObject) is not ListBoxItem item) return;
                // Clearing IsSelected keeps the ListBox's own selection out of the way. Check
                // state lives in ischeck, and Refresh redraws the items.
                item.IsSelected = false;
                if (item.DataContext is CancelData cancelData)
                {
                    cancelData.ischeck = !cancelData.ischeck;
                    lbSelectRefundReason.Items.Refresh();
                }
                args.Handled = true;
            };
        }
        private void OnEnter()
        {
            refundReason = tbRefundReason.Text;
            // Reasons are joined with no separator. For example, typed "damaged" with one checked
            // reason "late" gives "damagedlate".
            List<CancelData> selectedReason = mCancelDataList.Where((cancelData) => cancelData.ischeck).ToList();
            if (selectedReason != null && selectedReason.Count > 0)
            {
                foreach (var item in selectedReason)
                {
                    refundReason += item.reason;
                }
            }
            // The dialog closes before the callback runs.
            Close();
            okAction.Invoke(refundReason);
        }

        public void SetListion(Action<string> action)
        {
            okAction = action;
        }
    }
#nullable disable
}
