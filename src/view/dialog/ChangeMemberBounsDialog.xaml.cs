/*
 * Shows a dialog for a given member at less than full screen, closes when gClosed1 is pressed, and
 * sends HandyControl Growl notifications to its own panel only while it is the active window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using lorverel.module.member;
using lorverel.module.member.model;
using lorverel.util;
using lorverel.view.control;

namespace lorverel.view.dialog
{
    /// <summary>
    /// ChangeMemberBounsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ChangeMemberBounsDialog : BaseDialog
    {
        private Member mMember;
        public ChangeMemberBounsDialog(Window owner,Member member) : base(owner)
        {
            mMember = member;
            InitializeComponent();
        }

        protected override void InitData()
        {
        }

        protected override void InitView()
        {
            FullScreen(false);

            ViewOnClick.OnClickDown(gClosed1, (sender, e) =>
            {
                Close();
                // Marks the press as handled so it does not go on to parent elements after the
                // dialog closes.
                e.Handled = true;
            });

        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Makes GrowlPanel the target for Growl messages while this dialog has focus, and
            // OnDeactivated releases it again.
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, true);
        }
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, false);
        }
    }
}
