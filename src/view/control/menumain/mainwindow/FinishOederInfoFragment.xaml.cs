/*
 * Shows a finished order's summary with a ten-second auto-close countdown. The constructor builds
 * the view, starts a one-second timer and fills the fields. The close buttons, the countdown
 * reaching zero and printing all end in OnClose, which stops the timer and tells the host through
 * IsCloseInterface. The details button passes the order number to Action, and print queues a
 * reprint of the last order.
 */
using System;
using System.Collections.Concurrent;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using lorverel.@global;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// FinishOederInfoFragment.xaml 的交互逻辑
    /// </summary>
    public partial class FinishOederInfoFragment : UserControl
    {
        /// <summary>
        /// Called with true when the panel should close.
        /// </summary>
        public Action<bool> IsCloseInterface;
        public Order mOrder;
        public Timer mTimer;
        public Action<string, string>Action;

        public FinishOederInfoFragment(Order order, Action<string,string> action = null)
        {
            mOrder = order;
            Action = action;
            InitializeComponent();

            InitView();
        }

        private void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                OnClose();
                args.Handled = true;
            });
            bdClose.OnClickDown((sender, args) =>
            {
                OnClose();
                args.Handled = true;
            });
            bdShowDetial.OnClickDown((sender, args) =>
            {
                Action?.Invoke("订单详情", mOrder.getNo());
                args.Handled = true;
            });
            bdPrint.OnClickDown((sender, args) =>
            {
                PrintLastOrder();
                args.Handled = true;
            });

            OnTimer();
            RefreshUI();
        }

        /// <summary>
        /// Counts down once per timer tick; the panel closes when it reaches 0, ten seconds after
        /// opening.
        /// </summary>
        int timeCount = 10;
        private void OnTimer()
        {
            mTimer?.Stop();
            mTimer = new Timer(1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the label update and
            // the close both go through Dispatcher.Invoke.
            mTimer.Elapsed += (sender, args) =>
            {
                timeCount--;
                if (timeCount <= 0)
                {
                    this.Dispatcher.Invoke(OnClose);
                    return;
                }
                this.Dispatcher.Invoke(RefreshCloesInfo);
            };
            mTimer.Start();
        }

        private void RefreshCloesInfo()
        {
            btCloseInfo.Text = $"关闭({timeCount}s)";
        }

        void RefreshUI()
        {
            var order = mOrder;
            if (order == null)
            {
                return;
            }

            tbOrderNo.Text = "订单编号：" + order.getNo();
            tbOrderCreatTime.Text = "创建时间：" + order.create_time.FormatDate(true).ToString("yyyy-MM-dd HH:mm:ss");
            tbOrderFinishTime.Text = "完成时间：" + order.finish_time.FormatDate(true).ToString("yyyy-MM-dd HH:mm:ss");
            lvPayList.ItemsSource = order.pay_list;
            // Quick-pay orders show the first payment's amount as both receivable and actual
            // income, instead of the order totals.
            tbOrderReceivable.Text = order.isQuickPayOrder ? order.pay_list[0].UIPrice : order.getTotalPrice().Format();
            tbOrderDiscounts.Text = order.getDiscountsPrice().Format();
            tbOrderActualIncome.Text = order.isQuickPayOrder ? order.pay_list[0].UIPrice : order.GetRealPaidPrice().Format();
            tbOrderChangPrice.Text = order.change_price.Format();
        }

        void OnClose()
        {
            mTimer?.Stop();
            IsCloseInterface?.Invoke(true);
        }

        private void PrintLastOrder()
        {
            LastOrderModel lastOrderModel = Global.sLastOrderModel;
            // With no last order or no print data, nothing is printed and the panel stays open.
            if (lastOrderModel == null) return;
            if (lastOrderModel.print_data.IsEmpty()) return;
            // A positive print type selects the "PrintLastOrderlpt" task key, and any other value
            // selects "lpt"; the ticket task is flagged as a reprint.
            var type = GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "PrintLastOrderlpt" : "lpt";
            TaskManager.Get().Add2Stack(new PrintTicketByPrintDataTask(lastOrderModel.print_data)
            { mIsReprint = true }, type, 50);
            OnClose();
        }
    }
}
