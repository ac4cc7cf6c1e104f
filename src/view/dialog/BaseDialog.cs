/*
 * Base for the dialogs. It sets the owner and a no-resize style, fits an oversized dialog to the
 * primary screen when it loads, records the time of the last text input for the fast-action checks
 * in subclasses, and closes on Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using lorverel.util;
using lorverel.view.window;

namespace lorverel.view.dialog
{
    public abstract class BaseDialog : BaseWindow
    {
        protected long mLastInputTimeStamp;

        protected BaseDialog(Window owner)
        {
            // The owner is set only when one is given, so a null owner leaves the dialog unowned.
            if (owner != null)
            {
                Owner = owner;
            }
            try
            {
                ShowInTaskbar = false;
                Style = Application.Current.Resources["for_noresize_window"] as Style;
            }
            catch (Exception)
            {
            }
            Loaded += (object sender, RoutedEventArgs args) =>
            {
                try
                {
                    double screenWidth = SystemParameters.FullPrimaryScreenWidth;
                    double screenHeight = SystemParameters.FullPrimaryScreenHeight;
                    // Nothing changes unless the width or height exceeds the primary screen.
                    if (!(Width > screenWidth) && !(Height > screenHeight))
                        return;
                    // Shrinks the dialog to 80% of screen width at the same aspect ratio, then to
                    // 80% of height if it is still too tall. Example on 1920x1080: an 800x1200
                    // dialog has ratio 1.5 and becomes 1536x2304; that exceeds 864, so it ends at
                    // 576x864.
                    double ratio = Height / Width;
                    Width = screenWidth * 0.8f;
                    Height = Width * ratio;
                    if (Height > screenHeight * 0.8f)
                    {
                        Height = screenHeight * 0.8f;
                        Width = Height / ratio;
                    }
                    Scaled = true;
                    CenterWindowOnScreen();
                }
                catch (Exception)
                {
                }
            };
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            mLastInputTimeStamp = DateUtils.getTimeStamp();
        }

        protected override bool OnEscKeyDown()
        {
            Close();
            return true;
        }

        /// <summary>
        /// Throws TaskException, so control never returns to the caller.
        /// </summary>
        protected void Error(string errMsg, string code = "1")
        {
            throw new TaskException(errMsg, code);
        }
    }
}
