/*
 * Turns presses on the digit, dot, backspace, function and confirm elements into calls on one
 * IKeyboardEventListener set through SetListener. The constructor builds the digit list and
 * attaches every handler once. Each handler reads mListener when it fires, so the listener can be
 * set or replaced later, and presses made before that are dropped.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace lorverel.view.control.keyboard
{
    /// <summary>
    /// KeyboardControl.xaml 的交互逻辑
    /// </summary>
    public partial class KeyboardControl : UserControl
    {
        private IKeyboardEventListener mListener;

        private List<KeyboardNumButton> mListButtonNum;
        private List<UIElement> mListButtonAll;

        public KeyboardControl()
        {
            InitializeComponent();
            InitData();
            InitView();
        }

        private void InitView()
        {
        }

        private void InitData()
        {
            // Order matters here: a button's index in this list is the digit string passed to
            // OnClickNum, so zero must stay first and nine last.
            mListButtonNum = new List<KeyboardNumButton>
            {
                zero,
                one,
                two,
                three,
                four,
                five,
                six,
                seven,
                eight,
                nine
            };

            mListButtonAll = new List<UIElement>(mListButtonNum) {ok};

            for (int i = 0; i < mListButtonNum.Count; i++)
            {
                var button = mListButtonNum[i];
                // Declared inside the loop so each closure captures its own digit rather than the
                // last loop value.
                var tag = i.ToString() ?? "";
                button.tvNum.Click += (o, e) => { mListener?.OnClickNum(tag); };
            }

            dot.tvNum.ClickMode = ClickMode.Release;
            dot.tvNum.Click += (o, e) =>
            {
                mListener?.OnClickDot();
                e.Handled = true;
            };

            back.Click += (o, e) =>
            {
                mListener?.OnClickBackspace();
                e.Handled = true;
            };

            // Function and confirm react on the tunnelling left-button-up and mark it handled, so
            // elements further along the route do not also respond to that release.
            fn.PreviewMouseLeftButtonUp += (o, e) =>
            {
                mListener?.OnClickFunctionButton();
                e.Handled = true;
            };

            ok.PreviewMouseLeftButtonUp += (o, e) =>
            {
                mListener?.OnClickConfirm();
                e.Handled = true;
            };

            bindListener();
        }

        /**
         * 设置功能按键文案
         */
        public void SetFnText(string fn)
        {
            tvFn.Text = fn;
        }

        public void SetOkTip(string tip)
        {
        }

        public void SetListener(IKeyboardEventListener listener)
        {
            mListener = listener;
        }

        private void bindListener()
        {
        }
    }
}
