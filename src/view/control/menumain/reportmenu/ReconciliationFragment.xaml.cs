/*
 * Shows a store payment summary for a chosen date range. Two date pickers and four quick-range
 * radio buttons each schedule RefreShUI through TaskManager.CoverTask, all with the key
 * "RefreShUI" and the value 200. RefreShUI runs on the UI thread: it reads both pickers, drops
 * incomplete or reversed ranges, and caps the end date at today. It then posts the range to the
 * store pay summary API and binds the returned list to lbPayList.
 */
using System;
using System.Windows.Controls;

using lorverel.module.runnable;
using lorverel.net;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.view.control.menumain.reportmenu
{
    /// <summary>
    /// ReconciliationFragment.xaml 的交互逻辑
    /// </summary>
    public partial class ReconciliationFragment : BaseUserControl
    {
        public ReconciliationFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            RefreShUI();
        }

        protected override void InitView()
        {
            BeginDatePicker.SelectedDateChanged += (sender, args) =>
            {
                // Marking the routed event handled stops enclosing elements from reacting to this
                // picker's date change.
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            EndDatePicker.SelectedDateChanged += (sender, args) =>
            {
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            rbNowDay.Click += (sender, args) =>
            {
                // Each quick-range handler sets all four check states itself, so exactly one
                // button shows as selected after a click.
                rbNowDay.IsChecked = true;
                rbAgoDay.IsChecked = rbNowWeek.IsChecked = rbNowMonth.IsChecked = false;
                // Assigning the pickers also raises their SelectedDateChanged handlers, which
                // schedule the same "RefreShUI" task again.
                BeginDatePicker.SelectedDate = EndDatePicker.SelectedDate = DateTime.Today;
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            rbAgoDay.Click += (sender, args) =>
            {
                rbAgoDay.IsChecked = true;
                rbNowDay.IsChecked = rbNowWeek.IsChecked = rbNowMonth.IsChecked = false;
                BeginDatePicker.SelectedDate = EndDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            rbNowWeek.Click += (sender, args) =>
            {
                rbNowWeek.IsChecked = true;
                rbAgoDay.IsChecked = rbNowDay.IsChecked = rbNowMonth.IsChecked = false;
                DateTime now = DateTime.Today;
                // This steps back to Monday of the current week, with Sunday treated as the last
                // day. For Sunday (0), (0+6)%7=6 goes back six days. For Wednesday (3), (3+6)%7=2
                // goes back two days.
                DateTime monday = now.AddDays(-(((int)now.DayOfWeek + 6) % 7));
                BeginDatePicker.SelectedDate = monday;
                EndDatePicker.SelectedDate = now;
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            rbNowMonth.Click += (sender, args) =>
            {
                rbNowMonth.IsChecked = true;
                rbAgoDay.IsChecked = rbNowWeek.IsChecked = rbNowDay.IsChecked = false;
                DateTime now = DateTime.Today;
                DateTime firstDay = new DateTime(now.Year, now.Month, 1);
                EndDatePicker.SelectedDate = now;
                BeginDatePicker.SelectedDate = firstDay;
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
        }

        void RefreShUI()
        {
            RunOnUiThread(() =>
            {
                // With either date cleared, no request is sent and lbPayList keeps its previous
                // items.
                if (!BeginDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
                {
                    return;
                }
                DateTime beginDate = BeginDatePicker.SelectedDate.Value;
                DateTime endDate = EndDatePicker.SelectedDate.Value;
                // A begin date later than the end date is ignored the same way, with no request
                // and no change to the list.
                if (beginDate > endDate)
                {
                    return;
                }
                // 不能超过今天
                if (endDate > DateTime.Today)
                {
                    // For example, an end date of tomorrow is sent as today.
                    endDate = DateTime.Today;
                }
                string begin_date = DateUtils.SimpleFormat(beginDate);
                string end_date = DateUtils.SimpleFormat(endDate);
                ParamsMap paramsMap = new ParamsMap();
                paramsMap.Put("start_date", begin_date);
                paramsMap.Put("end_date", end_date);
                net.HttpRequester.HttpRequester.Post<GetStorePaySummaryResylt>(ApiClient.STORE_PAY_SUMMARY, paramsMap, (data) =>
                {
                    // A failed result returns early, so the previously shown list stays in place.
                    if (!data.IsSucceed())
                    {
                        return;
                    }
                    var listData = data.result;
                    // 应用数据到UI
                    lbPayList.ItemsSource = listData;
                }, null);
            });
        }
    }
}
