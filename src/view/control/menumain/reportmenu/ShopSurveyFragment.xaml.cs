/*
 * Shows a store's trading statistics for a date range picked with two date pickers or four period
 * buttons. The buttons set the period key and the picker dates. A picker change, or the today
 * button, schedules RefreShUI. RefreShUI reads the pickers, keeps the range and a same-day flag in
 * fields, and then sends five HTTP posts: order figures, member and card summary, stored-value
 * totals, the payment-method pie and the revenue line chart. Each callback fills its text blocks
 * or chart only when the result reports success, so a failed call leaves the earlier values on
 * screen.
 */
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lorverel.module.runnable;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.view.control.menumain.reportmenu
{
    /// <summary>
    /// 门店交易统计 ShopSurveyFragment.xaml 的交互逻辑
    /// </summary>
    public partial class ShopSurveyFragment : BaseUserControl
    {
        /// <summary>
        /// Start and end of the range as formatted day strings. RefreShUI writes them and the
        /// request builders read them, appending the start-of-day and end-of-day times.
        /// </summary>
        private string mBeginDate, mEndDate;

        /// <summary>
        /// Series shown by the revenue line chart. The hourly-revenue callback replaces it with a
        /// new collection on every successful response.
        /// </summary>
        private SeriesCollection ChartSeries { get; set; }
        private ChartValues<ObservablePoint> ChartSerieValues { get; set; }
        /// <summary>
        /// Slices of the payment-method pie. It is created once and cleared and refilled on each
        /// response.
        /// </summary>
        private SeriesCollection PieSeriesCollection { get; set; }

        /// <summary>
        /// Period key ("day", "yesterday", "week" or "month") sent as the order-stat "type" and
        /// used to pick the comparison label.
        /// </summary>
        private string data_name = "day";
        /// <summary>
        /// True when the clamped start and end dates are equal. It chooses the date format and axis
        /// style of the revenue chart.
        /// </summary>
        private bool IsSameDate = true;

        public ShopSurveyFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            ChartSerieValues = new ChartValues<ObservablePoint>();
            PieSeriesCollection = new SeriesCollection();
            ChartSeries = new SeriesCollection();
            // Both bounds start as today before RefreShUI reads the pickers; RefreShUI then
            // overwrites them from the picker values.
            mBeginDate = mEndDate = DateUtils.SimpleFormat(DateTime.Now);
            RefreShUI();
        }

        protected override void InitView()
        {
            // The refresh time is formatted with the invariant culture, so it does not follow the
            // user's regional format.
            tbUpdataTime.Text = "数据更新时间:" + System.DateTime.Now.ToString(CultureInfo.InvariantCulture);
            //统计开始日期
            BeginDatePicker.SelectedDateChanged += (sender, args) =>
            {
                // Both pickers schedule RefreShUI through TaskManager.CoverTask with the same key
                // "RefreShUI", so a button that sets both dates goes through that one key.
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
                data_name = "day";
                rbNowDay.IsChecked = true;
                rbAgoDay.IsChecked = rbNowWeek.IsChecked = rbNowMonth.IsChecked = false;
                // If the pickers already hold today, setting them raises no SelectedDateChanged,
                // so this handler schedules the refresh itself.
                BeginDatePicker.SelectedDate = EndDatePicker.SelectedDate = DateTime.Today;
                TaskManager.CoverTask(RefreShUI, 200, "RefreShUI");
                args.Handled = true;
            };
            rbAgoDay.Click += (sender, args) =>
            {
                data_name = "yesterday";
                rbAgoDay.IsChecked = true;
                rbNowDay.IsChecked = rbNowWeek.IsChecked = rbNowMonth.IsChecked = false;
                // Unlike the today button, this handler does not schedule a refresh directly. It
                // relies on the picker change events set up above.
                BeginDatePicker.SelectedDate = EndDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
                args.Handled = true;
            };
            rbNowWeek.Click += (sender, args) =>
            {
                data_name = "week";
                rbNowWeek.IsChecked = true;
                rbAgoDay.IsChecked = rbNowDay.IsChecked = rbNowMonth.IsChecked = false;
                var now = System.DateTime.Today;
                // This moves back to the Monday of the current week. For example, on a Wednesday,
                // DayOfWeek is 3, so the offset is -2; on a Sunday (0) it is -6.
                var weekOfFirstDay = now.AddDays(-(((int)now.DayOfWeek + 6) % 7));
                // Begin becomes the week's Monday and end becomes today. The picker change events
                // then trigger the refresh.
                BeginDatePicker.SelectedDate = weekOfFirstDay;
                EndDatePicker.SelectedDate = now;
                args.Handled = true;
            };
            rbNowMonth.Click += (sender, args) =>
            {
                data_name = "month";
                rbNowMonth.IsChecked = true;
                rbAgoDay.IsChecked = rbNowWeek.IsChecked = rbNowDay.IsChecked = false;
                DateTime now = System.DateTime.Today;
                // For example, if today is the 17th, the range runs from the 1st to the 17th of
                // the same month and year.
                var firstDayOfMonth = new DateTime(now.Year, now.Month, 1);
                EndDatePicker.SelectedDate = now;
                BeginDatePicker.SelectedDate = firstDayOfMonth;
                args.Handled = true;
            };
        }

        private void RefreShUI()
        {
            // All picker reads and field writes run on the UI thread. The two loaders are called
            // after the fields are set because they build their requests from mBeginDate, mEndDate
            // and IsSameDate.
            RunOnUiThread(() =>
            {
                // If either picker is empty, both reset to today. Those assignments raise
                // SelectedDateChanged, which schedules a second refresh through the handlers in
                // InitView.
                if (!BeginDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
                {
                    BeginDatePicker.SelectedDate = DateTime.Today;
                    EndDatePicker.SelectedDate = DateTime.Today;
                }
                var begin_date = BeginDatePicker.SelectedDate.Value;
                // A future end date is clamped to today; for example, an end picker set to
                // tomorrow queries up to today. The begin date is not clamped.
                var end_date = EndDatePicker.SelectedDate.Value > DateTime.Today ? DateTime.Today : EndDatePicker.SelectedDate.Value;
                // The comparison uses the clamped end date. A range of today to tomorrow therefore
                // counts as a single day.
                IsSameDate = end_date.Equals(begin_date);
                mBeginDate = DateUtils.SimpleFormat(begin_date);
                mEndDate = DateUtils.SimpleFormat(end_date);
                LoadingOperatingData();
                ChartRendergraph();
            });
        }

        /// <summary>
        /// 加载统计数据
        /// </summary>
        private void LoadingOperatingData()
        {
            var paramsMap = new ParamsMap();
            // Only this order-stat request sends shop_id (empty) and the period type.
            paramsMap.Put("shop_id", "");
            paramsMap.Put("type", data_name);
            // The filter is one condition triple: field, "between", and "<begin> 00:00:00,<end>
            // 23:59:59". It is serialized as JSON and wrapped in an outer array.
            var array = new List<string> { "finish_time", "between", mBeginDate + " 00:00:00," + mEndDate + " 23:59:59" };
            paramsMap.Put("_search", "[" + JsonUtils.ToJson(array) + "]");
            //统计交易数量及概要
            var compareInfo = data_name switch
            {
                "day" => "较昨日:",
                "yesterday" => "较前日:",
                "week" => "较上周:",
                "month" => "较上月:",
                _ => "",
            };
            HttpRequester.Post<GetBackendOrderStat>(ApiClient.ORDER_BACKEND_ORDER_STAT, paramsMap, data =>
            {
                if (!data.IsSucceed()) return;
                var stat_result = data.result;
                tbDealCount.Text = stat_result.count;
                tbCountCompare.Text = compareInfo + stat_result.count_inc_rate;
                tbTurnover.Text = stat_result.original_price;
                tbTurnoverCompare.Text = compareInfo + stat_result.original_price_inc_rate;
                tbPerCapita.Text = stat_result.per_price;
                tbPerCapitaCompare.Text = compareInfo + stat_result.per_price_inc_rate;
                tbGrossMargin.Text = stat_result.product_profit_rate;
                tbProssProfitRate.Text = "毛利:" + stat_result.product_profit;
            });

            //会员数量统计
            paramsMap.Clear();
            array = new List<string> { "finish_time", "between", mBeginDate + " 00:00:00," + mEndDate + " 23:59:59" };
            paramsMap.Put("_search", "[" + JsonUtils.ToJson(array) + "]");
            HttpRequester.Post<GetVipAndCardSummaryResult>(ApiClient.VIP_AND_CARD_SUMMARY, paramsMap, data =>
            {
                if (!data.IsSucceed()) return;
                var summaryResult = data.result;
                tbVipCount.Text = summaryResult.total_member_count;
                tbCreatVipCount.Text = "+" + summaryResult.new_member_count;
                tbShopingCartCount.Text = summaryResult.total_shoppingcard_count;
                tbCreatShopingCartCount.Text = "+" + summaryResult.new_card_count;
                tbVipAmount.Text = summaryResult.vip_recharge_amount;
                tbShoppingCardAmount.Text = summaryResult.shoppingcard_recharge_amount;
            });

            //会员储值总计
            HttpRequester.Post<GetTotalVipAndShopCardResult>(ApiClient.GET_VIP_AND_SHOPCARD, new ParamsMap(), data =>
            {
                if (!data.IsSucceed()) return;
                var totalvipandshopcard = data.result;
                tbVipResidueAmount.Text = totalvipandshopcard.vip_wallet;
                tbVipTotalAmount.Text = totalvipandshopcard.vip_recharge_amount;
                tbVipAmountPay.Text = totalvipandshopcard.vip_consume_amount;
                tbShoppingCardResidueAmount.Text = totalvipandshopcard.shopping_card_wallet;
                tbShoppingCardTotalAmount.Text = totalvipandshopcard.shopping_card_recharge_amount;
                tbShoppngCardAmountPay.Text = totalvipandshopcard.shopping_card_consume_amount;
            });

        }

        /// <summary>
        /// 绘制支付方式饼图及交易金额图
        /// </summary>
        private void ChartRendergraph()
        {
            var paramsMap = new ParamsMap();
            var array = new List<string> { "finish_time", "between", mBeginDate + " 00:00:00," + mEndDate + " 23:59:59" };
            paramsMap.Put("_search", "[" + JsonUtils.ToJson(array) + "]");
            HttpRequester.Post<PieStatResult>(ApiClient.ORDER_PIE_STAT, paramsMap, data =>
            {
                if (!data.IsSucceed()) return;
                // Clearing first makes a successful response replace the old slices. A response
                // with no pay info leaves the pie empty.
                PieSeriesCollection.Clear();
                var payInfos = data.result.payInfo;
                if (payInfos != null && payInfos.Count > 0)
                {
                    foreach (var payInfo in data.result.payInfo)
                    {
                        // Each pay-info entry becomes one slice, titled "key:value", whose size is
                        // the value.
                        PieSeriesCollection.Add(new PieSeries
                        {
                            Title = payInfo.Key + ":" + payInfo.Value,
                            Values = new ChartValues<double> { payInfo.Value },
                            DataLabels = true,
                        });
                    }
                }
                // An empty pie is hidden and the gFanDiagram placeholder is shown in its place.
                if (PieSeriesCollection != null && PieSeriesCollection.Count > 0)
                {
                    gFanDiagram.Visibility = System.Windows.Visibility.Hidden;
                    pcFanDiagram.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    gFanDiagram.Visibility = System.Windows.Visibility.Visible;
                    pcFanDiagram.Visibility = System.Windows.Visibility.Hidden;
                }
                pcFanDiagram.Series = PieSeriesCollection;
            });
            paramsMap.Clear();
            // This request filters on "hour" instead of finish_time and asks for the
            // original_price item.
            var array1 = new List<string> { "hour", "between", mBeginDate + " 00:00:00," + mEndDate + " 23:59:59" };
            paramsMap.Put("_search", "[" + JsonUtils.ToJson(array1) + "]");//2021-02-01 00:00:00,2021-07-01 00:00:00
            paramsMap.Put("item", "original_price");
            // The callback parses with the range of its own request, not one picked since.
            var isSameDate = IsSameDate;
            HttpRequester.Post<OrderStatResult>(ApiClient.ORDER_STAT_BY_HOURNEW, paramsMap, data =>
            {
                if (!data.IsSucceed()) return;
                ChartSeries.Clear();
                ChartSerieValues.Clear();
                var stats = data.result;
                var pointTimes = new List<System.DateTime>();
                var pointValues = new ChartValues<decimal>();
                var format = "yyyy-MM-dd";
                // A one-day range is parsed with time of day; a longer range is parsed as dates
                // only. ParseExact throws if new_date does not match the chosen format.
                if (isSameDate)
                    format = "yyyy-MM-dd HH:mm:ss";

                foreach (var stat in stats)
                {
                    var tDateTime = DateTime.ParseExact(stat.new_date, format, CultureInfo.InvariantCulture);
                    var tDecimal = DecimalUtils.Trim2decimal(stat.value,2);
                    pointValues.Add(tDecimal);
                    pointTimes.Add(tDateTime);
                    // Only a one-day range that returns exactly one point gets an extra zero
                    // point, placed one hour before it at the front, so the line has two points to
                    // draw. For example, a point at 14:00:00 gets a zero at 13:00:00.
                    if (!(stats is { Count: 1 } && isSameDate))continue;
                    pointValues.Insert(0, decimal.Zero);
                    var preDateTime = new DateTime(tDateTime.Year, tDateTime.Month, tDateTime.Day, tDateTime.Hour > 0 ? tDateTime.Hour - 1 : 23, tDateTime.Minute, tDateTime.Second);
                    pointTimes.Insert(0, preDateTime);
                }
                // The X axis is rebuilt each time, showing times of day for one day and short
                // dates for longer ranges. Labels are taken by index from pointTimes, which stays
                // aligned with pointValues.
                Chart.AxisX.Clear();
                if (isSameDate)
                {
                    Chart.AxisX.Add(new Axis
                    {
                        Labels = pointTimes.Select(x => x.ToLongTimeString()).ToArray(),
                        LabelFormatter = value => DateTime.FromOADate(value).ToLongTimeString()
                    });
                }
                else
                {
                    Chart.AxisX.Add(new Axis
                    {
                        Labels = pointTimes.Select(x => x.ToShortDateString()).ToArray(),
                        LabelFormatter = value => DateTime.FromOADate(value).ToShortDateString()
                    });
                }
                AxisY.MinValue = 0;
                // The Y axis runs from zero to the largest value. With no points the maximum is
                // NaN, which LiveCharts treats as automatic scaling.
                AxisY.MaxValue = pointValues.Count > 0 ? (double) pointValues.Max(s => DecimalUtils.Trim(s, 2)) : double.NaN;
                var seriesCollection = new SeriesCollection
                {
                    new LineSeries
                    {
                        Title = "交易金额",
                        Values = pointValues,
                    }
                };
                // A new collection replaces the field, so the Clear above only empties the
                // previous collection.
                ChartSeries = seriesCollection;
                {
                    Chart.DataTooltip = new DefaultTooltip()
                    {
                        SelectionMode = TooltipSelectionMode.SharedXInSeries
                    };
                }
                // With no stats, the chart is hidden and the gChart placeholder is shown.
                if (stats != null && stats.Count > 0)
                {
                    gChart.Visibility = System.Windows.Visibility.Hidden;
                    Chart.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    gChart.Visibility = System.Windows.Visibility.Visible;
                    Chart.Visibility = System.Windows.Visibility.Hidden;
                }
                Chart.Series = ChartSeries;
            });
        }
    }
}
