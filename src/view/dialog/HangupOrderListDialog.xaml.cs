/*
 * Dialog that lists held orders from HangupOrderManager and lets the user fetch one, delete one,
 * or clear all. InitData copies the manager's values into a local list used as the ItemsSource, so
 * each delete removes the order from both the manager and that list, then refreshes the ListBox or
 * closes the dialog once nothing is left. Fetching takes the order out through the manager, closes
 * the dialog, then passes it to ActionFetch. Delete and clear are gated by shop configuration.
 * With hand-typed passwords on, a ClearOrDeleteDialog is shown if an edit password is configured;
 * otherwise a single delete runs directly and clear-all asks for confirmation. With hand-typed
 * passwords off, a BrushCardInputPswDialog must report a correct entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using lorverel.module.order.model.hanguporder;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.dialog.InputDialog;

namespace lorverel.view.dialog
{
    /// <summary>
    /// HangupOrderListDialog.xaml 的交互逻辑
    /// </summary>
    public partial class HangupOrderListDialog : BaseDialog
    {
        /// <summary>
        /// Snapshot of the manager's orders at InitData time; a List raises no change
        /// notifications, so removals are followed by Items.Refresh.
        /// </summary>
        private List<HangupOrder> mListHangupOrder;

        /// <summary>
        /// Receives the order returned by the manager's fetch, invoked after the dialog has closed.
        /// </summary>
        public Action<HangupOrder> ActionFetch { get; set; }

        public HangupOrderListDialog(Window owner = null) : base(owner)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // A new list is built, so removing from it does not touch the manager's map; the
            // manager must be updated separately.
            mListHangupOrder = new List<HangupOrder>(HangupOrderManager.Get().getMap().Values);
            hangupList.ItemsSource = mListHangupOrder;
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(gClose, (sender, args) =>
            {
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(tbClearAll, (sender, args) =>
            {
                OnClickClear();
                args.Handled = true;
            });

            hangupList.MouseUp += (o, e) =>
            {
                // Maps the clicked element to its ListBoxItem; clicks outside any item give null
                // and are ignored.
                var item = ItemsControl.ContainerFromElement(hangupList, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item == null)
                    return;
                // Acts only when the item under the mouse is selected.
                if (!item.IsSelected)
                    return;

                var order = item.DataContext as HangupOrder;
                if (order == null)
                    return;

                OnClickItem(order);
                e.Handled = true;
            };
        }

        private void OnClickItem(HangupOrder order)
        {
            // Looks the order up again by id; the callback gets this result, not the list item.
            HangupOrder hangupOrder = HangupOrderManager.Get().fetch(order.hang_up_id);
            Close();
           
            ActionFetch?.Invoke(hangupOrder);
        }

        /// <summary>
        /// Deletes the order under the clicked element, after whatever confirmation the shop
        /// configuration requires.
        /// </summary>
        private void OnDelectedHangup(object sender, MouseButtonEventArgs e)
        {
            var item = ItemsControl.ContainerFromElement(hangupList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null)
                return;

            var order = item.DataContext as HangupOrder;
            if (order == null)
            {
                return;
            }
            //判断是否设置修改异常订单密码
            var hasPsw = !ShopConfigUtils.Get().EditShoppingCartPsw().Equals("");
            var IsHandInputPsw = ShopConfigUtils.Get().GetIsHandInputPsw();
            if (IsHandInputPsw)
            {
                if (hasPsw)
                {
                    // Deletion runs only inside the callback given to ClearOrDeleteDialog.
                    new ClearOrDeleteDialog(() =>
                    {
                        // The delete is reported, then removed from the manager, then from the
                        // local list, keeping all three in step.
                        Reporter.Get().delHangupOrder(order);
                        HangupOrderManager.Get().remove(order.hang_up_id);

                        mListHangupOrder.Remove(order);

                        // Refreshes the list while orders remain; removing the last one closes the
                        // dialog.
                        if (mListHangupOrder.Count > 0)
                        {
                            hangupList.Focus();
                            hangupList.Items.Refresh();
                        }
                        else
                        {
                            Close();
                        }
                    }).ShowDialog();
                }
                else
                {
                    // No password is configured, so the same removal steps run without any prompt.
                    Reporter.Get().delHangupOrder(order);
                    HangupOrderManager.Get().remove(order.hang_up_id);

                    mListHangupOrder.Remove(order);

                    if (mListHangupOrder.Count > 0)
                    {
                        hangupList.Focus();
                        hangupList.Items.Refresh();
                    }
                    else
                    {
                        Close();
                    }
                }
                 
            }
            else
            {
                //数字键盘密码
                BrushCardInputPswDialog brushCardInputPsw = new BrushCardInputPswDialog("");
                brushCardInputPsw.SetListing((isRight) =>
                {
                    // A wrong entry leaves everything unchanged.
                    if (!isRight)
                        return;
                    Reporter.Get().delHangupOrder(order);
                    HangupOrderManager.Get().remove(order.hang_up_id);

                    mListHangupOrder.Remove(order);

                    if (mListHangupOrder.Count > 0)
                    {
                        hangupList.Focus();
                        hangupList.Items.Refresh();
                    }
                    else
                    {
                        Close();
                    }
                });
                brushCardInputPsw.ShowDialog();
            }
            
                // Reached after the modal dialogs return, in every branch that passed the null
                // checks.
                e.Handled = true;
        }

        private void OnClickClear()
        {
            //判断是否设置修改异常订单密码
            var hasPsw = !ShopConfigUtils.Get().EditShoppingCartPsw().Equals("");
            var IsHandInputPsw = ShopConfigUtils.Get().GetIsHandInputPsw();
            if (IsHandInputPsw)
            {
                if (hasPsw)
                {
                    new ClearOrDeleteDialog(() =>
                    {
                        // Clears only the manager; the dialog closes right after, so the local
                        // list needs no update.
                        HangupOrderManager.Get().clear();
                        Close();
                    }).ShowDialog();
                }
                else
                {
                    // The prompt shows the current count, e.g. 3 for three held orders, and clears
                    // only when confirmed.
                    this.AlertDialog($"是否清空所有的{mListHangupOrder.Count}笔挂起订单? ", () =>
                    {
                        HangupOrderManager.Get().clear();
                        Close();
                    }, null, "确定", "取消");
                }
            }
            else
            {
                //数字键盘密码
                BrushCardInputPswDialog brushCardInputPsw = new BrushCardInputPswDialog("");
                brushCardInputPsw.SetListing((isRight) =>
                {
                    // As with single delete, a wrong entry leaves the orders untouched.
                    if (!isRight)
                        return;
                    HangupOrderManager.Get().clear();
                    Close();
                });
                brushCardInputPsw.ShowDialog();
            }

        }
    }
}
