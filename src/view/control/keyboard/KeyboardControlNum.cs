/*
 * A keypad made of plain Border elements, which have no Click event. Digit, delete and dot presses
 * are caught on the tunnelling left-button-up and passed to an IKeyboardEventListener. InitData
 * fills the digit list before IniView attaches handlers to it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace lorverel.view.control.keyboard
{
    /// <summary>
    /// KeyboardControlNum.xaml 的交互逻辑
    /// </summary>
    public partial class KeyboardControlNum : UserControl
    {
        private IKeyboardEventListener mListener;

        private List<Border> mListButtonNum;

        public KeyboardControlNum()
        {
            InitializeComponent();
            InitData();
            IniView();
        }

        private void IniView()
        {
            for (int i = 0; i < mListButtonNum.Count; i++)
            {
                var button = mListButtonNum[i];
                // Each closure keeps its own digit string taken from the list index, so the Border
                // at index 0 sends "0".
                var tag = i.ToString() ?? "";
                button.PreviewMouseLeftButtonUp += (o, e) =>
                {
                    mListener?.OnClickNum(tag);
                    // Marking the release handled keeps the same press from reaching other
                    // handlers along the route.
                    e.Handled = true;
                };
            }

            delete.PreviewMouseLeftButtonUp += (o, e) =>
            {
                mListener?.OnClickBackspace();
                e.Handled = true;
            };
            dot.PreviewMouseLeftButtonUp += (o, e) =>
            {
                mListener?.OnClickDot();
                e.Handled = true;
            };
        }

        private void InitData()
        {
            mListButtonNum = new List<Border>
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
        }


        public void SetListener(IKeyboardEventListener listener)
        {
            mListener = listener;
        }
    }
}
