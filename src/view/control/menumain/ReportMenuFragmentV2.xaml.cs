/*
 * Hosts the report section: a side list of pages whose selection swaps one page control into a
 * container. 流水 is always listed, while 门店概况 and 对账 are added only when the staff has the matching
 * permission. The current page is kept in mCurFragment so typed keys can be forwarded, but only to
 * the 流水 page. Shortly after the view is set up, a delayed check reads the local offline order
 * table and, if it has rows, starts a background task to upload them and reports the success and
 * failure counts by toast. mSyncing stops a second upload from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.database.dbhelper;
using lorverel.module.listdata;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.util;
using lorverel.view.control.menumain.reportmenu;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 报表：流水、门店概况、对账
    /// </summary>
    public partial class ReportMenuFragmentV2 : BaseUserControl
    {
        /// <summary>
        /// Order number handed over from the till; the 流水 page opens on it.
        /// </summary>
        private readonly string mInfo;

        /// <summary>
        /// The page control now shown, or null when the tag matched no page; HandleKeyDown checks
        /// its type before forwarding keys.
        /// </summary>
        private UIElement mCurFragment;

        private SyncOfflineOrderTask mTaskSyncOfflineOrder;
        /// <summary>
        /// Set just before the task starts and cleared in its done callback on both success and
        /// failure, so overlapping uploads are refused.
        /// </summary>
        private bool mSyncing = false;

        public ReportMenuFragmentV2(string info = "")
        {
            // A null argument becomes an empty string, so the 流水 page always receives a non-null
            // order number.
            mInfo = info ?? "";
            InitializeComponent();
        }

        protected override void InitData()
        {
            var listDatas = new List<SideMenuDataSoure>
            {
                new SideMenuDataSoure("流水"),
            };
            // The menu order follows the add order, so indices shift when a permission is missing;
            // pages are switched by name, not by index.
            if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_STORE_PROFILE))
                listDatas.Add(new SideMenuDataSoure("门店概况"));
            if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_INCOME_CHECK))
                listDatas.Add(new SideMenuDataSoure("对账"));
            lvSideMenuItem.ItemsSource = listDatas;
        }

        protected override void InitView()
        {
            lvSideMenuItem.SelectedIndex = 0;
            ReplaceFragment("流水");
            // 启动后延时检查离线订单，保证离线订单上传
            PostDelay(() =>
            {
                // The delayed callback may fire after the control has closed, in which case it
                // does nothing.
                if (isClosed) return;
                // The count is used only to decide whether to sync; SyncOfflineOrder reads the
                // table again itself.
                var countOfflineOrder = DaoManager.Get().OfflineOrderDao().QueryAll().Count;
                if (countOfflineOrder > 0)
                    SyncOfflineOrder();//线程同步订单
            }, 100, true);
        }

        private void SyncOfflineOrder()
        {
            if (mSyncing) return;
            var offlineOrders = DaoManager.Get().OfflineOrderDao().QueryAll();
            // An empty table starts no task and leaves mSyncing false.
            if (offlineOrders.Count <= 0) return;
            mTaskSyncOfflineOrder = new SyncOfflineOrderTask(offlineOrders);
            mTaskSyncOfflineOrder.SetDoneAction((TaskResult<int[]> res) =>
            {
                if (res.IsSucceed)
                {
                    // Data holds two counts, with index 0 for succeeded and index 1 for failed;
                    // e.g. [5, 0] gives a success toast and [4, 1] gives a warning.
                    var msg = $"订单同步完成：成功{res.Data[0]}笔，失败{res.Data[1]}笔";
                    if (res.Data[1] == 0)
                        Toast.SuccessGlobal(msg);
                    else
                        Toast.WaringGlobal(msg);
                }
                else
                {
                    Toast.WaringGlobal(res.ErrMsg);
                }
                mSyncing = false;
            });
            // Set before ExecAsync, so any call made while the task runs returns at the first
            // check.
            mSyncing = true;
            Toast.InfoGlobal($"正在同步离线订单..");
            mTaskSyncOfflineOrder.ExecAsync();
        }

        private void ReplaceFragment(string tag)
        {
            // The old page is removed first, and a new page object is built on every switch, so a
            // page's typed input is not kept between visits.
            crlContainer.Children.Clear();
            mCurFragment = tag switch
            {
                "流水" => new PipeliningFragment(mInfo),
                "门店概况" => new ShopSurveyFragment(),
                "对账" => new ReconciliationFragment(),
                _ => null
            };
            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        /// <summary>
        /// Typed keys fill the 流水 search box; Enter searches.
        /// </summary>
        public void HandleKeyDown(Key key)
        {
            // Keys are ignored unless the 流水 page is showing.
            if (mCurFragment is not PipeliningFragment fragment) return;
            // When KeyToText gives non-null text, that text is appended; other keys fall through
            // to the Back and Enter handling.
            var text = CashierFragment.KeyToText(key);
            if (text != null)
            {
                fragment.Append(text);
                return;
            }
            switch (key)
            {
                case Key.Back:
                    fragment.BackSpace();
                    break;
                case Key.Enter:
                    fragment.OnEnter();
                    break;
            }
        }

        private void OnClickSelectMenu(object sender, MouseButtonEventArgs e)
        {
            // Finds the list item under the clicked element; a click outside any item switches
            // nothing, but the event is still marked handled.
            var item = ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is SideMenuDataSoure data)
                ReplaceFragment(data.name);
            e.Handled = true;
        }
    }
}
