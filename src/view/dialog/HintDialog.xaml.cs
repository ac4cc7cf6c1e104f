/*
 * Shows a hint whose closing depends on a flag. With shortcut keys enabled, Esc and the cancel
 * button close it; with them disabled, it counts down once a second from 180, shows the remaining
 * seconds, and closes itself at zero. SetHint sets the title text and returns the dialog for
 * chaining.
 */
using System.Windows;

namespace lorverel.view.dialog
{
    /// <summary>
    /// HintDialog.xaml 的交互逻辑
    /// </summary>
    public partial class HintDialog : BaseDialog
    {
        private bool isEnableShortcutKeys = true;
        public HintDialog(Window owner, bool isEnableShortcutKeys) : base(owner)
        {
            this.isEnableShortcutKeys = isEnableShortcutKeys;
            InitializeComponent();
        }

        protected override void InitData()
        {
        }

        protected override bool OnEscKeyDown()
        {
            if (isEnableShortcutKeys)
                    Close();
            // Returns true whether or not the dialog closed.
            return true;
        }

        protected override void InitView()
        {
            if (isEnableShortcutKeys)
            {
                util.ViewOnClick.OnClickDown(btCancel, (sender, e) =>
                {
                    Close();
                    e.Handled = true;
                });
            }
            else
            {
                SetCloseTime();
            }
        }
        /// <summary>
        /// Seconds left in the countdown; each tick takes one off, so the text goes from 179 down
        /// to 1 and the dialog closes on the 180th tick.
        /// </summary>
        int timeCount = 180;
        private void SetCloseTime()
        {
            // Each tick schedules the next one after 1000 ms, and the isClosed check ends the
            // chain when the dialog was closed earlier.
            PostDelay(() =>
            {
                if (isClosed)
                    return;
                timeCount--;
                if (timeCount > 0)
                {
                    tbCloseHint.Text = timeCount.ToString() + "秒后关闭";
                    SetCloseTime();
                }
                else
                {
                    Close();
                }
            }, 1000, true);
        }

        public HintDialog SetHint(string hint)
        {
            tvTitle.Text = hint;
            return this;
        }
    }
}
