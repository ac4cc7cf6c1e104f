/*
 * Shows a paged list of finished orders for a date range, filtered by order type, payment method,
 * operator and order-number text. Every filter change sets NowPage back to 1 and schedules
 * LoadOrderList through TaskManager.CoverTask, always with a 200 ms delay and the key
 * "LoadOrderList". LoadOrderList reads the controls on the UI thread and posts "_page" plus a JSON
 * "_search" list of [field, operator, value] triples. A successful reply fills the list, the page
 * counters and the operator and pay-method choices. The on-screen keyboard types into the search
 * box, the calculator popup edits the page number, and opening an order shows a modal dialog whose
 * closing reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using lorverel.module;
using lorverel.module.runnable;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.keyboard;
using lorverel.view.dialog;

namespace lorverel.view.control.menumain.reportmenu
{
    /// <summary>
    /// Interaction logic for PipeliningFragment.xaml
    /// </summary>
    public partial class PipeliningFragment : BaseUserControl, IKeyboardEventListener
    {
        /// <summary>
        /// Replaced by the staff_list of each successful reply; LoadOrderList uses it to turn the
        /// chosen operator name into a staff id.
        /// </summary>
        private List<Staff> StaffList;
        /// <summary>
        /// Set when the page popup opens, so the first digit typed replaces the page text instead
        /// of appending to it.
        /// </summary>
        private bool IsFirstInput = false;

        /// <summary>
        /// Order number to open right after initialisation; when empty, no detail dialog opens.
        /// </summary>
        private readonly string mInfo = "";

        /// <summary>
        /// 1-based page sent as "_page"; LastPage comes from the server's last_page and bounds
        /// next-page and page entry.
        /// </summary>
        private int NowPage = 1;
        private int LastPage = 1;

        public PipeliningFragment(string info = "") : base()
        {
            this.mInfo = info;
            InitializeComponent();
        }

        protected override void InitData()
        {
            this.StaffList = new List<Staff>();

            // Routes keyboard callbacks here: Append and BackSpace edit the search box, and
            // OnEnter reloads.
            this.crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            //点击订单查看详情
            MouseEventBinder.BindListBoxButtonUpEvent<OrderDetils>(this.lvOrder, order => {
                // The clicked order's number and its own type are passed on, so the dialog knows
                // which kind of document to show.
                ShowOrderDetail(order.no, order.getOrderType());
            });

            // Any date change restarts from page 1, because the old page number may not exist in
            // the new range.
            this.BeginDatePicker.SelectedDateChanged += (sender, args) => {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.EndDatePicker.SelectedDateChanged += (sender, args) =>
            {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.rbNowDay.Click += (sender, args) => {
                this.NowPage = 1;
                this.rbNowDay.IsChecked = true;
                this.rbAgoDay.IsChecked = this.rbNowWeek.IsChecked = this.rbNowMonth.IsChecked = false;
                // Setting SelectedDate can also raise the SelectedDateChanged handlers above,
                // which schedule the same keyed load.
                this.EndDatePicker.SelectedDate = this.BeginDatePicker.SelectedDate = DateTime.Today;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.rbAgoDay.Click += (sender, args) => {
                this.NowPage = 1;
                this.rbAgoDay.IsChecked = true;
                this.rbNowDay.IsChecked = this.rbNowWeek.IsChecked = this.rbNowMonth.IsChecked = false;
                this.EndDatePicker.SelectedDate = this.BeginDatePicker.SelectedDate = DateTime.Today.AddDays(-1);
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.rbNowWeek.Click += (sender, args) => {
                this.NowPage = 1;
                this.rbNowWeek.IsChecked = true;
                this.rbAgoDay.IsChecked = this.rbNowDay.IsChecked = this.rbNowMonth.IsChecked = false;
                DateTime today = DateTime.Today;
                // Steps back to Monday. Sunday has DayOfWeek 0, so (0+6)%7 = 6 days back;
                // Wednesday has 3, so (3+6)%7 = 2 days back.
                DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                this.BeginDatePicker.SelectedDate = monday;
                this.EndDatePicker.SelectedDate = today;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.rbNowMonth.Click += (sender, args) => {
                this.NowPage = 1;
                this.rbNowMonth.IsChecked = true;
                this.rbAgoDay.IsChecked = this.rbNowWeek.IsChecked = this.rbNowDay.IsChecked = false;
                DateTime today = DateTime.Today;//今天
                DateTime monthStart = new DateTime(today.Year, today.Month, 1);//本月第一天
                this.EndDatePicker.SelectedDate = today;
                this.BeginDatePicker.SelectedDate = monthStart;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.btSearch.Click += (sender, args) => {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.btRefresh.Click += (sender, args) => {
                // Unlike the other triggers, refresh keeps the current page.
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.btUpPage.Click += (sender, args) => {
                // The page buttons stay inside 1..LastPage and only reload when the page actually
                // changes.
                if(this.NowPage > 1){
                    this.NowPage--;
                    TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                }
                args.Handled = true;
            };

            this.btDownPage.Click += (sender, args) => {
                if (this.NowPage < this.LastPage)
                {
                    this.NowPage++;
                    TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                }
                args.Handled = true;
            };

            // LoadOrderList compares against these labels: "全部" means no type filter, and the
            // others map to server type values.
            this.cbOrderType.ItemsSource = new List<String> { "全部", "销售单", "退货单", "收款" };
            this.cbOrderType.SelectionChanged += (sender, args) => {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.cbPayMethod.SelectionChanged += (sender, args) =>
            {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.cbOperator.SelectionChanged += (sender, args) =>
            {
                this.NowPage = 1;
                TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
                args.Handled = true;
            };

            this.rbEnterNewPage.Click += (_sender, args) =>
            {
                // Runs the same validation as the popup's confirm key.
                this.OnClickConfirm();
                args.Handled = true;
            };

            // First load. It returns without a request if either date picker has no date.
            this.LoadOrderList();

            this.cbOrderType.Text = "全部";



        }

        protected override void AfterInit()
        {
            // An order number handed to the constructor is opened as a sale after a 100 ms delay.
            if (mInfo.IsEmpty()) return;
            this.PostDelay(() => {
                this.ShowOrderDetail(mInfo, "销售单");
            }, 100);
        }

        public void Append(string input)
        {
            // Keyboard characters go to the order-number search box, not the page box.
            crlSearch.AppendText(input);
        }

        private void AppendV2(string input)
        {
            // The first digit after opening the popup overwrites the page text; later digits
            // append to it.
            if (IsFirstInput)
            {
                IsFirstInput = false;
                tbNowPage.Text = input;
            }
            else
            {
                tbNowPage.AppendText(input);
            }
        }

        /// <summary>
        /// Enter reloads from page 1 with the current filters.
        /// </summary>
        public void OnEnter()
        {
            this.NowPage = 1;
            TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
        }

        public void BackSpace()
        {
            // Removes one trailing character. An empty box is left alone, and a single character
            // is cleared.
            String input = crlSearch.Text;
            int length = input.Length;
            switch (length)
            {
                case 0:
                    break;

                case 1:
                    crlSearch.Clear();
                    break;

                default:
                    crlSearch.Text = input.Substring(0, length - 1);
                    break;
            }
        }

        private void OnClickNowPage(object sender, MouseButtonEventArgs e)
        {
            // Opens the page popup and arms first-input replacement.
            popCalculator.IsOpen = IsFirstInput = true;
            e.Handled = true;
        }

        private void LoadOrderList()
        {
            //如果开始时间或结束时间为空，或开始时间大于结束时间 return
            RunOnUiThread(() => {
                // No request is sent unless both dates are set and begin is not after end.
                if (!BeginDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue) return;
                DateTime beginDate = BeginDatePicker.SelectedDate.Value;
                DateTime endDate = EndDatePicker.SelectedDate.Value;
                if (beginDate > endDate) return;
                // Dates after today are cut back to today before they are formatted.
                if (endDate > DateTime.Today) endDate = DateTime.Today;

                string begin = DateUtils.SimpleFormat(beginDate);
                string end = DateUtils.SimpleFormat(endDate);

                ParamsMap map = new ParamsMap();

                //带入页码参数
                map.Put("_page", NowPage);

                List<List<string>> searchs = new List<List<string>>();
                // One "between" filter covers whole days: for example, begin and end on the same
                // day give "day 00:00:00,day 23:59:59".
                List<string> dates = new List<string> { "finish_time", "between", $"{begin} 00:00:00,{end} 23:59:59" };
                searchs.Add(dates);

                string searchText = this.crlSearch.Text;
                if (searchText.NotEmpty())
                {
                    List<string> filter = new List<string> { "no", "like", $"%{searchText}%" };
                    searchs.Add(filter);
                    // The search text is used once and then cleared, so a later page change or
                    // reload drops the order-number filter.
                    this.crlSearch.Clear();
                }

                string orderTypeSrarch = this.cbOrderType.Text;
                if (orderTypeSrarch.NotEmpty() && !orderTypeSrarch.Equals("全部"))
                {
                    // Turns the visible label into the server's type value; any other text falls
                    // back to the last arm.
                    string typeValue = orderTypeSrarch switch
                    {
                        "销售单" => "点单",
                        "退货单" => "退货",
                        "收款" => "收款",
                        _ => "销售单",
                    };
                    List<string> filter = new List<string> { "type", "=", typeValue };
                    searchs.Add(filter);
                }

                string payMethodSrarch = this.cbPayMethod.Text;
                if (payMethodSrarch.NotEmpty() && !payMethodSrarch.Equals("全部"))
                {
                    List<string> filter = new List<string> { "name", "=", payMethodSrarch };
                    searchs.Add(filter);
                }

                try
                {
                    // Staff who may see only their own flow, and not all flow, are always filtered
                    // to their own staff id from the locally stored STAFF_NO. In that case the
                    // operator combo is ignored, and an unknown staff number sends an empty id.
                    if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_ONLY_BILL_FLOW) && !ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_ALL_BILL_FLOW))
                    {
                        //无权限
                        string no = LocalData.Get("STAFF_NO", "");
                        Staff staff = ShopConfigUtils.Get().GetStaffByNo(no);
                        List<string> filter = new List<string> { "staff_id", "=", staff?.id ?? "" };
                        searchs.Add(filter);
                    }
                    else
                    {
                        string operatorText = this.cbOperator.Text;
                        if (operatorText.NotEmpty() && !operatorText.Equals("全部"))
                        {
                            try
                            {
                                // First throws when no listed staff has that name. The empty catch
                                // then leaves the operator unfiltered. Entries with id "-1" are
                                // never matched.
                                Staff search = StaffList.Where(staff => staff.id != "-1" && staff.name.Equals(operatorText)).First();
                                List<string> filter = new List<string> { "staff_id", "=", search.id ?? "" };
                                searchs.Add(filter);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                }
                catch (Exception exception)
                {
                    // A failure here only logs a warning; the request still goes out with whatever
                    // filters were added before it.
                    LogHelper.Warn($"流水查询异常：{exception.Message}");
                }



                map.Put("_search", JsonUtils.ToJson(searchs));



                net.HttpRequester.HttpRequester.Post<OrderListResult>(ApiClient.GET_ORDER_LIST, map, data =>
                {
                    // The reply may arrive after the view is closed, so it is dropped then instead
                    // of updating the controls.
                    if (isClosed) return;
                    if (data.IsSucceed())
                    {
                        lvOrder.ItemsSource = data.result.list.data;

                        LastPage = data.result.list.last_page;

                        this.StaffList = data.result.staff_list;

                        List<string> staffNameList = new List<string>();
                        if (this.StaffList != null && this.StaffList.Count > 0)
                        {
                            staffNameList.AddRange(this.StaffList.Select(staff => staff.name));
                        }
                        // "全部" is put first so the operator choice can default to "no filter".
                        staffNameList.Insert(0, "全部");
                        this.cbOperator.ItemsSource = staffNameList;

                        List<string> pay_methods = data.result.pay_method_list.Values.ToList();
                        pay_methods.Insert(0, "全部");
                        this.cbPayMethod.ItemsSource = pay_methods;

                        // Defaults are set only when the text is empty, so a chosen payment method
                        // or operator stays selected across reloads.
                        if (this.cbPayMethod.Text.IsEmpty()) this.cbPayMethod.Text = "全部";
                        if (this.cbOperator.Text.IsEmpty()) this.cbOperator.Text = "全部";

                        // Staff without all-flow auth never see the operator filter, which matches
                        // the forced staff filter applied before the request.
                        if(!ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_ALL_BILL_FLOW)) RunOnUiThread(() => {
                            this.cbOperator.Visibility = Visibility.Collapsed;
                        });

                        // The page box is overwritten with the loaded page, which discards any
                        // partial entry in the popup.
                        tbNowPage.Text = NowPage.ToString();
                        tbTotailPage.Text = LastPage.ToString();

                    }
                    else
                    {
                        Toast.WaringGlobal(data.getErrMsg());
                    }

                }, err => {
                    if (isClosed) return;
                    Toast.WaringGlobal(err);
                });
            });
        }

        public void OnClickNum(string num)
        {
            // Calculator digits go to the page box through the first-input logic.
            AppendV2(num);
        }

        public void OnClickDot()
        {
        }

        public void OnClickBackspace()
        {
            // Same trimming rule as BackSpace, applied to the page box.
            String input = tbNowPage.Text;
            int length = input.Length;
            switch (length)
            {
                case 0:
                    break;

                case 1:
                    tbNowPage.Clear();
                    break;

                default:
                    tbNowPage.Text = input.Substring(0, length - 1);
                    break;
            }
        }

        public void OnClickFunctionButton()
        {
        }

        public void OnClickConfirm()
        {
            String input = this.tbNowPage.Text;
            int newPage = DecimalUtils.ParseInt(input);
            // With LastPage 5, input "7" puts back the current page and leaves the popup open.
            // Input "3" sets page 3, schedules a load and closes the popup.
            if (newPage < 1 || newPage > this.LastPage)
            {
                tbNowPage.Text = NowPage.ToString();
                return;
            }
            this.NowPage = newPage;
            tbNowPage.Text = NowPage.ToString();
            TaskManager.CoverTask(LoadOrderList, 200, "LoadOrderList");
            popCalculator.IsOpen = false;

        }

        private void ShowOrderDetail(string no, string type)
        {
            // The search box is cleared first, so the reload after the dialog closes is not
            // filtered by the old text.
            crlSearch.Clear();
            this.overlayGrid.Visibility = Visibility.Visible;
            Window window = Window.GetWindow(this);
            OrderDetailDialog orderDetailDialog = new OrderDetailDialog(window, no, type);
            // When the dialog closes, the overlay is hidden and the list reloads so that changes
            // made in the dialog show up.
            orderDetailDialog.Closed += (sender, args) => {
                this.overlayGrid.Visibility = Visibility.Collapsed;
                this.LoadOrderList();
            };
            // ShowDialog blocks until the dialog closes; the overlay dims this view until then.
            orderDetailDialog.ShowDialog();


        }







    }
}
