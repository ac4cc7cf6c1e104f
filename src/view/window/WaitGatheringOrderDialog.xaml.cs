/*
 * Shows a shop's orders waiting for payment confirmation on a chosen date and lets the cashier ask
 * the server to confirm one. The date string mDate is shared by the date picker, the refresh
 * button and the F hot key, and every reload goes through GetWaitGatheringOrder, which sends the
 * date with the shop id and selects the first row. Enter, or a click inside a row, runs
 * QueryOrderList, which checks the order locally before posting its confirm_id and reloads the
 * list half a second after success. Server callbacks return early once the dialog is closed.
 */
using HandyControl.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using lorverel.hotkey;
using lorverel.view.dialog;
using lorverel.util;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.net.HttpRequester;
using lorverel.net;
using lorverel.net.result;
using lorverel.net.Result;
using lorverel.module.member.model;

namespace lorverel.view.window
{
    public partial class WaitGatheringOrderDialog : BaseDialog
    {
        /// <summary>
        /// Date of the shown list, formatted by DateUtils.SimpleFormat; it starts as today.
        /// </summary>
        private string mDate;
        public WaitGatheringOrderDialog(Window owner) : base(owner)
        {
            InitializeComponent();
        }
        protected override void InitData()
        { 
            mDate = DateUtils.SimpleFormat(DateTime.Now);
            GetWaitGatheringOrder(mDate);

            // Keys reach this map through LvOrder's PreviewKeyDown, which forwards them to
            // HotKeyManager.Handle. REPLACE lets an entry overwrite an existing one for the same
            // key.
            var hotKeyMap = new Map<Key, Action>();
            hotKeyMap.Put(Key.Escape, Close, KeyAlreadyExistAction.REPLACE);
            hotKeyMap.Put(Key.Return, OnEnter, KeyAlreadyExistAction.REPLACE);
            hotKeyMap.Put(Key.Up, Up, KeyAlreadyExistAction.REPLACE);
            hotKeyMap.Put(Key.F, () => GetWaitGatheringOrder(mDate), KeyAlreadyExistAction.REPLACE);
            hotKeyMap.Put(Key.Down, Down, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, hotKeyMap);
        }

        protected override void InitView()
        {
           CrlBack.OnClickDown((sender, args) =>
           {
               Close();
               args.Handled = true;
           });

            DatePicker.SelectedDateChanged += (sender, args) =>
            {
                // Ignores events whose first added item is not a DateTime, such as a cleared
                // selection, so mDate keeps its last value.
                if (args.AddedItems.Count <= 0 || !(args.AddedItems[0] is DateTime)) return;
                    DateTime nowDate = (DateTime)args.AddedItems[0];
                    mDate = DateUtils.SimpleFormat(nowDate);
                    GetWaitGatheringOrder(mDate);
                };

            btRefresh.Click += (sender, args) =>
            {
                GetWaitGatheringOrder(mDate);
                args.Handled = true;
            };

            LvOrder.PreviewKeyDown += EditTextOnPreviewKeyDown;
        }

        private void EditTextOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            HotKeyManager.Get().Handle(this, e, enableHotKeyFuse);
        }
        private void Up()
        {
            LvOrder.Focus();
            // SelectedIndex is -1 when nothing is selected, so both -1 and 0 stop here, though
            // focus has already moved to the list.
            int selectIndex = LvOrder.SelectedIndex;
            if (selectIndex <= 0) return;
            selectIndex--;
            LvOrder.SelectedIndex = selectIndex;
            OnAutoScrollToCurrentItem(LvOrder, selectIndex);
        }

        private void Down()
        {
            if (!LvOrder.HasItems) return;
            LvOrder.Focus();
            // With no selection the index goes from -1 to 0 and selects the first row; with 5
            // items, index 4 stays put and index 2 becomes 3.
            int selectIndex = LvOrder.SelectedIndex;
            int itemCount = LvOrder.Items.Count;
            // Already on the last row: stay put.
            if (selectIndex == itemCount - 1) return;
            if (selectIndex < itemCount) selectIndex++;
            LvOrder.SelectedIndex = selectIndex;
            OnAutoScrollToCurrentItem(LvOrder, selectIndex);
        }
        /// <summary>
        /// 自动滚动
        /// </summary>
        /// <param name="listBox"></param>
        /// <param name="index"></param>
        public static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            // Returns unless 0 <= index < Count, so an out-of-range index never reaches
            // Items[index].
            if (listBox?.Items == null || !(listBox.Items.Count > index)) return;//判断条件
            if (index < 0) return;
            var item = listBox.Items[index];
            listBox.ScrollIntoView(item);//将选中项 滚动到可视区显示
        }
        private void GetWaitGatheringOrder(string date)
        {
            // The old list is cleared before the request, so a failed load leaves the list empty
            // instead of showing the previous date's orders.
            LvOrder.ItemsSource = null;
            var shopId = ShopConfigUtils.Get().GetShopId();
            var paramsMap = new ParamsMap();
            paramsMap.Put("date", date);
            paramsMap.Put("shopId", shopId);
            HttpRequester.Post<GetWaitGatheringOrderResult>(ApiClient.GET_CONFIRM_ORDER_LIST, paramsMap, (GetWaitGatheringOrderResult data) =>
            {
                // The response can arrive after the dialog has closed; in that case its controls
                // are not touched.
                if (this.isClosed) return;
                if (data.IsSucceed())
                {
                    LvOrder.ItemsSource = data.data;
                    if (LvOrder.HasItems) LvOrder.SelectedIndex = 0;
                }
                else
                {
                    ToastWaring(data.getErrMsg(), 2);
                }
            }, (string err) =>
            {
                if (this.isClosed) return;
                ToastWaring(err, 2);
            });
        }
        private void OnEnter()
        {
            var selectedItem = LvOrder.SelectedItem;
            // Nothing happens when no row is selected or the selected item is not a
            // WaitGatheringOrder.
            if (!(selectedItem is WaitGatheringOrder order))
            {
                return;
            }
            QueryOrderList(order);
        }
        /// <summary>
        /// 查询订单状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickQueryStatus(object sender, MouseButtonEventArgs e)
        {
            //输出：DataTemplate
            if (!(ItemsControl.ContainerFromElement(LvOrder, e.OriginalSource as DependencyObject) is ListBoxItem item)) return;
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. Selecting
            // that item keeps the highlight on the row being queried, and marking the event
            // handled stops it from being processed further.
            item.IsSelected = true;
            if (item.DataContext is WaitGatheringOrder order)
            {
                QueryOrderList(order);
            }
            e.Handled = true;
        }
        private void QueryOrderList(WaitGatheringOrder order)
        {
            // The checks run in order: already confirmed, then too recent, then missing
            // confirm_id. Only an order that passes all three is sent, and each failed check just
            // shows a two-second warning.
            if (order.status.NotEmpty() && order.status.Equals("已确认"))
            {
                ToastWaring("已经确认收款的单子不需要查询",2);
            }
            else if (DecimalUtils.Trim(order.wait_time, 2) < 20)
            {
                ToastWaring("刚确认的订单请稍后重试查询", 2);
            }
            else if (order.confirm_id.IsEmpty())
            {
                ToastWaring("订单id丢失,请联系技术人员", 2);
            }
            else
            {
                var paramsMap = new ParamsMap();
                paramsMap.Put("confirm_id", order.confirm_id);
                HttpRequester.Post<BaseResult>(ApiClient.CONFIRM_ORDER, paramsMap, (BaseResult data) =>
                {
                    if (this.isClosed) return;
                    if (data.IsSucceed())
                    {
                        ToastSuccess(data.getErrMsg() ?? "",2);
                        // After a 500 ms delay, the reload is routed through RunOnUiThread because
                        // it resets LvOrder.ItemsSource.
                        PostDelay(() =>
                        {
                            RunOnUiThread(() =>
                            {
                                GetWaitGatheringOrder(mDate);
                            });
                        }, 500);
                    }
                    else
                    {
                        
                        ToastWaring(data.getErrMsg(), 2);
                    }
                }, (string err) =>
                {
                    if (this.isClosed) return;
                    ToastWaring(err, 2);
                });
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // While this dialog is active, Growl messages go to its GrowlPanel; the panel is
            // released again when the dialog is deactivated.
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            HandyControl.Controls.Growl.SetGrowlParent(GrowlPanel, false);
        }
    }
}
