/*
 * Confirmation dialog that counts down ten seconds, then closes and shuts the machine down unless
 * the user cancels first. The countdown callback checks isClosed before anything else, so after a
 * cancel it neither updates the text nor shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using lorverel.module.runnable;
using lorverel.util;

namespace lorverel.view.dialog
{
#nullable enable

    public class ShutdownDialog : AlertDialog
    {
        public ShutdownDialog(Window owner)
            : base(owner)
        {
            TaskManager.Countdown((cur) =>
            {
                if (isClosed) return true;
                RunOnUiThread(() =>
                {
                    // Updates the remaining seconds while above zero; at zero it closes the dialog
                    // and starts shutdown.
                    if (cur > 0)
                    {
                        tvHint.Text = $"{cur}秒后自动关机";
                    }
                    else
                    {
                        Close();
                        ProcessUtils.Shutdown();
                    }
                });
                return false;
            }, 10, 1, 1);

            tvHint.Text = "10秒后自动关机";
            // The only visible button closes the dialog, which cancels the shutdown through the
            // isClosed check.
            SetClickListener(Close, null);
            tbSure.Text = "取消(Enter)";
            btCancel.Visibility = Visibility.Hidden;
            Grid.ColumnDefinitions.RemoveAt(0);
        }
    }
#nullable disable
}
