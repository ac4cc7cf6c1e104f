/*
 * Abstract WPF user control base that fixes a setup order and gives subclasses a few helpers. On
 * initialization it runs InitData, InitView and then AfterInit. It sets isClosed once the control
 * is unloaded, so delayed or asynchronous callbacks can check it and stop. The helpers build
 * ParamsMap instances, run actions on the UI thread, show modal alert and hint dialogs owned by
 * the control's window, and run an action once after a delay.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using lorverel.util;
using lorverel.view.dialog;

namespace lorverel.view.control
{
    public abstract class BaseUserControl : UserControl
    {
        protected bool isClosed;

        

        protected abstract void InitData();


        protected abstract void InitView();


        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            InitData();
            InitView();
            AfterInit();
            // Pending timers and requests can outlive the control, and this flag is how their
            // callbacks can tell that it has been unloaded.
            this.Unloaded += (sender, args) =>
            {
                isClosed = true;
            };
        }


        protected virtual void AfterInit()
        {
        }


        protected ParamsMap Map()
        {
            return new ParamsMap();
        }


        protected ParamsMap Map(string key, string value)
        {
            return new ParamsMap().Put(key, value);
        }

        protected void RunOnUiThread(Action action)
        {
            // Dispatcher.Invoke is synchronous, so the calling thread waits until the action has
            // finished on the UI thread.
            Dispatcher.Invoke(action);
        }

        protected void AlertDialog(string hint, Action okAction = null, Action cancelAction = null,
            string okText = "确定", string cancelText = "取消")
        {
            AlertDialog dialog = new AlertDialog(Window.GetWindow(this));
            dialog.SetClickListener(okAction, cancelAction);
            // Each button label gets its keyboard shortcut appended, Enter for OK and ESC for
            // cancel.
            dialog.SetHint(hint).SetText(okText + "(Enter)", cancelText + "(ESC)");
            dialog.ShowDialog();
        }


        protected void HintDialog(string hint, bool isEnableShortcutKeys = true)
        {
            HintDialog txtDialog = new HintDialog(Window.GetWindow(this), isEnableShortcutKeys);
            txtDialog.SetHint(hint);
            txtDialog.ShowDialog();
        }

        protected void PostDelay(Action action, long delay = 100, bool runOnUIThead = true)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the action
            // can be sent to the UI thread. Stopping the timer inside the handler makes it fire
            // only once.
            Timer timer = new Timer(delay);
            timer.Elapsed += (o, e) =>
            {
                timer.Stop();
                if (runOnUIThead)
                    RunOnUiThread(action);
                else
                    action.Invoke();
            };
            timer.Start();
        }
    }
}
