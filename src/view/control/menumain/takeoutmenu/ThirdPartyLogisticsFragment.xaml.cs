/*
 * Shows the store's order list, loaded from the server with an optional status filter chosen
 * through four tab buttons. Staff can narrow the loaded list locally by typing or entering part of
 * an order number, pickup code or daily serial number. Each successful load replaces
 * mOrderDeliveryList, which the local search then filters without sending another request. The
 * stored status lets the detail dialog reload the same tab after a change. A one-click accept asks
 * the server for every pending order number, confirms them all in one request and prints the
 * returned tickets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HandyControl.Controls;
using lorverel.hardware.printer;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog;

namespace lorverel.view.control.menumain.takeoutmenu
{
    /// <summary>
    /// ThirdPartyLogisticsFragment.xaml 的交互逻辑
    /// </summary>
    public partial class ThirdPartyLogisticsFragment : BaseUserControl
    {
        /// <summary>
        /// Holds the list from the last successful load; the search filters this list in memory, so
        /// typing never sends a request.
        /// </summary>
        private List<OrderDelivery> mOrderDeliveryList
        {
            get; set;
        }
        /// <summary>
        /// Remembers the status filter of the last load so DelineryDetail can reload the same tab;
        /// an empty value means no filter.
        /// </summary>
        private string status = "";
        public ThirdPartyLogisticsFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Starts with an empty list, so a search typed before the first response filters
            // nothing instead of failing on null.
            mOrderDeliveryList = new List<OrderDelivery>();
            QueryOrderDelivery("", "", "", "");
        }

        protected override void InitView()
        {
            // All four tab handlers follow one pattern: the clicked button takes the accent fill
            // with white text, the other three go back to white with accent text, and the list is
            // reloaded with that tab's status, which is empty for all orders.
            rbAllOrder.Click += (sender, args) =>
            {
                rbAllOrder.Foreground = Brushes.White;
                rbAllOrder.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                rbWaitSure.Background = rbMaking.Background = rbDispatching.Background = Brushes.White;
                rbWaitSure.Foreground = rbMaking.Foreground = rbDispatching.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                QueryOrderDelivery("", "", "", "");
                args.Handled = true;
            };

            rbWaitSure.Click += (sender, args) =>
            {
                rbWaitSure.Foreground = Brushes.White;
                rbWaitSure.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                rbAllOrder.Background = rbMaking.Background = rbDispatching.Background = Brushes.White;
                rbAllOrder.Foreground = rbMaking.Foreground = rbDispatching.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                QueryOrderDelivery("待确认", "", "", "");
                args.Handled = true;
            };

            rbMaking.Click += (sender, args) =>
            {
                rbMaking.Foreground = Brushes.White;
                rbMaking.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                rbWaitSure.Background = rbAllOrder.Background = rbDispatching.Background = Brushes.White;
                rbWaitSure.Foreground = rbAllOrder.Foreground = rbDispatching.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                QueryOrderDelivery("制作中", "", "", "");
                args.Handled = true;
            };

            rbDispatching.Click += (sender, args) =>
            {
                rbDispatching.Foreground = Brushes.White;
                rbDispatching.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                rbWaitSure.Background = rbMaking.Background = rbAllOrder.Background = Brushes.White;
                rbWaitSure.Foreground = rbMaking.Foreground = rbAllOrder.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x33));
                QueryOrderDelivery("配送中", "", "", "");
                args.Handled = true;
            };

            ViewOnClick.OnClickDown(bdSearch, (sender, args) =>
            {
                OnEnter();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(bdAllAccept, (sender, args) =>
            {
                AcceptAllOrder();
                args.Handled = true;
            });

            //输入搜索
            crlSearch.TextChanged += (sender, args) =>
            {
                // The search is handed to TaskManager.CoverTask with 200 and a fixed key instead
                // of running directly. An empty box puts the full loaded list back, and any other
                // text filters it.
                TaskManager.CoverTask(() =>
                {
                    var search = crlSearch.Text;
                    if (string.IsNullOrEmpty(search))
                    {
                        lvOrderDelivery.ItemsSource = mOrderDeliveryList;
                        lvOrderDelivery.Items.Refresh();
                    }
                    else
                    {
                        QueryOrderByNoOrCodeOrDayNum(search);
                    }
                }, 200, "mnemonicCodeSearch");
            };

            lvOrderDelivery.MouseLeftButtonUp += (sender, args) =>
            {
                // ContainerFromElement walks up from the clicked element to its ListBoxItem, so
                // clicks on blank space or outside any row give null and are ignored.
                var item = ItemsControl.ContainerFromElement(lvOrderDelivery, args.OriginalSource as DependencyObject) as ListBoxItem;
                if (item == null) return;
                var order = item.DataContext as OrderDelivery;
                if (order != null)
                {
                    DelineryDetail(order);
                }
                args.Handled = true;
            };
        }

        /// <summary>
        /// Confirms all pending orders in two chained requests. The first returns the waiting
        /// delivery and dine-in order numbers, the second confirms them together with op set to
        /// confirm, and the detail lists in its response are then printed.
        /// </summary>
        private void AcceptAllOrder()
        {
            var parmas = Map();
            parmas.Put("app", "retail");
            parmas.Put("from", "retail"); //门店
            HttpRequester.Post<WaitDealOrderNotifyResult>(ApiClient.MAIL_NOTIFY, parmas, notify =>
            {
                if (!notify.IsSucceed()) return;
                // The two number lists are joined with a comma, leaving out an empty side.
                var ids = string.Join(",", new[] { notify.order_delivery_nos, notify.order_dinner_nos }.Where(no => no.NotEmpty()));
                // If neither side has a pending number, no confirm request is sent.
                if (ids.IsEmpty()) return;
                var parm = Map().Put("no", ids).Put("op", "confirm");
                HttpRequester.Post<OneClickToOrderResult>(ApiClient.ORDER_DELIVERY_OP, parm, data =>
                {
                    if (isClosed) return;
                    if (!data.IsSucceed()) return;
                    //打印数据
                    if (data.dinner_detail.Count > 0)
                    {
                        // Each dine-in detail is turned into print data by
                        // InStoreOrderFormat.PrintFormat and sent to the printer in list order.
                        var result = data.dinner_detail.Select(InStoreOrderFormat.PrintFormat);
                        foreach (var printData in result)
                        {
                            PrintManager.Get().PrintPrintData(printData, false);
                        }
                    }

                    if (data.delivery_detail.Count > 0 || data.third_detail.Count > 0)
                    {
                        // Delivery details are printed first, then third-party ones, each from its
                        // own print_data.
                        var deliveryAll = new List<ThirdOrDelivery>();
                        deliveryAll.AddRange(data.delivery_detail);
                        deliveryAll.AddRange(data.third_detail);
                        foreach (var delivery in deliveryAll)
                        {
                            WaitDealOrderUtils.Print(delivery.print_data, false);
                        }
                    }
                }, err =>
                {
                    if (isClosed) return;
                    Toast.WaringGlobal(err, 2);
                });
            });
        }


        /// <summary>
        /// 订单状态: 待确认, 制作中, 配送中
        /// </summary>
        private void QueryOrderDelivery(string status = "", string keyWord = "", string no = "", string tel = "")
        {
            var parmas = Map();
            // The status is stored before the request is sent, so it reflects what was asked for
            // even if the request fails.
            this.status = status;
            if (status.NotEmpty())
            {
                parmas.Put("status", status);
            }
            // A keyword search drops any status filter, so a status combined with keyword 123
            // sends only keyword 123.
            if (keyWord.NotEmpty())
            {
                parmas.Put("keyword", keyWord);
                parmas.Remove("status");
            }
            parmas.Put("app", "retail");
            parmas.Put("from", "retail"); //门店
            // The loading bar is shown here and hidden again in both the success and the error
            // callback.
            pbLoading.Visibility = Visibility.Visible;
            HttpRequester.Post<OrderDeliveryResult>(ApiClient.ORDER_DELIVERY_LIST, parmas, data =>
            {
                if (isClosed) return;
                pbLoading.Visibility = Visibility.Collapsed;
                if (data.IsSucceed())
                {
                    // A successful load replaces the list reference, so any later search filters
                    // the new data.
                    mOrderDeliveryList = data.List;
                    lvOrderDelivery.ItemsSource = mOrderDeliveryList;
                    lvOrderDelivery.Items.Refresh();
                }
                else
                {
                    Toast.WaringGlobal(data.getErrMsg(), 2);
                }
            }, err =>
            {
                pbLoading.Visibility = Visibility.Collapsed;
                if (isClosed) return;
                Toast.WaringGlobal(err, 2);
            });
        }

        /// <summary>
        /// 查詢訂單
        /// </summary>
        /// <param name="key">訂單號、或取餐碼、或當日流水號</param>
        private void QueryOrderByNoOrCodeOrDayNum(string key)
        {
            // An empty key returns early and leaves the list as it is; the text-changed handler
            // restores the full list itself in that case.
            if (key.IsEmpty()) return;
            // An order matches when its code, no or day_serial_num contains the key as an ordinal,
            // case-sensitive substring, and empty fields are skipped. For example, key 12 matches
            // no A1203 or code 512.
            var resultList = mOrderDeliveryList.Where(order =>
            {
                return (order.code.NotEmpty() && order.code.Contains(key)) ||
                   (order.no.NotEmpty() && order.no.Contains(key)) ||
                   (order.day_serial_num.NotEmpty() && order.day_serial_num.Contains(key));
            }).ToList();
            lvOrderDelivery.ItemsSource = resultList;
            lvOrderDelivery.Items.Refresh();
        }

        public void Append(string input)
        {
            crlSearch.AppendText(input);
        }

        /// <summary>
        /// Runs the same local filter as typing, but at once; an empty box changes nothing.
        /// </summary>
        public void OnEnter()
        {
            var text = crlSearch.Text;
            QueryOrderByNoOrCodeOrDayNum(text);
        }

        public void BackSpace()
        {
            // Removes the last character. Length 0 does nothing, length 1 clears the box, and
            // longer text is cut by one, so A12 becomes A1.
            var text = crlSearch.Text;
            var len = text.Length;
            switch (len)
            {
                case var @case when @case <= 1:
                    {
                        if (len == 1) crlSearch.Clear();
                        break;
                    }
                default:
                    {
                        crlSearch.Text = text.Substring(0, len - 1);
                        break;
                    }
            }
        }

        /// <summary>
        /// 订单详情
        /// </summary>
        private void DelineryDetail(OrderDelivery orderDelivery)
        {
            // The dialog gets the order's no and type. When it reports true through its listener,
            // the list is reloaded with the stored status, which is the last tab chosen.
            if (orderDelivery == null) return;
            var no = orderDelivery.no;
            var type = orderDelivery.type;
            OrderDetailedInformationDialog dialog = new OrderDetailedInformationDialog(no, type, null);
            dialog.SetLister(b =>
            {
                if (b)
                    QueryOrderDelivery(status);
            });
            // ShowDialog blocks until the dialog closes, so the reload callback runs while the
            // dialog is still open.
            dialog.ShowDialog();
        }
    }
}
