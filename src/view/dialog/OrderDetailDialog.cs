/*
 * Shows one order's details in a dialog and offers reprint, return and cancel actions on it. The
 * constructor's type label decides whether the return and cancel buttons appear. InitData fetches
 * the order asynchronously, and OnLoadDetailSuccess stores it in mOrder and fills the two lists
 * and the header text. Refund() and Revoke() run the same already-refunded checks, then pass
 * through permission steps: the return path also adds password steps and ends in
 * OrderRefundDialog, while the cancel path confirms and calls Refund(string). Refund(string)
 * either refunds a single direct-channel payment synchronously before asking the server to scrap
 * the order, or asks the server to scrap it directly. Print, Refund() and Revoke() all do nothing
 * until mOrder is set.
 */
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using lorverel.hardware.printer;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.RestCsharp;
using lorverel.net.util;
using lorverel.util;
using Growl = HandyControl.Controls.Growl;
using lorverel.view.dialog.InputDialog;


namespace lorverel.view.dialog
{
    /// <summary>
    /// OrderDetailDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OrderDetailDialog : BaseDialog
    {
        /// <summary>
        /// Order number passed in by the caller; it is sent to the detail request and used for the
        /// refund order number before mOrder exists.
        /// </summary>
        private string _orderNo;
        /// <summary>
        /// Loaded order; it stays null until the detail request succeeds with an order, and every
        /// action checks it first.
        /// </summary>
        private OnlineOrder mOrder;
        /// <summary>
        /// Order type label from the caller; it drives the two flags below and is shown as-is in
        /// the header.
        /// </summary>
        private string _type;
        private bool mIsRefundOrder = false;
        private bool mIsAllowRefund = false;
        /// <summary>
        /// When true, return and cancel use the local-order rules instead of the server's
        /// has_refund flag.
        /// </summary>
        private bool IsLoadLocal;
        /// <summary>
        /// Direct-channel payments collected by Refund(string); the list is cleared and rebuilt on
        /// each call.
        /// </summary>
        private List<RefundPay> mTQListPay = new List<RefundPay>();

        public OrderDetailDialog(System.Windows.Window owner, string orderNo, String type, bool isLoadLocal = false) : base(owner)
        {
            _orderNo = orderNo;
            _type = type;
            IsLoadLocal = isLoadLocal;
            // Type "退货单" (return order) marks a reprint as a return, e.g. type "退货单" gives true
            // here and false for the flag below.
            mIsRefundOrder = type.Equals("退货单");
            // Types containing "销售单" or equal to "点餐单" allow return and cancel; for any other type
            // InitView collapses both buttons.
            mIsAllowRefund = type.Contains("销售单") || type.Equals("点餐单");
            InitializeComponent();
        }

        protected override void InitData()
        {
            // The callbacks run after the request completes, possibly after the user has already
            // closed the dialog.
            HttpRequester.Post<OrderDetailResult>(ApiClient.HISTORY_ORDER_DETAIL, Map("no", _orderNo), (data) =>
            {
                // Stops a late response from touching controls of a closed dialog.
                if (isClosed) return;
                if (data.IsSucceed())
                {
                    OnLoadDetailSuccess(data.order);
                }
                else
                {
                    // The server rejected the request, so its error message is shown and mOrder
                    // stays null.
                    ToastWaring(data.getErrMsg(), 2);
                }
            }, (err) =>
            {
                if (isClosed) return;
                ToastWaring(err, 2);
            });
        }



        /// <summary>
        /// 退货
        /// </summary>
        private void Refund()
        {
            // A return is ignored until the order detail has loaded.
            if (mOrder == null) return;
            if (IsLoadLocal)
            { /*判断是否使用本地订单了且订单是销售的且是退货撤单，则不允许退单*/
                // In local mode only an unrefunded sale order can be returned; IsRefundOrder marks
                // one that was already returned or cancelled.
                if (mOrder.type.Equals("销售单") && mOrder.IsRefundOrder)
                {
                    ToastWaring("该订单已经退过货或撤过单了，不能再次操作", 2);
                    return;
                }

                // Any non-sale type, such as a return or cancel order, is rejected here.
                if (!mOrder.type.Equals("销售单"))
                {
                    ToastWaring("退货单撤销单不允许退货操作", 2);
                    return;
                }

                // Local mode only handles orders paid through the direct channel, which is marked
                // by a nonzero direct_payment.
                if (mOrder.type.Equals("销售单") && mOrder.direct_payment == 0)
                {
                    ToastWaring("当前模式只支持天阙直连通道支付的订单", 2);
                    return;
                }


            }
            else
            {
                // Online orders rely on the server's has_refund flag, where any nonzero value
                // means it was already returned or cancelled.
                if (mOrder.has_refund != 0)
                {
                    ToastWaring("该订单已经退过货或撤过单了，不能再次操作", 2);
                    return;
                }
            }

            // Payment numbers starting with "TG" mark group-buy vouchers; NotEmpty is checked
            // first so StartsWith is never called on an empty or null number.
            var anyTQPay = mOrder.paymethod_list.Any(pay => pay.pay_no.NotEmpty() && pay.pay_no.StartsWith("TG"));

            if (anyTQPay)
            {
                ToastWaring("使用了团购券的订单不支持退货，若需退货请撤单", 3);
                return;
            }

            // The dialog is built once up front so that each permission or password branch below
            // can open the same instance.
            var refundDialog = new OrderRefundDialog(this, _orderNo, mOrder, IsLoadLocal);
            // When the return dialog closes, this detail dialog closes too, so it never shows
            // stale refund state.
            refundDialog.Closed += delegate (object sender, EventArgs args)
            {
                Close();
            };

            //第一次校验是否香有退款权限
            if (AuthManager.Get().unable("退货"))
            {
                Toast.Waring("该员工没有退货权限", 2);
                // An employee without the return right can ask for it; once granted, the listener
                // opens the return dialog directly.
                var dialog = new ApplyForRightDialog("退货", null);
                dialog.SetListener((param) =>
                {
                    refundDialog.ShowDialog();
                });
                dialog.ShowDialog();
                // Returns here so the password branch below does not also run.
                return;
            }

            //执行退货操作，验证输入的参数是否正确
            if (!ShopConfigUtils.Get().RefundOrderPsw().Equals(""))
            {
                ///是否是手输密码退单
                if (ShopConfigUtils.Get().GetIsHandInputPsw())
                {
                    // A configured non-empty return password is checked either by typing it in or
                    // by swiping a card, depending on the shop setting; the return dialog opens
                    // only from the dialog's callback.
                    var dg = new RefundOrderPswDialog(() =>
                    {
                        refundDialog.ShowDialog();
                    }, this);
                    dg.ShowDialog();
                }
                else
                {
                    var dialog = new BrushCardInputPswDialog("退货撤单", null);
                    dialog.SetListing((isRight) =>
                    {
                        refundDialog.ShowDialog();
                    });
                    dialog.ShowDialog();
                }

            }
            else
            {
                // With no return password configured, the return dialog opens straight away.
                refundDialog.ShowDialog();
            }
        }


        /// <summary>
        /// Cancels the whole order; it runs the same local or has_refund checks as Refund() and
        /// then hands the order number to Refund(string).
        /// </summary>
        private void Revoke()
        {
            // Reads mOrder into a local once; the checks below still read the field.
            var order = mOrder;
            if (order == null) return;

            if (IsLoadLocal)
            { /*判断是否使用本地订单了且订单不是销售的或者是退货撤单，则不允许退单*/
                if (mOrder.type.Equals("销售单") && mOrder.IsRefundOrder)
                {
                    ToastWaring("该订单已经退过货或撤过单了，不能再次操作", 2);
                    return;
                }
                if (!mOrder.type.Equals("销售单"))
                {
                    ToastWaring("该订单已经退过货或撤过单了，不能再次操作", 2);
                    return;
                }

                if (mOrder.type.Equals("销售单") && mOrder.direct_payment == 0)
                {
                    ToastWaring("当前模式只支持天阙直连通道支付的订单", 2);
                    return;
                }

            }
            else
            {
                if (mOrder.has_refund != 0)
                {
                    ToastWaring("该订单已经退过货或撤过单了，不能再次操作", 2);
                    return;
                }
            }

            // The order number is read now, before the permission or confirm dialog, so the
            // callbacks use this value.
            var orderNo = order.no;

            //第一次校验是否香有退款权限
            if (AuthManager.Get().unable("撤单"))
            {
                // Without the cancel right, a granted request cancels at once without the
                // confirmation prompt below.
                var dialog = new ApplyForRightDialog("撤单", null);
                dialog.SetListener((param) =>
                {
                    Refund(orderNo);
                });
                dialog.ShowDialog();
                return;
            }

            // The prompt warns that every payment, mobile and member alike, goes back to the
            // customer; cancelling runs only on "确定".
            this.AlertDialog("确定要撤销订单？撤单后所有支付的款项将退还给客人，包括移动支付和会员支付", delegate
            {
                Refund(orderNo);
            }, null, "确定", "取消");
        }


        /// <summary>
        /// Picks one of two cancel paths: a single direct-channel payment with a signed channel is
        /// refunded through the channel first, and otherwise the server scraps the order by number.
        /// </summary>
        private void Refund(string orderNo)
        {

            mTQListPay?.Clear();

            if (mOrder?.paymethod_list != null)
            {

                // Only real payments ("支付") through the direct channel with a payment number
                // count, and the balance payment is excluded.
                foreach (var pay in mOrder.paymethod_list.Where(pay =>
                    pay.type.Equals("支付") && pay.direct_payment != 0 && pay.name != "余额支付" && pay.pay_no.NotEmpty()))
                {
                    mTQListPay.Add(new lorverel.module.order.model.RefundPay(pay));
                }
            }

            //天阙退款
            if (mTQListPay != null && mTQListPay.Count > 0 &&
                DirectPayChannelUtils.Get().GetIsSignSuccess())
            {
                // Only exactly one such payment is supported; two or more fall through to the
                // warning below.
                if (mTQListPay != null && mTQListPay.Count == 1)
                {
                    // Sum over a one-item list, so amt is that payment's price, e.g. 12.5 gives an
                    // amount of 12.5 formatted by Format().
                    var amt = mTQListPay.Sum(refundPay => refundPay.price);
                    var map = Map();

                    map.Put("mno", DirectPayChannelUtils.Get().GetMno());
                    // The channel refund references the original payment number and gets a fresh
                    // payment number of its own.
                    map.Put("origOrderNo", mTQListPay[0].pay_no);
                    var refundPayNo = GetPayNoUtile.GetPayNo();
                    // This refund order number is derived from _orderNo and is sent only in the
                    // scrap list.
                    var refundOrderNo = GetPayNoUtile.GetRefundNo(_orderNo);
                    map.Put("orderNo", refundPayNo);
                    map.Put("amt", amt.Format());
                    var storeId = DirectPayChannelUtils.Get().storeId;
                    if (storeId.NotEmpty()) map.Put("storeId", storeId);
                    map.Put("refundPass", "000000");
                    map.Put("trmIp", NetInfo.GetLocalIPAddress());


                    GetTqRefundResult response;

                    try
                    {
                        // Synchronous call, so the UI thread waits for the channel reply; an
                        // exception ends the cancel before the server is asked to scrap.
                        response = RequesterPostUtils.PostSync<GetTqRefundResult>(ApiClient.SYVIRIO_ORDER_REFUND, map, false);
                    }
                    catch (Exception transEx)
                    {
                        LogHelper.Warn(String.Format("天阙发起退款失败，退款单号：{0}，金额：{1}", this._orderNo, amt), transEx);
                        ToastWaring("天阙发起退款失败:" + transEx.Message, 2);
                        return;
                    }

                    var tranSts = response.respData?.tranSts;

                    var isSuccess = response.respData?.bizCode == "0000";

                    // Success needs bizCode "0000" and a tranSts that is empty or "REFUNDSUC",
                    // e.g. bizCode "0000" with tranSts "REFUNDSUC" passes, but any other non-empty
                    // tranSts fails even with "0000".
                    if ((!tranSts.NotEmpty() || tranSts.Equals("REFUNDSUC")) == false || isSuccess == false)
                    {
                        ToastWaring("天阙发起退款失败：" + response.respData?.bizMsg, 2);
                        return;
                    }

                    // Links the original order to the channel refund numbers for the server-side
                    // scrap.
                    List<TQResult> scrapList = new List<TQResult>() {
                            new TQResult (){
                                no = orderNo,
                                refund_no = refundPayNo,
                                refund_order_no = refundOrderNo,
                            }
                        };

                    // Built only for the printed ticket: refund number, original number, time,
                    // goods, payments and member.
                    var _map = new ParamsMap();

                    _map.Put("refund_no", refundPayNo);
                    _map.Put("no", orderNo);
                    _map.Put("create_time", DateUtils.GetCurFormatDate() ?? "");

                    // Quantities are trimmed to 5 decimals and prices to 2 for the ticket.
                    var refundGoodsList = mOrder.prolist.Select(pro => new RefundGoods()
                    {
                        Name = pro.name,
                        num = pro.num.Trim(5),
                        price = pro.price.Trim(2),
                        unit_name = pro.unit_name,
                        bar_code = pro.bar_code,
                    }).ToList();
                    _map.Put("refund_proList", JsonUtils.ToJson(refundGoodsList));

                    // Every payment method is listed in full, with refund_price equal to its
                    // original price, not only the channel payment.
                    var refund_payList = mOrder.paymethod_list.Select(method => new RefundPay()
                    {
                        pay_no = method?.pay_no,
                        type = method.type,
                        refund_price = method.price,
                        price = method.price,
                        name = method.name,
                    }).ToList();
                    _map.Put("refund_payList", JsonUtils.ToJson(refund_payList));

                    if (mOrder.member != null)
                        _map.Put("member", JsonUtils.ToJson(mOrder.member));

                    // The channel refund has already succeeded by this point; if this scrap call
                    // fails, only a warning is shown.
                    HttpRequester.Post<RefundResult>(ApiClient.TQ_ORDER_SCRAP, Map("scrap_list", JsonUtils.ToJson(scrapList)), (data) =>
                    {
                        if (!data.IsSucceed())
                        {
                            ToastWaring(data.errmsg, 2);
                            return;
                        }

                        Reporter.Get().WithdrawOrder("订单撤单，订单号" + orderNo);

                        PrintManager.Get().PrintTQrderByMap(_map, false, true);
                        ToastSuccess("撤单成功", 2);
                        // Disabling the dialog blocks further clicks until the delayed Close runs.
                        this.IsEnabled = false;
                        PostDelay(Close, 1000, true);
                    }, (msg) =>
                    {
                        ToastWaring(msg, 2);
                    });
                }
                else
                {
                    ToastWaring("暂不支持多笔移动支付的订单撤单", 2);
                }
            }
            else
            {
                // Non-channel path: the server scraps the order and returns the refund number,
                // which the reprint uses.
                HttpRequester.Post<RefundResult>(ApiClient.ORDER_SCRAP, Map("no", orderNo), (data) =>
                {
                    if (data.IsSucceed())
                    {
                        ToastSuccess("撤单成功", 2);
                        Reporter.Get().WithdrawOrder("订单撤单，订单号" + orderNo);
                        PrintManager.Get().PrintOnlineOrderByNo(data.refund_no, false, true, "");
                        this.IsEnabled = false;
                        PostDelay(Close, 1000, true);
                    }
                    else
                    {
                        ToastWaring(data.errmsg, 2);
                    }

                }, (msg) =>
                {
                    ToastWaring(msg, 2);
                });
            }
        }





        /// <summary>
        /// 直接打印小票不直接预览了
        /// </summary>
        private void Print()
        {
            if (mOrder == null) return;

            // For the "中科英泰" scale brand this dedicated printer path replaces both paths below.
            if (GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("中科英泰"))
            {
                PrintManager.Get().PrintZkyt(mOrder, true, false);
                return;
            }

            // Stored print data, a JSON list of string arrays, is printed as saved; otherwise the
            // ticket is built from the order, marked as a return when mIsRefundOrder is set.
            if (mOrder.PrintData.NotEmpty())
            {
                var printInfo = JsonUtils.FromJson<List<string[]>>(mOrder.PrintData, false);
                PrintManager.Get().PrintPrintData(printInfo, true);
            }
            else
            {
                PrintManager.Get().PrintOnlineOrder(mOrder, true, mIsRefundOrder);
            }
        }

        /// <summary>
        /// 将List of String[] 转换为格式化的字符串
        /// </summary>
        /// <param name="listOfArrays"></param>
        /// <returns></returns>
        private string ConvertListToString(List<string[]> listOfArrays)
        {
            // Joins items with commas and arrays with semicolons, e.g. [["a","b"],["c"]] gives
            // "a,b;c"; an empty list gives "".
            IEnumerable<string> formattedArrays = listOfArrays.Select(arr => string.Join(",", arr));
            string result = string.Join(";", formattedArrays);
            return result;
        }


        private void OnLoadDetailSuccess(OnlineOrder order)
        {
            // mOrder is assigned before the null check, so a response without an order leaves
            // mOrder null. Return, cancel and print then stop early.
            mOrder = order;
            if (order == null) return;

            // Lists are rebound to the new order and refreshed so both views redraw.
            lvPayList.ItemsSource = order.paymethod_list;
            lvPayList.Items.Refresh();

            lvProList.ItemsSource = order.prolist;
            lvProList.Items.Refresh();


            tvOrderNo.Text = "订单编号：" + order.no;

            var staffNo = order.staff_no ?? "";
            // Looks up the cashier by number and shows the number itself when no staff matches or
            // it is empty.
            var staff = ShopConfigUtils.Get().GetStaffByNo(staffNo);
            var staffName = staff != null ? staff.name : staffNo;

            tbOrderInfo1.Text = "创建时间:" + order.create_time + "\t收银员:" + staffName;
            // A missing change amount is shown as "0.00".
            tbOrderInfo2.Text = "创建时间:￥" + order.price + "\t实付金额:￥" + order.original_price +
                                "\t 找零:￥" + (order.change_price ?? "0.00") + " ";
            tvOrderInfo.Text = _type;
        }

        override protected void InitView()
        {

            FullScreen(false);

            // Scrolling is disabled on both lists, presumably so the enclosing view scrolls
            // instead.
            ViewUtils.DisableListScroll(new[] { lvPayList, lvProList });


            // Shows the passed-in number until the detail load replaces it with the order's own
            // number.
            tvOrderNo.Text = "订单编号：" + _orderNo;

            // The three close areas behave alike, and each marks the mouse event handled.
            ViewOnClick.OnClickDown(gClosed1, delegate (object sender, MouseButtonEventArgs e)
            {
                Close();
                e.Handled = true;
            });

            ViewOnClick.OnClickDown(gClosed2, delegate (object sender, MouseButtonEventArgs e)
            {
                Close();
                e.Handled = true;
            });

            ViewOnClick.OnClickDown(gClosed3, delegate (object sender, MouseButtonEventArgs e)
            {
                Close();
                e.Handled = true;
            });


            // The buttons are hidden, but their click handlers are still registered below.
            if (!mIsAllowRefund)
            {
                btnRefund.Visibility = Visibility.Collapsed;
                btnRevoke.Visibility = Visibility.Collapsed;
            }

            ViewOnClick.OnClickDown(btnRevoke, delegate (object sender, MouseButtonEventArgs args)
            {
                Revoke();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(btnPrint, delegate (object sender, MouseButtonEventArgs args)
            {
                Print();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(btnRefund, delegate (object sender, MouseButtonEventArgs args)
            {
                Refund();
                args.Handled = true;
            });
        }


        /// <summary>
        /// Turns a refund map into a negated return order; nothing runs when the map is null or
        /// empty.
        /// </summary>
        private void GetOnlineRefundOrder(lorverel.util.Map<string, string> _map)
        {
            if (_map != null && _map.Count > 0)
            {
                //正式打印小票单格式
                var printInfo = TicketFormatV2.FormatTQRefundOrder(_map, false, lorverel.hardware.printer.model.Printer.getInnerPrinter());

                Member member = null;

                if (mOrder.member != null)
                    member = mOrder.member;

                var prolist = mOrder.prolist;
                List<OrderPro> orderPros = new List<OrderPro>();
                // Quantities are negated on copies made by new OrderPro, so mOrder's product list
                // keeps its values.
                foreach (var pro in prolist.Select(pro => new OrderPro(pro)))
                {
                    pro.Num = -pro.Num;
                    orderPros.Add(pro);
                }


                var paymethod_list = mOrder.paymethod_list;
                // These prices are negated on mOrder's own payment objects, so mOrder's payment
                // list also changes sign.
                foreach (var method in paymethod_list)
                {
                    method.price = -method.price;
                }

                // The cashier comes from locally stored "STAFF_NO", defaulting to "".
                var staffNo = LocalData.Get("STAFF_NO", "");

                // Totals are negated by prefixing "-" to the strings, e.g. "12.00" becomes
                // "-12.00", and the relation number points back to the original order.
                var newOrder = new OnlineOrder
                {
                    no = _map.Get("refund_no"),
                    type = "退货单",
                    create_time = DateUtils.SimpleFormat(),
                    price = "-" + mOrder.price,
                    original_price = "-" + mOrder.original_price,
                    staff_no = staffNo,
                    relation_no = _map.Get("no"),
                    pro_list = orderPros,
                    paymethod_list = paymethod_list,
                    member = member,
                    remark = "",
                    shop_name = ShopConfigUtils.Get().GetShop().name,
                    PrintData = JsonUtils.ToJson(printInfo),
                    change_price = "0.00",
                    is_refund_order = 1,
                    direct_payment = 0,
                };

            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // While active, this dialog's GrowlPanel hosts the toast notifications so they appear
            // over it.
            Growl.SetGrowlParent(GrowlPanel, true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // On deactivation the panel is unregistered so notifications can show in the newly
            // active window.
            Growl.SetGrowlParent(GrowlPanel, false);
        }
    }
}
