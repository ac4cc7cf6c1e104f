/*
 * Shows the details of one order, fetched by its number after the dialog initializes, and turns
 * the order's type and status into labels for two action buttons. The labels are stored in
 * Function1 and Function2. Clicking a button switches on that same label text to choose a server
 * operation or a follow-up dialog, so the strings set in ButtonPrompt must match the cases in
 * Refund and OnEnter exactly. Each operation posts synchronously to one of two endpoints and
 * closes the dialog on success. When the dialog closes, the listener set through SetLister is told
 * whether to refresh, which is false only when the back button closed it.
 */
using log4net;
using log4net.Core;
using Newtonsoft.Json;
using lorverel.hardware.printer;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.util;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static lorverel.net.ApiClient;

namespace lorverel.view.dialog
{
    /// <summary>
    /// OrderDetailedInformationDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OrderDetailedInformationDialog : BaseDialog
    {

        /// <summary>
        /// Cancel reasons from the detail response, handed to WriteRefundReasonDialog. InitData
        /// starts it as an empty list so it has a value before any response arrives.
        /// </summary>
        private List<CancelData> mCancelDataList;
        /// <summary>
        /// Set only by a successful detail response. While it is null, ButtonPrompt and RefreshUi
        /// return without touching the view.
        /// </summary>
        private lorverel.module.order.model.OnlineOrder mOnlineOrder;
        private string mOrderNo;
        /// <summary>
        /// Order category supplied by the caller. ButtonPrompt, RefreshUi, Print and OnEnter all
        /// branch on it, and several of them call Equals on it, so it must not be null.
        /// </summary>
        private string mOrderType;
        /// <summary>
        /// Ticket rows from the detail response. They are passed unchanged to
        /// WaitDealOrderUtils.Print for every order type except "线上商城订单".
        /// </summary>
        private List<List<string>> mPrintData;

        /// <summary>
        /// Current labels of the two action buttons. They stay empty unless ButtonPrompt assigns
        /// them, and Refund and OnEnter do nothing for an empty or unmatched label.
        /// </summary>
        private string Function1 = "", Function2 = "";

        private Action<bool> Action;
        /// <summary>
        /// Starts true, so any close other than the back button reports that a refresh is needed.
        /// That includes the Close after a successful operation.
        /// </summary>
        private bool isRefresh = true;

        
        public OrderDetailedInformationDialog(string no, string type, Window owner = null) : base(owner)
        {
            mOrderNo = no;
            mOrderType = type;
            InitializeComponent();
            
        }

        protected override void InitData()
        {
            mCancelDataList = new List<CancelData>();
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(crlBack, (object sender, MouseButtonEventArgs args) =>
            {
                // Cleared before Close so that OnClosing passes false to the listener.
                isRefresh = false;
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gPrint, (object sender, MouseButtonEventArgs args) =>
            {
                Print();
                args.Handled = true;
            });

            // The first action button always routes through Refund and the second through OnEnter;
            // which operation runs depends on the label ButtonPrompt gave them.
            ViewOnClick.OnClickDown(gFunction1, (object sender, MouseButtonEventArgs args) =>
            {
                Refund();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gFunction2, (object sender, MouseButtonEventArgs args) =>
            {
                OnEnter();
                args.Handled = true;
            });


        }

        /// <summary>
        /// Only one listener is held, and a later call replaces the earlier one. OnClosing reads it
        /// at close time, so it must be set before the dialog closes.
        /// </summary>
        public void SetLister(Action<bool> action)
        {
            Action = action;
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Action?.Invoke(isRefresh);
        }

        protected override void AfterInit()
        {
            base.AfterInit();
            // The detail request is sent only after initialization, so the named controls already
            // exist when the callbacks fill them. Both callbacks check isClosed first, so a reply
            // arriving after the dialog closed changes nothing. ButtonPrompt runs before
            // RefreshUi, and neither runs on a failed result.
            lorverel.net.HttpRequester.HttpRequester.Post(ApiClient.GET_ORDER_DETAIL, Map("no", mOrderNo), new Success<OrderDetailResult>(
                (OrderDetailResult data) =>
                {
                    if (isClosed) return;
                    if (data.IsSucceed())
                    {
                        mCancelDataList = data.cancel_data;
                        mPrintData = data.print_data;
                        mOnlineOrder = data.order;
                        ButtonPrompt();
                        RefreshUi();
                    }
                    else
                    {
                        ToastWaring(data.getErrMsg(), 2);
                    }
                })
                , new Error((string err) =>
                {
                    if (isClosed) return;
                    ToastWaring(err, 2);
                })
            );
        }

        ///<summary>根据订单类型和状态设置操作按钮</summary>
        private void ButtonPrompt()
        {
            // Leaves both labels empty for "外送订单" and for unknown types, and those buttons stay
            // visible. "店内订单" hides both action buttons; a completed dine-in ("堂食") or pickup
            // ("自取") order also hides the delivery details. Example: "第三方订单" with status "制作中"
            // hides gFunction1 and labels gFunction2 "开始配送", which OnEnter maps to op "delivery".
            module.order.model.OnlineOrder order = mOnlineOrder;
            if (order == null) return;

            string type = mOrderType;
            string status = order.status;

            switch (type)
            {
                case "店内订单":
                    if (status.Equals("已完成"))
                    {
                        if (order.OrderType.Equals("堂食") || order.OrderType.Equals("自取"))
                        {
                            gDistributionMessage.Visibility = Visibility.Collapsed;
                        }
                    }
                    gFunction1.Visibility = Visibility.Collapsed;
                    gFunction2.Visibility = Visibility.Collapsed;
                    break;
                case "外送订单":
                    break;
                case "第三方订单":
                    switch (status)
                    {
                        case "待确认":
                            Function1 = "取消并退款";
                            Function2 = "同意并打印";
                            break;
                        case "制作中":
                            gFunction1.Visibility = Visibility.Collapsed;
                            Function2 = "开始配送";
                            break;
                        case "配送中":
                            gFunction1.Visibility = Visibility.Collapsed;
                            Function2 = "完成配送";
                            break;
                    }
                    break;
                case "线上商城订单":
                    // Mall orders branch on delivery type first. "售后" sets its labels whatever the
                    // status is.
                    switch (order.delivery_type)
                    {
                        case "外送":
                            switch (status)
                            {
                                case "备货中":
                                    Function1 = "取消并退款";
                                    Function2 = "发货";
                                    break;
                                case "配送中":
                                    gFunction1.Visibility = Visibility.Collapsed;
                                    Function2 = "完成订单";
                                    break;
                            }
                            break;
                        case "售后":
                            Function1 = "拒绝退款";
                            Function2 = "同意退款";
                            break;
                        case "自提":
                            switch (status)
                            {
                                case "备货中":
                                    Function1 = "取消并退款";
                                    Function2 = "完成备货";
                                    break;
                                case "待提货":
                                    gFunction1.Visibility = Visibility.Collapsed;
                                    Function2 = "提货核销";
                                    break;
                            }
                            break;
                    }
                    break;
                case "同城零售":
                    // "同城零售" always labels the first button "取消订单". Status "配送中" gives "完成订单",
                    // which OnEnter sends as the V2 op "finish"; any other status gives "确定接单",
                    // sent as "confirm".
                    if (status.NotEmpty() && status.Equals("配送中"))
                    {
                        Function2 = "完成订单";
                    }
                    else
                    {
                        Function2 = "确定接单";
                    }
                    Function1 = "取消订单";
                    break;
                default:
                    break;
            }

            // All three labels are written even when empty, so an unmatched case shows blank
            // action buttons.
            tbPrint.Text = "打印";
            tbFunction1.Text = Function1;
            tbFunction2.Text = Function2;
        }

        private void RefreshUi()
        {
            module.order.model.OnlineOrder order = mOnlineOrder;
            if (order == null) return;
            lvOrderGoods.ItemsSource = order.product_list;
            tbModeOfDistribution.Text = "配送方式：" + order.delivery_type;
            tbUserMessage.Text = "用户信息：" + order.name + "/" + order.tel;
            // In-store orders show the daily serial number as the pickup code; every other type
            // shows order.code.
            tbGetOrderCode.Text = mOrderType.Equals("店内订单") ? "取货码：" + order.day_serial_num : "取货码：" + order.code;
            tbDeliveryAddress.Text = "送货地址：" + order.address;
            tbAppointmentTime.Text = "预约时间：" + order.service_time;
            tbRemark.Text = "备注：" + order.remark;
            tbOrderNo.Text = "订单编号：" + order.no;
            tbOrderType.Text = "订单类型：" + order.type;
            tbOrderStatus.Text = "订单状态：" + order.status;
            tbOrderCreatTime.Text = "下单时间：" + order.create_time;
            tbTotalPrice.Text = order.price + "元";
            tbDistributionPrice.Text = order.delivery_price + "元";
            tbPackagPrice.Text = order.package_price + "元";
            tbDiscountsPrice.Text = order.discount_price + "元";
        }

        private void Print()
        {
            // Mall tickets are built from the order model, while every other type prints the rows
            // the server supplied.
            if (mOrderType.Equals("线上商城订单"))
            {
                lorverel.hardware.printer.PrintManager.PrintMallDataTicket(mOnlineOrder);
            }
            else
            {
                WaitDealOrderUtils.Print(mPrintData, false);
            }
        }

        private void Refund()
        {
            // "取消订单" calls the open-platform endpoint directly. The two dialog cases first collect
            // a reason, and the operation runs only when that dialog's listener fires. Example:
            // "取消并退款" posts "mall_order_cancel" with the chosen reason, for third-party orders as
            // well as mall orders.
            switch (Function1)
            {
                case "取消订单":
                    OrderOperateV2("cancel");
                    break;
                case "备货中":
                case "取消并退款":
                    WriteRefundReasonDialog dialog = new WriteRefundReasonDialog(this, mCancelDataList);
                    dialog.SetListion(
                        (string reason) =>
                        {
                            OrderOperate("mall_order_cancel", reason);
                        }
                    );
                    dialog.ShowDialog();
                    break;
                case "拒绝退款":
                    RefundAfterSaleDialog dialogV2 = new RefundAfterSaleDialog(this);
                    dialogV2.SetListion(
                        (string reason) =>
                        {
                            OrderOperate("mall_aftersale_reject", reason);
                        }
                    );
                    dialogV2.ShowDialog();
                    break;
            }
        }

        private void OnEnter()
        {
            string orderNo = mOrderNo;
            // "完成订单" is shared by two order types. Same-city retail goes to the V2 endpoint as
            // "finish", and mall orders go to "mall_finish_delivery".
            switch (Function2)
            {
                case "发货":
                    DeliveryOutOfMall();
                    break;
                case "完成备货":
                    OrderOperate("mall_complete_stock");
                    break;
                case "提货核销":
                    OrderOperate("mall_order_verifiy");
                    break;
                case "完成订单":
                    if (mOrderType.Equals("同城零售"))
                    {
                        OrderOperateV2("finish");
                    }
                    else
                    {
                        OrderOperate("mall_finish_delivery");
                    }
                    break;
                case "同意退款":
                    OrderOperate("mall_aftersale_agree");
                    break;
                case "开始配送":
                    OrderOperate("delivery");
                    break;
                case "完成配送":
                    OrderOperate("finishdelivery");
                    break;
                case "确定接单":
                    OrderOperateV2("confirm");
                    break;
                case "同意并打印":
                    // Printing runs before the confirm request, so the ticket prints even if
                    // confirming fails.
                    Print();
                    OrderOperate("confirm");
                    break;
            }
        }

        /// <summary>
        /// 订单操作  开放平台
        /// </summary>
        private void OrderOperateV2(string op,string remark="")
        {
            string orderNo = mOrderNo;

            // Only the order number and op are placed in the request map.
            ParamsMap map = Map()
                .Put("no", orderNo)
                .Put("op", op);

            try
            {
                // PostSync blocks the UI thread until the reply or an exception.
                BaseResult result = lorverel.net.HttpRequester.HttpRequester.PostSync<BaseResult>(FAST_MALL_ORDER_OP, map);
                if (result.IsSucceed())
                {
                    // On success a global toast is shown and Close runs; OnClosing then reports a
                    // refresh, because isRefresh is still true.
                    Toast.SuccessGlobal("操作成功", 2);
                    Close();
                }
                else
                {
                    // A failed result shows a global warning and is logged, and the dialog stays
                    // open.
                    Toast.WaringGlobal(result.getErrMsg(), 2);
                    LogHelper.Warn("操作失败：" + result.getErrMsg());
                }
            }
            catch (Exception e)
            {
                // A thrown exception shows a generic message in this dialog, with the exception
                // text going only to the log.
                ToastWaring("操作失败，请稍后再试", 2);
                LogHelper.Warn("操作失败：" + e.Message);
            }
        }

        /// <summary>
        /// 订单操作
        /// </summary>
        private void OrderOperate(string op, string remark="")
        {
            string orderNo = mOrderNo;

            ParamsMap map = Map()
                .Put("no", orderNo)
                .Put("op", op);

            // The remark is added only when it is non-empty, so ops without a reason post just no
            // and op.
            if (remark.NotEmpty()) map.Put("remakr", remark);

            try
            {
                // Same result handling as OrderOperateV2, but the request goes to
                // ORDER_DELIVERY_OP.
                BaseResult result = lorverel.net.HttpRequester.HttpRequester.PostSync<BaseResult>(ORDER_DELIVERY_OP, map);
                if (result.IsSucceed())
                {
                    Toast.SuccessGlobal("操作成功", 2);
                    Close();
                }
                else
                {
                    Toast.WaringGlobal(result.getErrMsg(), 2);
                    LogHelper.Warn("操作失败：" + result.getErrMsg());
                }
            }
            catch (Exception e)
            {
                ToastWaring("操作失败，请稍后再试", 2);
                LogHelper.Warn("操作失败：" + e.Message);
            }
        }

        private void DeliveryOutOfMall()
        {
            // Asks for a delivery mode before shipping. "自配送" maps to "mall_self_delivery", and
            // any other returned name maps to "mall_dd_delivery". Nothing is sent unless the
            // dialog's listener fires.
            SelectDistributionModeDialog dialog = new SelectDistributionModeDialog(this);
            dialog.SetListion(
                (string name) =>
                {
                    string op = name.Equals("自配送") ? "mall_self_delivery" : "mall_dd_delivery";

                    OrderOperate(op);
                });
            dialog.ShowDialog();
        }
    }
}
