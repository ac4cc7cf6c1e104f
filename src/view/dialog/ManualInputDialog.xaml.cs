/*
 * Dialog for entering a card number through physical text input, the on-screen keypad
 * (crlKeyboard, through IKeyboardEventListener), or a Backspace hotkey. The enter button rejects
 * empty input with a warning toast; otherwise it passes the text to Action and closes. The dot,
 * function and confirm keypad callbacks do nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog
{
    /// <summary>
    /// ManualInputDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ManualInputDialog : BaseDialog, IKeyboardEventListener
    {
        public Action<string> Action;

        public ManualInputDialog(Window window) : base(window)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Registers Backspace as a hotkey for this dialog; REPLACE overwrites any existing
            // binding for the key in the map.
            Map<Key, Action> map = new Map<Key, Action>();
            map.Put(Key.Back, OnClickBackspace, KeyAlreadyExistAction.REPLACE);
            hotkey.HotKeyManager.Get().Register(this, map);
            crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            btClose.Click += (sender, args) =>
            {
                Close();
                args.Handled = true;
            };
            btEnter.Click += (sender, args) =>
            {
                OnClickEnter();
                args.Handled = true;
            };
        }

        private void OnClickEnter()
        {
            string number = tbInput.Text;
            // Empty input shows a warning and keeps the dialog open.
            if (number.IsEmpty())
            {
                Toast.WaringGlobal("卡号不能为空", 2);
                return;
            }
            // The callback runs before the dialog closes.
            Action?.Invoke(number);
            Close();
        }

     
        public void OnClickNum(string num)
        {
            tbInput.AppendText(num);
        }

        public void OnClickDot()
        {
            
        }

        public void OnClickBackspace()
        {
            // Drops the last character, e.g. "1234" becomes "123"; empty text is left as is.
            string input = tbInput.Text;
            int length = input.Length;
            if (length > 0)
                tbInput.Text = input.Substring(0, length - 1);
        }

        public void OnClickFunctionButton()
        {
        }

        public void OnClickConfirm()
        {
        }

        /// <summary>
        /// Typed text is always appended at the end, whatever the caret position.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            tbInput.AppendText(e.Text);
        }
    }
}
