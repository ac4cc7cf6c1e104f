/*
 * A WPF dialog that returns goods from an online order and refunds them. After setup it fetches
 * the order detail by number. It lists the original payments that carry a pay number and the
 * order's goods, and the user picks goods and edits quantities or amounts through a modal numeric
 * input dialog. Ticking goods recomputes the refund total. On confirm it builds JSON payment and
 * product lists. A single direct-channel payment is refunded synchronously with the provider first
 * and then recorded on the server; other refunds go to the ordinary refund API. mLock blocks
 * repeat submits, and isClosed checks drop responses that arrive after the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.hardware;
using lorverel.hardware.printer;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.dialog.InputDialog;
using RestSharp;
using StringExtensions = lorverel.util.StringExtensions;

namespace lorverel.view.dialog
{
    /// <summary>
    ///     OrderRefundDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OrderRefundDialog
    {
        /// <summary>
        /// Order number sent to the detail API in AfterInit.
        /// </summary>
        private readonly string _orderNo;

        /// <summary>
        /// Replaced by the fetched order in OnLoadDetailSuccess; OnClickReFund reads its no when it
        /// builds the request.
        /// </summary>
        private OnlineOrder mOrder;

        private bool IsLoadLocal;

        /// <summary>
        /// Submit guard: set before any refund request and cleared on every failure path; it stays
        /// set on success because the dialog closes.
        /// </summary>
        private bool mLock;

        /// <summary>
        /// Sum of the selected goods' TotalPrice, each trimmed to 2 decimals, recomputed by
        /// SelectedGood/UnSelectedGood; it is the refund total the payment lines must match.
        /// </summary>
        private float RefundPrice = 0;

        /// <summary>
        /// Name given to the refund line that covers any amount not returned through original
        /// payments; set by the pay-method checkboxes, and a name containing 现金 makes a successful
        /// refund open the cash box.
        /// </summary>
        private string RefundPayName = "现金支付";

        public OrderRefundDialog(Window window, string orderNo, OnlineOrder order = null, bool isLoadLocal = false) :
            base(window)
        {
            _orderNo = orderNo;
            mOrder = order;
            IsLoadLocal = isLoadLocal;
            InitializeComponent();
        }

        /// <summary>
        /// Original payments eligible for refund (type 支付 with a pay_no), bound to lvPayList; each
        /// refund_price starts at the full paid price and can be edited.
        /// </summary>
        public List<RefundPay> mListPay { get; set; }
        /// <summary>
        /// Rebuilt on every submit: payments that have a pay_no and a non-zero direct_payment, i.e.
        /// those refunded through the direct channel.
        /// </summary>
        public List<RefundPay> mTQListPay { get; set; }

        /// <summary>
        /// Goods bound to lvProList; only entries with IsSelected are refunded.
        /// </summary>
        public List<RefundGoods> mListPro { get; set; } = new List<RefundGoods>();

        protected override void InitData()
        {
            // OnLoadDetailSuccess adds to mListPay, so these lists must exist before the detail
            // response arrives.
            mListPay = new List<RefundPay>();
            mTQListPay = new List<RefundPay>();
        }

        protected override void InitView()
        {
            FullScreen(false);

            // The three close areas and the cancel button all just close the dialog without
            // submitting.
            gClosed1.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            gClosed2.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            gClosed3.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            OnCancel.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            OnEnter.OnClickDown((sender, args) =>
            {
                OnClickReFund();
                args.Handled = true;
            });

            // The refund-by-original-payment option is accepted only when the order has refundable
            // payments; otherwise the click is undone and the offline option stays checked.
            rbRefundByFormer.Click += (sender, args) =>
            {
                if (lvPayList.HasItems)
                {
                    rbRefundByFormer.IsChecked = true;
                    rbRefundByOffline.IsChecked = false;
                    gRefundByFormer.Visibility = Visibility.Visible;
                }
                else
                {
                    rbRefundByFormer.IsChecked = false;
                    rbRefundByOffline.IsChecked = true;
                }
                args.Handled = true;
            };

            // Offline mode hides the original-payment panel, and OnClickReFund then sends the
            // whole total as one line under RefundPayName.
            rbRefundByOffline.Click += (sender, args) =>
            {
                rbRefundByFormer.IsChecked = false;
                rbRefundByOffline.IsChecked = true;
                gRefundByFormer.Visibility = Visibility.Collapsed;
                args.Handled = true;
            };
        }

        protected override void AfterInit()
        {
            HttpRequester.Post(ApiClient.HISTORY_ORDER_DETAIL, Map("no", _orderNo),
                (OrderDetailResult data) =>
                {
                    // The response can arrive after the user closed the dialog; the check avoids
                    // updating a closed window.
                    if (isClosed) return;
                    if (data.IsSucceed())
                        OnLoadDetailSuccess(data.order);
                    else
                        ToastWaring(data.getErrMsg());
                },
                (err) =>
                {
                    if (isClosed) return;
                    ToastWaring(err);
                });
        }
     
        /**
         * 退款点击
         */
        private void OnClickReFund()
        {   
            // 取出退货商品
            var prolist = mListPro.Where(g => g.IsSelected).ToList();
            // Nothing selected: prompt and send nothing.
            if (prolist == null || prolist.Count <= 0)
            {
                ToastInfo("请先选中退货商品");
                return;
            }

            if (mLock)
            {
                ToastWaring("请勿过快操作");
                return;
            }

            float refundAmount = 0f;
            var payList = new JsonArray();
            var proList = new JsonArray();
            var hasCash = false;
            var payListCur = new List<RefundPay>();
            // Worked example: RefundPrice 50 and original payments set to refund 30 gives an extra
            // line of 20 under RefundPayName; with 60 set the submit is rejected; with exactly 50
            // no extra line is added. A null IsChecked counts as unchecked.
            if (rbRefundByFormer.IsChecked.GetValueOrDefault())
            {
                // A copy, so the extra line added below does not enter mListPay or the bound list.
                payListCur = new List<RefundPay>(mListPay);
                var refundAmt = mListPay.Where(pay => pay.refund_price > 0).Sum(pay => pay.refund_price);
                refundAmt = DecimalUtils.Trim(refundAmt);
                if (refundAmt > RefundPrice)
                {
                    Toast.WaringGlobal("输入的退款金额大于退款总计");
                    return;
                } else if (DecimalUtils.Trim(RefundPrice - refundAmt) > 0 )
                {
                    payListCur.Add(new RefundPay()
                    {
                        name = RefundPayName,
                        refund_price = DecimalUtils.Trim(RefundPrice - refundAmt),
                        type = "支付"
                    });
                }
            } else
            {
                // Offline mode: one line for the whole total; a zero total yields no payment entry
                // because of the filter below.
                payListCur.Add(new RefundPay()
                {
                    name = RefundPayName,
                    refund_price = DecimalUtils.Trim(RefundPrice),
                    type = "支付"
                });
            }

            // Cleared so that each attempt rebuilds the direct-channel list from the current
            // amounts.
            mTQListPay.Clear();
            // Only positive amounts become payment entries and count toward refundAmount.
            foreach (RefundPay pay in payListCur.Where(pay => pay.refund_price > 0))
            {
                refundAmount += pay.refund_price;
                JsonObject obj = new JsonObject();
                if (!string.IsNullOrEmpty(pay.card_no))
                    obj.Add("card_no", pay.card_no);

                // Any line whose name contains 现金 marks the refund as cash, which opens the cash
                // box after success.
                if (pay.name.Contains("现金"))
                    hasCash = true;

                obj.Add("name", pay.name);

                if (StringExtensions.NotEmpty(pay.pay_no))
                {
                    obj.Add("pay_no", pay.pay_no);
                    // Lines with a pay_no and a non-zero direct_payment are also kept for the
                    // direct-channel refund below.
                    if (pay.direct_payment != 0)
                    {
                        mTQListPay.Add(pay);
                    }
                }

                obj.Add("price", pay.refund_price);
                obj.Add("type", pay.type);
                payList.Add(obj);
            }

            // The float sum is trimmed before the size check so rounding noise does not affect the
            // comparison.
            refundAmount = DecimalUtils.Trim(refundAmount);
            // 退款总价过大拦截检测
            if (refundAmount > 100000f)
            {
                ToastWaring("退款金额过大，请确认后重试");
                return;
            }

            // Each selected good becomes a JSON object; a null sku_no is sent as an empty
            // style_id.
            proList.AddRange(prolist.Select(g =>
            {
                JsonObject n = new JsonObject();
                n.Add("amount", g.refundNum);
                n.Add("original_price", g.original_price);
                n.Add("price", g.price);
                n.Add("name", g.Name);
                n.Add("proid", g.proid);
                n.Add("unit_name", g.unit_name);
                n.Add("bar_code", g.bar_code);
                n.Add("id", g.Id);
                n.Add("style_id", g.sku_no ?? "");
                return n;

            }).Cast<object>());

            Map<string, string> map = new Map<string, string>
            {
                { "prolist", proList.ToString() }
            };
            map.Put("no", mOrder.no);
            map.Add("test", "tester");
            map.Add("pay", payList.ToString());
            string url = ApiClient.REFUND;

            // Locked before either request path; every early return below clears it again.
            mLock = true;

            // The direct path is taken only when there is at least one direct-channel payment and
            // the channel reports a successful sign-in; otherwise the ordinary refund API handles
            // everything.
            if (mTQListPay != null && mTQListPay.Count > 0 && DirectPayChannelUtils.Get().GetIsSignSuccess())
            {
                // Exactly one direct-channel payment is supported; with more, the submit is
                // rejected and the lock released.
                if ( mTQListPay != null && mTQListPay.Count == 1 )
                {
                    // With a single entry this is that payment's refund_price.
                    var refundPayAmt = mTQListPay.Sum(refundPay => refundPay.refund_price);
                    var parmas = Map();
                    parmas.Put("mno", DirectPayChannelUtils.Get().GetMno());
                    parmas.Put("origOrderNo", mTQListPay[0].pay_no);
                    // localPayNo is the order number sent to the provider and later stored as
                    // refund_no; refundLocalPayNo, derived from the order number, is stored as
                    // refund_order_no.
                    var localPayNo = GetPayNoUtile.GetPayNo();
                    var refundLocalPayNo = GetPayNoUtile.GetRefundNo(mOrder.no);
                    parmas.Put("orderNo", localPayNo);
                    parmas.Put("amt", DecimalExtensions.Format(refundPayAmt));
                    var storeId = DirectPayChannelUtils.Get().storeId;
                    if (StringExtensions.NotEmpty(storeId))
                        parmas.Put("storeId", storeId);
                    parmas.Put("refundPass", "000000");
                    parmas.Put("trmIp", NetInfo.GetLocalIPAddress());
                    GetTqRefundResult resultDirect;
                    try
                    {
                        // A synchronous call on the UI thread, so the dialog blocks until the
                        // provider answers. On an exception nothing is sent to the server and the
                        // lock is released.
                        resultDirect = net.RestCsharp.RequesterPostUtils.PostSync<GetTqRefundResult>(ApiClient.SYVIRIO_ORDER_REFUND, parmas, false);
                    }
                    catch (Exception ex)
                    {
                        mLock = false;
                        LogHelper.Warn(string.Format("天阙发起退款失败，退款单号：{0}，金额：{1}", mOrder.no, refundPayAmt), ex);
                        Toast.WaringGlobal("天阙发起退款失败:" + ex.Message);
                        return;
                    }

                    // Success needs bizCode 0000 and a tranSts that is empty or REFUNDSUC. For
                    // example, bizCode 0000 with a null tranSts proceeds, tranSts of any other
                    // value fails, and a null respData fails because bizCode then compares false.
                    var tranSts = resultDirect.respData?.tranSts;
                    var bizCode = resultDirect.respData?.bizCode == "0000";
                    if ((StringExtensions.NotEmpty(tranSts) && !tranSts.Equals("REFUNDSUC")) || !bizCode)
                    {
                        mLock = false;
                        Toast.WaringGlobal("天阙发起退款失败：" + resultDirect.respData?.bizMsg);
                        return;
                    }
                    // REPLACE overwrites any existing key, so the record keeps the request fields
                    // (no, prolist, pay) and adds the refund details.
                    map.Put("refund_no", localPayNo, KeyAlreadyExistAction.REPLACE);
                    map.Put("refund_order_no", refundLocalPayNo, KeyAlreadyExistAction.REPLACE);
                    map.Put("refund_proList", JsonUtils.ToJson(prolist), KeyAlreadyExistAction.REPLACE);
                    map.Put("refund_payList", JsonUtils.ToJson(mTQListPay), KeyAlreadyExistAction.REPLACE);
                    map.Put("create_time", DateUtils.GetCurFormatDate() ?? "", KeyAlreadyExistAction.REPLACE);
                    // The server expects a list of refund records, so the single map is wrapped
                    // before serialising.
                    var saveList = new List<Map<string, string>> { map };
                    var jsonObj = JsonUtils.ToJson(saveList);

                    // The server is told only after the provider has already refunded the money.
                    // If this save fails, a warning is shown and the lock is cleared.
                    HttpRequester.Post(ApiClient.TQ_REFUND, new ParamsMap().Put("refund_list", jsonObj),
                        (RefundResult data) =>
                        {
                            if (isClosed) return;
                            if (data.IsSucceed())
                            {
                                // The receipt is printed from the local map rather than by a
                                // server refund number.
                                PrintManager.Get().PrintTQrderByMap(map, false, true);
                                // 判断支付渠道是否包含现金
                                if (hasCash)
                                    // 开钱箱
                                    CashBoxUtils.OpenCashBox();

                                // Disables the dialog while it closes; the lock stays set so
                                // nothing can resubmit.
                                IsEnabled = false;

                                Toast.SuccessGlobal("退货退款成功");
                                Close();
                            }
                            else
                            {
                                mLock = false;
                                Toast.WaringGlobal("退款失败,请稍后重试：" + data.getErrMsg());
                            }
                        }, msg =>
                        {
                            // The error callback releases the lock before the isClosed check, so
                            // it is cleared even when the dialog has gone.
                            mLock = false;
                            if (isClosed) return;
                            Toast.WaringGlobal(msg);
                        });
                }
                else
                {
                    mLock = false;
                    Toast.WaringGlobal("暂不支持多笔移动支付的订单撤单");
                }

            }
            else
                HttpRequester.Post<RefundResult>(url, map,
                data =>
                {
                    if (isClosed) return;
                    if (data.IsSucceed())
                    {
                        // The refund number comes from refund_no, or from result.no when that is
                        // empty.
                        var refundNo = data.refund_no;
                        if (string.IsNullOrEmpty(refundNo))
                        {
                            refundNo = data.result?.no;
                        }
                        Reporter.Get().put("退货退款", "退货单号：" + refundNo + $"，原订单号：{mOrder?.no}，" + map.Get("prolist"));
                        // Prints the return receipt by the server's refund number.
                        PrintManager.Get().PrintOnlineOrderByNo(refundNo, false, true);
                        // 判断支付渠道是否包含现金
                        if (hasCash)
                            // 开钱箱
                            CashBoxUtils.OpenCashBox();

                        IsEnabled = false;

                        Toast.SuccessGlobal("退货退款成功");
                        Close();
                    }
                    else
                    {
                        mLock = false;
                        Toast.WaringGlobal(data.getErrMsg());
                    }
                }, msg =>
                {
                    mLock = false;
                    if (isClosed) return;
                    Toast.WaringGlobal(msg);
                });
        }

        private void OnLoadDetailSuccess(OnlineOrder order)
        {
            // Set even when the response has no order, in which case the lists stay empty.
            mOrder = order;

            if (order == null)
                return;

            if (mOrder?.paymethod_list != null)
            {
                // Only payments of type 支付 with a pay_no are listed. Each refund_price is
                // prefilled with the paid price, so by default every original payment is returned
                // in full.
                foreach (PayMethod payMethod in mOrder.paymethod_list.Where(payMethod =>
                             payMethod.type.Equals("支付") && StringExtensions.NotEmpty(payMethod.pay_no)))
                {
                    RefundPay refundPay = new RefundPay(payMethod);
                    refundPay.refund_price = refundPay.price;
                    mListPay.Add(refundPay);
                }
            }

            
            // Plain List does not notify the view, so the source is set and then refreshed
            // explicitly.
            lvPayList.ItemsSource = mListPay;
            lvPayList.Items.Refresh();

            // Refunding by original payment becomes the default when such payments exist.
            if(lvPayList.HasItems)
            {
                rbRefundByFormer.IsChecked = true;
                rbRefundByOffline.IsChecked = false;
                gRefundByFormer.Visibility = Visibility.Visible;  
            }

            // 退货商品列表
            List<RefundGoods> proList = order.prolist.Select(p => new RefundGoods(p)).ToList();
            OnLoadGoodsSuccess(proList);
        }

        private void OnLoadGoodsSuccess(List<RefundGoods> proList)
        {
            // The shared list instance is reused, so the binding and OnClickReFund see the same
            // objects.
            mListPro.Clear();
            mListPro.AddRange(proList);
            lvProList.ItemsSource = mListPro;
            lvProList.Items.Refresh();
        }

        private void OnRecount(float refundPrice)
        {
            // A null formatted value shows as empty text.
            tvPriceInfo.Text = DecimalUtils.Format(refundPrice) ?? "";
        }

        private void OnClickProChangeNum(object sender, MouseButtonEventArgs e)
        {
            // Finds the row that contains the clicked element, so clicks on nested controls still
            // resolve to the row's RefundGoods.
            ListBoxItem parentItem = ItemsControl.ContainerFromElement(lvProList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (parentItem == null)
                return;
            parentItem.IsSelected = true;  

            RefundGoods refundGoods = parentItem.DataContext as RefundGoods;
            if (refundGoods != null)
            {
                // The entered quantity is capped at the good's original quantity, trimmed to 3
                // decimals. A result that trims to zero leaves RefundNum unchanged, but the good
                // is still marked selected.
                var count = SetCountValue(DecimalUtils.Trim(refundGoods.OriginalNum, 3));
                if (!DecimalUtils.Trim(count, 2).Equals(0f))
                    refundGoods.RefundNum = count;
                refundGoods.IsSelected = true;
                lvProList.Items.Refresh();
            }

            e.Handled = true;
        }

        private void OnClickProChangeTotailPrice(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem parentItem = ItemsControl.ContainerFromElement(lvProList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (parentItem == null)
                return;
            parentItem.IsSelected = true;  

            RefundGoods refundGoods = parentItem.DataContext as RefundGoods;
            if (refundGoods != null)
            {
                // Same flow as the quantity editor, capping the amount at the good's receivable
                // total and writing TotalPrice.
                var count = SetPriceValue(DecimalUtils.Trim(refundGoods.total_receivable_amount, 3));
                if (!DecimalUtils.Trim(count, 2).Equals(0f))
                    refundGoods.TotalPrice = count;
                refundGoods.IsSelected = true;
                lvProList.Items.Refresh();
            }

            e.Handled = true;
        }

        private void OnClickPayChangePayPrice(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem parentItem = ItemsControl.ContainerFromElement(lvPayList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (parentItem == null)
                return;
            parentItem.IsSelected = true;

            RefundPay refundPay = parentItem.DataContext as RefundPay;
            if (refundPay != null)
            {
                // Caps the refund for one original payment at its paid price; a zero result keeps
                // the previous refund_price.
                var count = SetPriceValue(DecimalUtils.Trim(refundPay.price, 2));
                if (!DecimalUtils.Trim(count, 2).Equals(0f))
                    refundPay.RefundPrice = count;
                lvPayList.Items.Refresh();
            }

            e.Handled = true;
        }

        private string SetCountValue(float limit = 1000)
        {
            var count = "";
            // ShowDialog blocks, and the action writes the entered number into count through the
            // closure, so count holds the input when the method returns. If the action never runs,
            // the initial value is returned.
            var web = new SetMenuItemSortDialog("", null)
            {
                tvTitle = { Text = "请输入退货数量" },
                tvHint = { Text = "请输入退货数量" }
            };
            web.SetLimit(limit);
            web.SetAction(i => { count = i.ToString(CultureInfo.InvariantCulture); });
            web.ShowDialog();
            return count;
        }

        private string SetPriceValue(float limit = 1000, string HintInfo="请输入退款金额")
        {
            var count = "";
            var web = new SetMenuItemSortDialog("", null)
            {
                tvTitle = { Text = HintInfo },
                tvHint = { Text = HintInfo }
            };
            web.SetLimit(limit);
            web.SetAction(i => { count = i.ToString(CultureInfo.InvariantCulture); });
            web.ShowDialog();
            return count;
        }

        private void SelectedGood(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any change in selection recomputes the total from all selected goods rather than
            // adjusting it incrementally.
            RefundPrice = mListPro.Where(goods => goods.IsSelected).Sum(good => DecimalUtils.Trim(good.TotalPrice, 2));
            OnRecount(RefundPrice);
        }

        private void UnSelectedGood(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same recomputation as SelectedGood, so unticking also refreshes the total.
            RefundPrice = mListPro.Where(goods => goods.IsSelected).Sum(good => DecimalUtils.Trim(good.TotalPrice, 2));
            OnRecount(RefundPrice);
        }

        private void OnSelectedPayMemthed(object sender, System.Windows.RoutedEventArgs e)
        {

            if (sender is CheckBox checkBox)
            {
                try
                {
                    // The three checkboxes act as a single choice: checking one unchecks the other
                    // two and sets the name used for the offline or remainder refund line. Unknown
                    // senders fall back to cash.
                    switch (checkBox.Name)
                    {
                        case "cbCash":
                            cbZhiFuBao.IsChecked = cbWeiXin.IsChecked = false;
                            RefundPayName = "现金支付";
                            break;
                        case "cbWeiXin":
                            cbZhiFuBao.IsChecked = cbCash.IsChecked = false;
                            RefundPayName = "微信转账";
                            break;
                        case "cbZhiFuBao":
                            cbCash.IsChecked = cbWeiXin.IsChecked = false;
                            RefundPayName = "支付宝转账";
                            break;
                        default:
                            RefundPayName = "现金支付";
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
            e.Handled = true;
        }
    }
}
