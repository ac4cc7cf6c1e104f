/*
 * A numeric keypad control with a dot key, a lower-left key, three labelled function keys and an
 * OK key, which forwards each press to one listener given through SetListener. Handlers are wired
 * once in the constructor and read mListener at click time, so the listener can be set or replaced
 * later; with none set, presses do nothing. The Set methods only change labels and font size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using lorverel.util;

namespace lorverel.view.control.keyboard
{
    public partial class KeyboardMoreFunction : UserControl
    {
        private KeyboardMoreFunctionListener mListener;
        private List<KeyboardNumButton> mListButtonNum;
        private List<UIElement> mListButtonAll;

        public KeyboardMoreFunction()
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
            // A button's index in this list is the digit it reports, so the buttons must stay in
            // order from zero to nine.
            mListButtonNum = new List<KeyboardNumButton> {zero, one, two, three, four, five, six, seven, eight, nine};
            mListButtonAll = new List<UIElement>(mListButtonNum) {ok};
            for (var i = 0; i < mListButtonNum.Count; i++)
            {
                var button = mListButtonNum[i];
                // The per-iteration local gives each closure its own digit, so the button at index
                // 7 reports "7" rather than the loop's final value.
                var num = i + "";
                button.tvNum.Click += (o, e) => { mListener?.OnClickNum(num); };
            }

            // Release mode makes the dot key fire when the mouse button is let go rather than when
            // it is pressed.
            dot.tvNum.ClickMode = ClickMode.Release;
            dot.tvNum.Click += (o, e) =>
            {
                mListener?.OnClickDot();
                // Marking the event handled stops it bubbling to parent elements, which would
                // otherwise see the same click.
                e.Handled = true;
            };
            LeftLowerFn.Click += (o, e) =>
            {
                mListener?.OnClickLeftLowerFn();
                e.Handled = true;
            };
            ViewOnClick.OnClickDown(tvFristFn, (sender, args) =>
            {
                mListener?.OnClickFristFunctionButton();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(tvSecondFn, (sender, args) =>
            {
                mListener?.OnClickSecondFunctionButton();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(tvTirdlyFn, (sender, args) =>
            {
                mListener?.OnClicktTirdlyFunctionButton();
                args.Handled = true;
            });
            // The preview event fires in the tunnelling phase, before child elements of ok handle
            // the release.
            ok.PreviewMouseLeftButtonUp += (sender, args) =>
            {
                mListener?.OnClickConfirm();
                args.Handled = true;
            };
            bindListener();
        }

        public void SetFristFnText(string fn)
        {
            tbFristFn.Text = fn;
        }

        public void SetSecondFnText(string fn)
        {
            tbSecondFn.Text = fn;
        }

        public void SetTirdlyFnText(string fn)
        {
            tbTirdlyFn.Text = fn;
        }

        public void SetLeftLowerFnTextAndFontSize(string fn, int size)
        {
            LeftText.Text = fn;
            // FontSize is in device-independent units.
            LeftText.FontSize = size;
        }

        public void SetOkTip(string tip)
        {
        }

        public void SetListener(KeyboardMoreFunctionListener listener)
        {
            mListener = listener;
        }

        private void bindListener()
        {
        }
    }
}
