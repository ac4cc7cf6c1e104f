/*
 * Lets the user pick a start and end time with four hour and minute sliders and hands the range
 * back as text. The window can be built with a range string, which InitData parses to preset the
 * sliders. Confirming checks that the end is not before the start, passes "H:MM--H:MM" to the
 * callback given through SetListener, and closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using lorverel.util;
using System.Globalization;

namespace lorverel.view.window
{
    /// <summary>
    /// TimeSelectedWindows.xaml 的交互逻辑
    /// </summary>
    public partial class TimeSelectedWindows : BaseWindow
    {
        /// <summary>
        /// Callback set by SetListener and invoked only from OnEnter, so closing through tbClose or
        /// a key press gives no result.
        /// </summary>
        private System.Action<string> mAction;
        private string TimeInfo = "";
        public TimeSelectedWindows(string time = "")
        {
            TimeInfo = time;
            InitializeComponent();
        }

        protected override void InitData()
        {
            if (!TimeInfo.NotEmpty()) return;
            try
            {
                // The input is expected in the form OnEnter writes, with a double dash, so
                // "8:00--17:30" splits into ["8:00", "", "17:30"] and the end time sits at index
                // 2. Any parse or index failure is caught and leaves the sliders at their XAML
                // values.
                var strArray = TimeInfo.Split('-');
                var strArray1 = strArray[0].Split(':');
                startHourSlider.Value = (double)strArray1[0].Parse();
                startMinuteSlider.Value = (double)strArray1[1].Parse();
                var strArray2 = strArray[2].Split(':');
                endHourSlider.Value = (double)strArray2[0].Parse();
                endMinuteSlider.Value = (double)strArray2[1].Parse();

            }
            catch (Exception e)
            {
                
            }
        }

        protected override void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });

            tbEnter.OnClickDown((sender, args) =>
            {
                OnEnter();
                args.Handled = true;
            });
        }

        public void SetListener(Action<string> action)
        {
            mAction = action;
        }

        private void OnEnter()
        {
            var startHour = startHourSlider.Value;
            var startMinute = startMinuteSlider.Value;
            var endHour = endHourSlider.Value;
            var endMinute = endMinuteSlider.Value;
            // Hours are compared first, and minutes matter only when the hours match. The next
            // check tests for matching hours with a 0.1 tolerance because slider values are
            // doubles, and an equal start and end passes.
            if (startHour > endHour)
            {
                Toast.WaringGlobal("结束时间不能小于开始时间");
                return;
            }
            if (Math.Abs(startHour - endHour) < 0.1 && startMinute > endMinute)
            {
                Toast.WaringGlobal("结束时间不能小于开始时间");
                return;
            }

            // Minutes are zero-padded but hours are not, so 8, 5, 17 and 30 give "8:05--17:30".
            var finalTime = $"{startHour.ToString(CultureInfo.InvariantCulture)}:{startMinute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0')}--{endHour.ToString(CultureInfo.InvariantCulture)}:{endMinute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0')}";
            mAction?.Invoke(finalTime);
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Any key press closes the window without calling the listener.
            base.OnKeyDown(e);
            Close();
        }
    }
}
