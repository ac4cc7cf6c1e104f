/*
 * Shows the shift handover screen. Startup loads the current shift report and the first page of
 * past handovers. The report's id then fetches a detail record, which fills the summary fields and
 * the payment list. The history list is paged, and the page number can be typed on a calculator
 * popup through the keyboard listener callbacks. These callbacks share NowPage, TotalPage and
 * IsFirstInput. Logout needs the report to be loaded first; on success it opens the cash box, may
 * print, and closes the app.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware;
using lorverel.hardware.printer;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.Result;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.control.menumain.setting
{
    public partial class HandoverFragment : BaseUserControl, IKeyboardEventListener
    {
        /// <summary>
        /// One-based page of the history list; after each successful list response it is replaced
        /// by the server's current_page.
        /// </summary>
        private int NowPage = 1;
        /// <summary>
        /// Starts at 1, so DownPage does nothing until the first list response supplies last_page.
        /// </summary>
        private int TotalPage = 1;
        /// <summary>
        /// While true, the next digit replaces the page text instead of being appended to it; it is
        /// set again each time the popup opens.
        /// </summary>
        private bool IsFirstInput = true;

        public HandoverFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // The price summary is shown only when the staff permission check returns true.
            gShowSellPriceInfo.Visibility = ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_HANDOVER_PRICE) ? Visibility.Visible : Visibility.Collapsed;
            LoadHandoverReport();
            LoadHandoverHistoryList();
            // Registers this control to receive digit, backspace and confirm callbacks from the
            // on-screen keyboard.
            this.crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            // The print choice is stored as the strings "True" or "False" and restored at the end
            // of InitView; Logout reads the toggle itself rather than the stored value.
            this.tbHandoverPrint.Checked += (sender, args) =>
            {
                LocalData.Put("IS_PRINT_HANDOVER_DATA", "True", 0f);
                args.Handled = true;
            };
            this.tbHandoverPrint.Unchecked += (sender, args) =>
            {
                LocalData.Put("IS_PRINT_HANDOVER_DATA", "False", 0f);
                args.Handled = true;
            };



            this.btUpPage.Click += (sender, args) =>
            {
                UpPage();
                args.Handled = true;
            };

            this.btDownPage.Click += (sender, args) =>
            {
                DownPage();
                args.Handled = true;
            };

            this.rbEnterNewPage.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };

            // After the confirmation, the direct logout request is sent with no callbacks and the
            // app closes at once, without waiting for the response.
            this.bdClosed.OnClickDown((sender, args) =>
            {
                AlertDialog("确定直接退出吗",() => {
                    HttpRequester.Post<BaseResult>(ApiClient.LOGOUT_DIRECT, null, null, null);
                    App.CloseApp();
                }, null, "确定", "取消");
                args.Handled = true;
            });
            
            this.btnLogout.OnClickDown((sender, args) =>
            {
                Logout();
                args.Handled = true;
            });


            // Reprints whichever detail record is shown; its print_data is JSON parsed as rows of
            // strings.
            bdPrintData.OnClickDown((sender, args) => {
                if (mHandoverHistory != null) {
                    string printData = mHandoverHistory.print_data;
                    List<List<string>> ht = JsonUtils.FromJson<List<List<string>>>(printData, false);
                    PrintManager.Get().PrintHandoverTicket(ht);
                }
                args.Handled = true;
            });


            // Reloads the current shift's detail, replacing any history record being shown.
            gOnClickNowClasses.OnClickDown((sender, args) => {
                if (mHandoverReport != null) LoadHandoverDetial(mHandoverReport.report_id);
                args.Handled = true;
            });

            // A missing or empty stored value counts as printing enabled; any value other than
            // "True" turns it off.
            string isPrint = LocalData.Get("IS_PRINT_HANDOVER_DATA", "");
            if (StringExtensions.IsEmpty(isPrint) || isPrint.Equals("True"))
            {
                tbHandoverPrint.IsChecked = true;
            } else
            {
                tbHandoverPrint.IsChecked = false;
            }
        }

        private void OnClickNowPage(object sender, MouseButtonEventArgs e)
        {
            // Opening the popup also sets IsFirstInput, so the first digit typed overwrites the
            // page number shown.
            popCalculator.IsOpen = IsFirstInput = true;
            e.Handled = true;
        }

        /// <summary>
        /// Latest successful current-shift report; it stays null until a load succeeds, and Logout
        /// refuses to proceed while it is null.
        /// </summary>
        private HandoverReportResult mHandoverReport;

        private void LoadHandoverReport()
        {
            // isClosed is checked before sending and again in both callbacks, so a response
            // arriving after the control closes does not touch the UI.
            if (isClosed) return;
            HttpRequester.Post<HandoverReportResult>(ApiClient.HANDOVER_REPORT, Map(), (res) =>
            {
                if (isClosed)
                {
                    return;
                }
                if (res.IsSucceed())
                {
                    this.mHandoverReport = res;
                    this.tbNowClassesTime.Text = res.begin_time + "～" + res.end_time;
                    this.tbSn.Text = DeviceUtils.getSN();
                    this.tbNowStaff.Text = res.staff;
                    // Chains the detail request with report_id, so the summary panel shows the
                    // current shift.
                    LoadHandoverDetial(res.report_id);
                } else
                {
                    Toast.WaringGlobal(res.errmsg);
                }
            }, (error) =>
            {
                if (isClosed)
                {
                    return;
                }
                Toast.WaringGlobal(error);
            });
        }

        private void UpPage() {
            // The bound is checked before moving; the text updates at once, and the server's
            // current_page overwrites it when the list arrives.
            if (NowPage <= 1) return;
            NowPage--;
            tbNowPage.Text = NowPage.ToString();
            LoadHandoverHistoryList();
        }

        private void DownPage() {
            if (NowPage >= TotalPage) return;
            NowPage++;
            tbNowPage.Text = NowPage.ToString();
            LoadHandoverHistoryList();
        }

        /// <summary>
        /// Sends the page as "_page"; a successful response sets NowPage, TotalPage and both page
        /// labels from the server's paging data.
        /// </summary>
        private void LoadHandoverHistoryList() {
            ParamsMap map = new ParamsMap();
            map.Put("_page", NowPage.ToString());
            HttpRequester.Post<HandoverHistoryListResult>(ApiClient.HAND_OVER_HISTORY_LIST, map,(res) => {
                if (isClosed) return;
                if (res.IsSucceed()) {
                    HandoverHistoryList ht = res.result.list;
                    lvHandoverHistoryList.ItemsSource = ht.data;
                    lvHandoverHistoryList.Items.Refresh();
                    NowPage = ht.current_page;
                    TotalPage = ht.last_page;
                    tbNowPage.Text = NowPage.ToString();
                    tbTotailPage.Text = TotalPage.ToString();
                } else {
                    Toast.WaringGlobal(res.errmsg);
                }
            },(error) => {
                if (isClosed) return;
                Toast.WaringGlobal(error);
            });
        }

        private void Logout()
        {
            // With no report loaded, a reload is started, the user is asked to refresh, and no
            // logout request is sent.
            if (mHandoverReport == null)
            {
                LoadHandoverReport();
                Toast.WaringGlobal("请先刷新交接班数据");
                return;
            }
            ParamsMap map = Map("report_no", mHandoverReport.report_no);
            // Only on success are the cash box opened, the ticket printed when the toggle is
            // checked, the action recorded and the app closed; the error callback is null, so a
            // failed request shows nothing here.
            HttpRequester.Post<BaseResult>(ApiClient.LOGOUT, map, suc =>
            {
                if (suc.IsSucceed())
                {
                    CashBoxUtils.OpenCashBox();
                    if (tbHandoverPrint.IsChecked == true) PrintManager.Get().PrintHandoverTicket(mHandoverReport.print_data);
                    Toast.SuccessGlobal(suc.errmsg);
                    lorverel.util.LogHelper.OpRecord("交接班并退出");
                    Reporter.Get().handoverAndLogout();
                    App.CloseApp();
                }
                else
                {
                    Toast.WaringGlobal(suc.errmsg);
                }
            },null);
        }

        /// <summary>
        /// The detail record on screen, either the current shift or a clicked history item; the
        /// reprint button uses it.
        /// </summary>
        private HandoverHistory mHandoverHistory;


        /**
         * 加载交接班明细
         */
        private void LoadHandoverDetial(string id = "") {
            var map = Map("id", id);
            // Unlike the report and list loads, this callback does not check isClosed before
            // updating the UI.
            HttpRequester.Post<HandoverHistoryDetial>(ApiClient.HAND_OVER_REPORT_DETIAL, map, (suc) =>
            {
                if (suc.IsSucceed()) {
                    mHandoverHistory = suc.result;
                    RefreUI();
                } else {
                    Toast.WaringGlobal(suc.errmsg);
                }
            },null);
        }

        private void RefreUI() {
            if (mHandoverHistory == null) return;
            this.tbStaffName.Text = mHandoverHistory.staff_name;
            this.tbClassesSn.Text = mHandoverHistory.sn;
            this.tbBeginTime.Text = mHandoverHistory.begin_time;
            // The end-time field shows the record's create_time.
            this.tbEndTime.Text = mHandoverHistory.create_time;
            this.tbOriginPriceCont.Text = mHandoverHistory.sale_num;
            this.tbRefundPriceCont.Text = mHandoverHistory.refund_num;
            this.tbOriginPrice.Text = mHandoverHistory.original_price;
            this.tbRefundPrice.Text = mHandoverHistory.refund_price;
            this.tbMemberPrice.Text = mHandoverHistory.vip_recharge;
            this.tbShopCardPrice.Text = mHandoverHistory.card_recharge;
            this.tbTotailPrice.Text = mHandoverHistory.price;
            lvPayInfoList.ItemsSource = mHandoverHistory.pay_list;
            lvPayInfoList.Items.Refresh();
        }

        public void OnClickNum(string num) {
            Append(num);
        }

        private void Append(string num) {
            // For example, typing 1 then 2 after opening the popup gives "12", not the old page
            // followed by "12".
            if (IsFirstInput) {
                IsFirstInput = false;
                tbNowPage.Text = num;
            } else {
                tbNowPage.AppendText(num);
            }
        }

        public void OnClickDot() {
            
        }

        public void OnClickBackspace() {
            // Removes the last character; empty text is left unchanged.
            string res = tbNowPage.Text;
            int len = res.Length;
            if (len > 0) tbNowPage.Text = res.Substring(0, len - 1);
        }

        public void OnClickFunctionButton() {
            
        }

        public void OnClickConfirm() {
            string res = tbNowPage.Text;
            // An out-of-range page, such as 0, or 7 when TotalPage is 5, restores the text to
            // NowPage and keeps the popup open; a valid page loads that page and closes the popup.
            int page = DecimalUtils.ParseInt(res);
            if (page < 1 || page > TotalPage) {
                tbNowPage.Text = NowPage.ToString();
            } else {
                NowPage = page;
                tbNowPage.Text = NowPage.ToString();
                LoadHandoverHistoryList();
                popCalculator.IsOpen = false;
            }
        }

        private void OnClickShowHandoverDetial(object sender, MouseButtonEventArgs e) {
            // Finds the ListBoxItem that contains the clicked element; a click outside any item
            // returns early and leaves the event unhandled.
            ListBoxItem item = ItemsControl.ContainerFromElement(lvHandoverHistoryList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null) return;
            HandoverHistory hh = item.DataContext as HandoverHistory;
            if (hh != null) LoadHandoverDetial(hh.id);
            e.Handled = true;
        }
    }
}
