/*
 * Collects a free-text refund reason and passes it to the callback registered through SetListion
 * when the confirm element is clicked. The back and close elements only close the dialog and never
 * call the callback, so the caller must register it before the user can confirm.
 */
using System;
using System.Windows.Input;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// RefundAfterSaleDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RefundAfterSaleDialog : BaseDialog
    {
        public Action<string> okAction;

        public string refundReason;

        public RefundAfterSaleDialog(System.Windows.Window owner) : base(owner)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(crlBack, (object sender, MouseButtonEventArgs args) =>{
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gClose, (object sender, MouseButtonEventArgs args) => {
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gEnter, (object sender, MouseButtonEventArgs args) =>{
                OnEnter();
                args.Handled = true;
            });

            tbRefundReason.Focus();
        }

        /// <summary>
        /// Copies the text box into refundReason and closes the dialog before invoking okAction, so
        /// the callback runs after the window has already closed.
        /// </summary>
        private void OnEnter()
        {

            refundReason = tbRefundReason.Text;


            Close();
            okAction(refundReason);
        }

        public void SetListion(Action<string> action)
        {
            okAction = action;
        }

    }
}
