/*
 * A numeric keypad that forwards digit, backspace and confirm presses to an IKeyboardEventListener
 * and gives the digit buttons hover and pressed backgrounds. InitData must run before IniView,
 * because IniView walks mListButtonNum to attach both the brushes and the click handlers. The
 * listener is read at click time, so SetListener may be called after construction, and presses
 * before it are ignored.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lorverel.view.control.keyboard
{
    /// <summary>
    /// KeyboardControlForNumber.xaml 的交互逻辑
    /// </summary>
    public partial class KeyboardControlForNumber : UserControl
    {
        private IKeyboardEventListener mListener;

        private List<KeyboardNumButton> mListButtonNum;
        private List<UIElement> mListButtonAll;

        public KeyboardControlForNumber()
        {
            InitializeComponent();
            InitData();
            IniView();
            BindListener();
        }

        private void IniView()
        {
            Color backgroundColorNormal = Color.FromRgb(0xFF, 0xFF, 0xFF); //按钮正常背景色
            Color backgroundColorMouseHover = Color.FromRgb(0xEE, 0xEE, 0xEE); //按钮上浮背景色
            Color backgroundColorMouseDown = Color.FromRgb(0x99, 0x99, 0x99); //按钮按下背景色
            SolidColorBrush buttonBackgroundNormal = new SolidColorBrush
            {
                Color = backgroundColorNormal
            };

            // Every digit button shares the one normal brush but gets its own hover and pressed
            // brushes through HandyControl's BackgroundSwitchElement attached properties.
            for (int i = 0; i < mListButtonNum.Count; i++)
            {
                var button = mListButtonNum[i];
                var b = button.tvNum;
                b.Background = buttonBackgroundNormal;
                b.SetValue(HandyControl.Controls.BackgroundSwitchElement.MouseHoverBackgroundProperty, new SolidColorBrush
                {
                    Color = backgroundColorMouseHover
                });
                b.SetValue(HandyControl.Controls.BackgroundSwitchElement.MouseDownBackgroundProperty, new SolidColorBrush
                {
                    Color = backgroundColorMouseDown
                });
                // The list index doubles as the digit, so the button at index 4 sends "4".
                var tag = i.ToString() ?? "";
                b.Click += (o, e) =>
                {
                    mListener?.OnClickNum(tag);
                    e.Handled = true;
                };
            }

            back.Click += (o, e) =>
            {
                mListener?.OnClickBackspace();
                e.Handled = true;
            };
            // Confirm fires as soon as the left button goes down, and the event is marked handled
            // so it goes no further.
            ok.MouseLeftButtonDown += (o, e) =>
            {
                mListener?.OnClickConfirm();
                e.Handled = true;
            };
        }

        private void InitData()
        {
            // Digits are listed in ascending order so each index equals its digit value.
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
        }


        public void SetListener(IKeyboardEventListener listener)
        {
            mListener = listener;
        }

        private void BindListener()
        {
        }
    }
}
