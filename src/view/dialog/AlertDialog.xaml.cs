/*
 * Builds a confirm/cancel dialog with chained setters: SetHint and SetText fill the labels, and
 * SetClickListener stores the two callbacks and wires the buttons. Enter, the confirm button,
 * Escape and the cancel button each close the dialog and run the matching callback. Confirm is
 * refused if text was typed moments before.
 */
using System;
using System.Windows;
using System.Windows.Input;
using lorverel.hotkey;
using lorverel.util;

namespace lorverel.view.dialog {
    public partial class AlertDialog : BaseDialog {

        private Action _confirmAction; //确认按钮事件
        private Action _cancelAction; //取消按钮事件

        public AlertDialog(Window owner) : base(owner) {
            InitializeComponent();
        }


        protected override void InitData() {
            Map<Key, Action> keymap = new Map<Key, Action>();
            keymap.Put(Key.Enter, () => {
                long timeStamp = DateUtils.getTimeStamp();
                // BaseDialog sets mLastInputTimeStamp on each text input. An Enter within 400
                // timestamp units of typing counts as a too-fast action and only shows a warning.
                // On this path the callback runs before Close.
                if (timeStamp - 400 < mLastInputTimeStamp) {
                    ToastWaring("请勿操作过快", 2);
                    return;
                }

                _confirmAction?.Invoke();
                Close();
            }, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, keymap);
        }
        protected override bool OnEscKeyDown()
        {
            Close();
            _cancelAction?.Invoke();
            return true;
        }
        protected override void InitView() {

        }

        /// <summary>
        /// Call this before the dialog is shown, or the buttons have no click handlers. Either
        /// callback may be null and is then skipped. The button check uses a 200-unit window and
        /// closes before invoking.
        /// </summary>
        public AlertDialog SetClickListener(Action confirmAction = null, Action cancelAction = null) {
            _confirmAction = confirmAction;
            _cancelAction = cancelAction;

            ViewOnClick.OnClickDown(btConfirm, (object sender, MouseButtonEventArgs e) => {
                long timeStamp = DateUtils.getTimeStamp();
                if (timeStamp - 200 < mLastInputTimeStamp) {
                    ToastWaring("请勿操作过快", 2);
                    return;
                }

                Close();
                _confirmAction?.Invoke();
                e.Handled = true;
            });
            ViewOnClick.OnClickDown(btCancel, (object sender, MouseButtonEventArgs e) => {
                Close();
                _cancelAction?.Invoke();
                e.Handled = true;
            });
            return this;
        }

        public AlertDialog SetHint(string hint) {
            tvHint.Text = hint;
            return this;
        }

        public AlertDialog SetText(string confirm, string cancel ="取消") {
            tbSure.Text = confirm;
            tbEsc.Text = cancel;
            return this;
        }

    }
}
