/*
 * Verifies a coupon code against the current order and turns it into a PayMethod that is handed to
 * ActionOk. One of three tabs ("普通", "抖音", "美团") is active at a time, held in mNowType, and
 * keyboard and typed input go to that tab's text box. Work happens in two phases. queryCoupon
 * posts the code asynchronously and caches the server's answer in voucher, or in _mMtAndDyVoucher,
 * voucherList and OneCoupontotalPrice. The confirm paths (queryCommonCoupon, queryDouYinCoupon,
 * queryMeiTuanCoupon) then consume that cache, and they query first when nothing is cached. mHold
 * is the busy flag shared by both phases and the network callbacks, which stops overlapping
 * queries. The "抖音" and "美团" confirm paths write off each voucher on the server synchronously
 * before reporting it and closing.
 */
using HandyControl.Controls;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.hotkey;
using lorverel.module.coupon;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.keyboard;
using Button = System.Windows.Controls.Button;
using DependencyObject = System.Windows.DependencyObject;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Window = System.Windows.Window;

namespace lorverel.view.dialog
{
    /// <summary>
    /// 优惠券核销窗口
    /// </summary>
    public partial class CouponCodeDialog : BaseDialog, IKeyboardEventListener
    {

        /// <summary>
        /// Order being paid. Its pro_list is matched against voucher product requirements, and its
        /// pay_list is scanned to count earlier uses of the same coupon code.
        /// </summary>
        private Order mOrder;
        /// <summary>
        /// Key of the active tab. Append, OnClickBackspace, OnClickConfirm and queryCoupon switch
        /// on exactly these three strings, so any other value makes them do nothing. It is changed
        /// only through ShowInfoStyle.
        /// </summary>
        private string mNowType = "普通";

        /// <summary>
        /// 优惠券核销成功回调
        /// </summary>
        public Action<PayMethod> ActionOk;

        /// <summary>
        /// Busy flag. It is set when queryCoupon starts a request and cleared in its callbacks and
        /// in the catch blocks. While it is true, OnClickConfirm and queryMeiTuanCoupon only show a
        /// warning and queryCoupon returns at once.
        /// </summary>
        private bool mHold;
        /// <summary>
        /// Unpaid amount captured once in the constructor and sent as pay_price by the "普通" query.
        /// The confirm paths read mOrder.getUnpaidPrice() fresh instead.
        /// </summary>
        private float mPriceUnpaid;

        /// <summary>
        /// Together with mUsableCode, this marks the cached "普通" voucher as valid.
        /// queryCommonCoupon trusts the cache only while usable is true and tvInput still holds
        /// exactly mUsableCode.
        /// </summary>
        private bool usable = false;
        private string mUsableCode;
        /// <summary>
        /// While false, Append drops "." characters.
        /// </summary>
        private bool mAllowInputDot;

        private string mOrderNo;
        /// <summary>
        /// Last "普通" coupon returned by QUERY_COUPON_BY_NO_CPT, used by queryCommonCoupon to build
        /// the PayMethod.
        /// </summary>
        private Voucher voucher;

        /// <summary>
        /// True when the third-party result type is "套餐券" or "次卡". It selects the product-based
        /// branch, where selected vouchers are checked against order lines and priced from
        /// OneCoupontotalPrice.
        /// </summary>
        private bool isVoucher;
        /// <summary>
        /// coupon_list of the last third-party result, bound to lvVoucherList. OnClickVoucher
        /// toggles each item's isCheck flag, and the confirm paths use only the checked items.
        /// </summary>
        private List<MtAndDy> voucherList;
        /// <summary>
        /// Last third-party query result, shared by the "抖音" and "美团" tabs. While it is null,
        /// confirming on those tabs starts a query instead of a write-off.
        /// </summary>
        private MtAndDyVoucher _mMtAndDyVoucher;
        /// <summary>
        /// Shop-price value of one package voucher: the sum of product price × quantity over the
        /// voucher's prolist, as computed in queryCoupon. It is sent as original_price for each
        /// voucher written off.
        /// </summary>
        private float OneCoupontotalPrice = 0f;//计算总价值

        /// <summary>
        /// Order number and unpaid price are copied from the order before the XAML components are
        /// built.
        /// </summary>
        public CouponCodeDialog(Order order, Window window) : base(window)
        {
            mOrder = order;
            mOrderNo = order.getNo();
            mPriceUnpaid = order.getUnpaidPrice();
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Registers this dialog as the on-screen keyboard listener so that OnClickNum,
            // OnClickBackspace and OnClickFunctionButton receive key presses, and labels the
            // function key "验证".
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("验证");
            Map<Key, Action> map = new Map<Key, Action>();
            // Enter on the physical keyboard is bound to OnClickConfirm. REPLACE overrides any
            // existing Enter binding in the map.
            map.Put(Key.Enter, OnClickConfirm, KeyAlreadyExistAction.REPLACE);
            HotKeyManager.Get().Register(this, map);
        }


        protected override void InitView()
        {
            // Each tab header calls ShowInfoStyle before showing its own grid and collapsing the
            // other two. Switching tabs does not clear cached query results.
            ViewOnClick.OnClickDown(tbClose, (sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(tbCommonCoupon, (sender, args) =>
            {
                ShowInfoStyle("普通");
                gCommonCoupon.Visibility = Visibility.Visible;
                gDouYinCoupon.Visibility = gMeiTuanCoupon.Visibility = Visibility.Collapsed;
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(tbDouYinCoupon, (sender, args) =>
            {
                ShowInfoStyle("抖音");
                gDouYinCoupon.Visibility = Visibility.Visible;
                gCommonCoupon.Visibility = gMeiTuanCoupon.Visibility = Visibility.Collapsed;
                args.Handled = true;
            });
            ViewOnClick.OnClickDown(tbMeiTuanCoupon, (sender, args) =>
            {
                ShowInfoStyle("美团");
                gMeiTuanCoupon.Visibility = Visibility.Visible;
                gDouYinCoupon.Visibility = gCommonCoupon.Visibility = Visibility.Collapsed;
                args.Handled = true;
            });
            // Two sets of verify, confirm and cancel buttons exist, and both sets route to the
            // same handlers. Handled is set so the click does not travel further.
            btVerify.Click += (sender, args) =>
            {
                OnClickFunctionButton();
                args.Handled = true;
            };
            btVerify1.Click += (sender, args) =>
            {
                OnClickFunctionButton();
                args.Handled = true;
            };
            btEnter.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };
            btEnter1.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };
            btCancle.Click += (sender, args) =>
            {
                Close();
                args.Handled = true;
            };
            btCancle1.Click += (sender, args) =>
            {
                Close();
                args.Handled = true;
            };
        }

        /// <summary>
        /// Typed characters from the physical keyboard are routed through the same Append filter as
        /// on-screen key presses.
        /// </summary>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            Append(e.Text);
        }

        private void Append(string input)
        {
            // Input that is empty or longer than one character is dropped, so only
            // single-character compositions and single key presses reach the text boxes.
            if (string.IsNullOrEmpty(input)||input.Length>1) return;
            if (input.Equals(".") && !mAllowInputDot) return;
            switch (mNowType)
            {
                case "普通": { tvInput.AppendText(input); break; }
                case "抖音": { tbInput.AppendText(input); break; }
                case "美团": { tbInput1.AppendText(input); break; }
            }
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        public void OnClickDot()
        {
        }

        /// <summary>
        /// 删除键被点击
        /// </summary>
        public void OnClickBackspace()
        {
            // Removes the last character of the active tab's box. An empty box is written back
            // unchanged, which avoids Substring(0, -1).
            if (mNowType.Equals("普通"))
            {
                string text = tvInput.Text;
                int length = text.Length;
                tvInput.Text = length <= 0 ? tvInput.Text : text.Substring(0, length - 1);
            }else if (mNowType.Equals("抖音"))
            {
                string text = tbInput.Text;
                int length = text.Length;
                tbInput.Text = length <= 0 ? tbInput.Text : text.Substring(0, length - 1);
            }else if (mNowType.Equals("美团"))
            {
                string text = tbInput1.Text;
                int length = text.Length;
                tbInput1.Text = length <= 0 ? tbInput1.Text : text.Substring(0, length - 1);
            }
        }

        /// <summary>
        /// 验证按钮被点击
        /// </summary>
        public void OnClickFunctionButton()
        {
            // The on-screen function key and the verify buttons run a query with verify left at
            // true. For "普通" this only caches the result and shows "该券可用". For the other tabs it
            // fills the voucher list.
            queryCoupon();
        }

        /// <summary>
        /// 确认按钮被点击
        /// </summary>
        public void OnClickConfirm()
        {
            // The mHold guard prevents confirming while a query is in flight. After it, an empty
            // code on the active tab is rejected before dispatching to that tab's confirm path.
            if (mHold)
            {
                ToastWaring("正在查询..");
                return;
            }
            string code = mNowType.Equals("抖音") ? tbInput.Text : mNowType.Equals("美团") ? tbInput1.Text : tvInput.Text;
            if (string.IsNullOrEmpty(code))
            {
                ToastWaring("券码不能为空");
                return;
            }

            switch (mNowType)
            {
                case "普通":
                    queryCommonCoupon();
                    break;
                case "抖音":
                    queryDouYinCoupon();
                    break;
                case "美团":
                    queryMeiTuanCoupon();
                    break;
            }
        }

        /// <summary>
        /// Confirm path for the "美团" tab. If nothing is cached, it starts the query. Otherwise it
        /// writes off the checked vouchers through WRITE_OFF_COUPON and reports each as a paid
        /// PayMethod.
        /// </summary>
        private void queryMeiTuanCoupon()
        {
            if (mHold)
            {
                ToastWaring("正在查询..");
                return;
            }
            // No cached result yet, so the code is queried with verify=false. For this tab the
            // verify flag is never read, so the query only fills the voucher list, and the cashier
            // must check vouchers and confirm again.
            if (_mMtAndDyVoucher == null)
            {
                string code = tbInput1.Text;
                if (string.IsNullOrEmpty(code))
                {
                    Toast.WaringGlobal("券码不能为空");
                    return;
                }
                queryCoupon(false);
                return;
            }

            try
            {
                // Only vouchers the cashier has checked in lvVoucherList are used. Nothing checked
                // stops here with a warning.
                List<MtAndDy> selectedMtAndElmVoucher = voucherList.Where(voucher => voucher.isCheck).ToList();
                if (selectedMtAndElmVoucher == null || selectedMtAndElmVoucher.Count <= 0)
                {
                    Toast.WaringGlobal("请先勾选要使用的券");
                    return;
                }

                if (isVoucher)
                {
                    //团购券/会员次卡
                    List<MTAndDyPro> pros = _mMtAndDyVoucher.prolist;
                    List<OrderPro> orderPros = mOrder.pro_list;
                    if (pros == null || pros.Count <= 0)
                    {
                        mHold = false;
                        Toast.WaringGlobal("获取团购券使用条件失败");
                        return;
                    }
                    // count is the total max_num over the checked vouchers. For example, two
                    // checked vouchers with max_num 1 each give count 2.
                    int count = selectedMtAndElmVoucher.Sum(voucher => DecimalUtils.ParseInt(voucher.max_num));
                    // Because of the break at the end of the body, only the first checked voucher
                    // is examined. usedCount is the number of earlier coupon payments on the order
                    // whose card_no equals that voucher's code, plus count. With count 2 and no
                    // earlier payment, usedCount is 2 and passes. With one earlier payment it is
                    // 3, which throws.
                    foreach (int usedCount in selectedMtAndElmVoucher.Select(voucher => mOrder.pay_list.Count(payMethod => payMethod.is_coupon && StringExtensions.NotEmpty(payMethod.card_no) && payMethod.card_no.Equals(voucher.code)) + count))
                    {
                        if (usedCount > count) throw new Exception($"团购券使用已达到上限，最多使用{count}张，已使用{usedCount - count}");
                        // For each product in the voucher's prolist, the matching order lines' Num
                        // values are summed. The order fails if that sum is below pro.num (trimmed
                        // to 3 decimals) × usedCount. For example, pro.num 1 and usedCount 2 need
                        // at least 2 units, so an order holding 1 unit is rejected.
                        if (pros.Select(pro => new { pro, needNum = orderPros.Where(orderPro => orderPro.ProId.Equals(pro.proid)).Sum(orderPro => orderPro.Num) })
                                .Where(b => b.needNum < DecimalUtils.Trim(b.pro.num, 3) * usedCount)
                                .Select(b => b.pro).Any())
                        {
                            mHold = false;
                            Toast.WaringGlobal($"该订单不满足团购券x{selectedMtAndElmVoucher.Count}的使用条件");
                            return;
                        }
                        break;
                    }

                    // Each checked voucher is written off with its own synchronous request. If one
                    // fails, the exception reaches the catch after earlier vouchers have already
                    // gone through ActionOk, and the dialog stays open.
                    foreach (MtAndDy voucher in selectedMtAndElmVoucher)
                    {                       
                        // cost is the same package value for every voucher. The PayMethod itself
                        // is priced at the voucher's income trimmed to 2 decimals.
                        float cost = OneCoupontotalPrice;
                        PayMethod method = PayMethod.NewDYVoucherPaymethod(voucher, _mMtAndDyVoucher.coupon_id, mOrderNo, DecimalUtils.Trim(voucher.income, 2));
                        ParamsMap param = new ParamsMap();
                        param.Put("no", mOrderNo);
                        param.Put("shop_id", ShopConfigUtils.Get().GetShopId());
                        var coupon = new List<CouponClass>()
                        {
                            new CouponClass(){code=method.card_no,num="1",original_price=cost.ToString("F")}
                        };
                        // The top-level code is the full text of the input box. The coupon_list
                        // entry carries the PayMethod's card_no, with num "1" and the package
                        // value formatted with "F".
                        JsonObject couponParams = new JsonObject()
                        {
                            ["coupon_id"] = method.coupon_id,
                            ["code"] = tbInput1.Text,
                            ["verify_token"] = _mMtAndDyVoucher.verify_token,
                            ["coupon_list"] = coupon
                        };
                        param.Put("coupon", couponParams.ToString());
                        GetVerifyThirdCouponResult data = HttpRequester.PostSync<GetVerifyThirdCouponResult>(ApiClient.WRITE_OFF_COUPON, param, 10);
                        if (data == null)
                            throw new TaskException("优惠券核销失败：" + method.name);
                        if (!data.IsSucceed())
                            throw new TaskException(data.getErrMsg());
                        // When the voucher's income is less than the package value, the gap is
                        // added to the order as a separate discount payment. For example, cost 30
                        // and income 25 add a discount of 5.
                        if (DecimalUtils.Trim(voucher.income, 2) < cost)
                        {
                            PayMethod pm = PayMethod.NewDYVoucherDiscountPaymethod(voucher, mOrderNo, cost - DecimalUtils.Trim(voucher.income, 2));
                            OrderManager.Get().AddPay(pm);
                        }
                        // The id returned by the write-off and the paid flag are set before
                        // ActionOk receives the method.
                        method.id = data.result;
                        method.paid = true;
                        ActionOk?.Invoke(method);                     
                    }
                    // The dialog closes only after every checked voucher has been written off and
                    // reported.
                    Close();
                    return;
                }
                else
                {
                    // Non-package vouchers use only the first checked voucher, so any further
                    // checked items are ignored.
                    int usedCount;
                    MtAndDy voucher = selectedMtAndElmVoucher[0];
                    // The voucher's max_num must be at least the number of earlier payments
                    // carrying this code plus one. For example, max_num 1 with one earlier payment
                    // gives 1 < 2, which throws.
                    if ((usedCount = DecimalUtils.ParseInt(voucher.max_num)) < mOrder.pay_list.Count(payMethod => payMethod.is_coupon && StringExtensions.NotEmpty(payMethod.card_no) && payMethod.card_no.Equals(voucher.code)) + 1)
                        throw new Exception($"该券使用已达到上限(最多使用{usedCount}张)，不可再次使用");

                    // Priced at the voucher's own price trimmed to 2 decimals. When both
                    // DecimalExtensions.Gt checks pass, the price is replaced by the order's
                    // current unpaid amount before it is sent as original_price.
                    PayMethod method = PayMethod.NewDYVoucherPaymethod(voucher, _mMtAndDyVoucher.coupon_id, mOrderNo, DecimalUtils.Trim(voucher.price, 2));
                    float orderPrice = mOrder.getUnpaidPrice();
                    if (DecimalExtensions.Gt(method.price, orderPrice) && DecimalExtensions.Gt(orderPrice, 0.0f)) method.price = orderPrice;
                    ParamsMap param = new ParamsMap();
                    param.Put("no", mOrderNo);
                    param.Put("shop_id", ShopConfigUtils.Get().GetShopId());
                    var coupon = new List<CouponClass>()
                        {
                            new CouponClass(){code=method.card_no,num="1",original_price=method.price.ToString("F")}
                        };
                    JsonObject couponParams = new JsonObject()
                    {
                        ["coupon_id"] = method.coupon_id,
                        ["code"] = tbInput1.Text,
                        ["verify_token"] = _mMtAndDyVoucher.verify_token,
                        ["coupon_list"] = coupon
                    };
                    param.Put("coupon", couponParams.ToString());
                    GetVerifyThirdCouponResult data = HttpRequester.PostSync<GetVerifyThirdCouponResult>(ApiClient.WRITE_OFF_COUPON, param, 10);
                    if (data == null)
                        throw new TaskException("优惠券核销失败：" + method.name);
                    if (!data.IsSucceed())
                        throw new TaskException(data.getErrMsg());
                    method.paid = true;
                    method.id = data.result;
                    ActionOk?.Invoke(method);
                    Close();
                    return;
                }
            }
            catch (Exception err)
            {
                Toast.WaringGlobal(err.Message);
                mHold = false;
            }
        }

        /// <summary>
        /// Confirm path for the "抖音" tab. It follows queryMeiTuanCoupon step for step but reads
        /// tbInput. It has no mHold check of its own, relying on the one in OnClickConfirm.
        /// </summary>
        private void queryDouYinCoupon()
        {
            // With nothing cached, the code is queried. As on the "美团" tab, the query only fills
            // the list, and a second confirm performs the write-off.
            if (_mMtAndDyVoucher == null)
            {
                string code = tbInput.Text;
                if (string.IsNullOrEmpty(code))
                {
                    Toast.WaringGlobal("券码不能为空");
                    return;
                }
                queryCoupon(false);
                return;
            }

            try
            {
                List<MtAndDy> selectedMtAndElmVoucher = voucherList.Where(voucher => voucher.isCheck).ToList();
                if (selectedMtAndElmVoucher == null || selectedMtAndElmVoucher.Count <= 0)
                {
                    Toast.WaringGlobal("请先勾选要使用的券");
                    return;
                }

                if (isVoucher)
                {
                    //团购券/会员次卡
                    List<MTAndDyPro> pros = _mMtAndDyVoucher.prolist;
                    List<OrderPro> orderPros = mOrder.pro_list;
                    if (pros == null || pros.Count <= 0)
                    {
                        mHold = false;
                        Toast.WaringGlobal("获取团购券使用条件失败");
                        return;
                    }
                    // Same limit check as the "美团" path: count sums max_num over checked vouchers,
                    // and the loop examines only the first checked voucher before breaking.
                    int count = selectedMtAndElmVoucher.Sum(voucher => DecimalUtils.ParseInt(voucher.max_num));
                    foreach (int usedCount in selectedMtAndElmVoucher.Select(voucher => mOrder.pay_list.Count(payMethod => payMethod.is_coupon && StringExtensions.NotEmpty(payMethod.card_no) && payMethod.card_no.Equals(voucher.code)) + count))
                    {
                        if (usedCount > count) throw new Exception($"团购券使用已达到上限，最多使用{count}张，已使用{usedCount - count}");
                        if (pros.Select(pro => new { pro, needNum = orderPros.Where(orderPro => orderPro.ProId.Equals(pro.proid)).Sum(orderPro => orderPro.Num) })
                                .Where(b => b.needNum < DecimalUtils.Trim(b.pro.num, 3) * usedCount)
                                .Select(b => b.pro).Any())
                        {
                            mHold = false;
                            Toast.WaringGlobal($"该订单不满足团购券x{selectedMtAndElmVoucher.Count}的使用条件");
                            return;
                        }
                        break;
                    }

                    // One synchronous write-off per checked voucher, priced at income. A discount
                    // payment is added whenever income falls below the package value.
                    foreach (MtAndDy voucher in selectedMtAndElmVoucher)
                    {
                        float cost = OneCoupontotalPrice;
                        PayMethod method = PayMethod.NewDYVoucherPaymethod(voucher, _mMtAndDyVoucher.coupon_id, mOrderNo, DecimalUtils.Trim(voucher.income, 2));
                        ParamsMap param = new ParamsMap();
                        param.Put("no", mOrderNo);
                        param.Put("shop_id", ShopConfigUtils.Get().GetShopId());
                        var coupon = new List<CouponClass>()
                        {
                            new CouponClass(){code=method.card_no,num="1",original_price=cost.ToString("F")}
                        };
                        JsonObject couponParams = new JsonObject()
                        {
                            ["coupon_id"] = method.coupon_id,
                            ["code"] = tbInput.Text,
                            ["verify_token"] = _mMtAndDyVoucher.verify_token,
                            ["coupon_list"] = coupon
                        };
                        param.Put("coupon", couponParams.ToString());
                        GetVerifyThirdCouponResult data = HttpRequester.PostSync<GetVerifyThirdCouponResult>(ApiClient.WRITE_OFF_COUPON, param, 10);
                        if (data == null)
                            throw new TaskException("优惠券核销失败：" + method.name);
                        if (!data.IsSucceed())
                            throw new TaskException(data.getErrMsg());
                        if (DecimalUtils.Trim(voucher.income, 2) < cost)
                        {
                            PayMethod pm = PayMethod.NewDYVoucherDiscountPaymethod(voucher, mOrderNo, cost - DecimalUtils.Trim(voucher.income, 2));
                            OrderManager.Get().AddPay(pm);
                        }
                        method.id = data.result;
                        method.paid = true;
                        ActionOk?.Invoke(method);
                    }
                    Close();
                    return;
                }
                else
                {
                    // Single-voucher branch for non-package types, using the first checked voucher
                    // and the same max_num limit as the "美团" path.
                    int usedCount;
                    MtAndDy voucher = selectedMtAndElmVoucher[0];
                    if ((usedCount = DecimalUtils.ParseInt(voucher.max_num)) < mOrder.pay_list.Count(payMethod => payMethod.is_coupon && StringExtensions.NotEmpty(payMethod.card_no) && payMethod.card_no.Equals(voucher.code)) + 1)
                        throw new Exception($"该券使用已达到上限(最多使用{usedCount}张)，不可再次使用");

                    // Unlike the "美团" path, no unpaid-amount adjustment is applied, so the
                    // voucher's trimmed price is sent as original_price unchanged.
                    PayMethod method = PayMethod.NewDYVoucherPaymethod(voucher, _mMtAndDyVoucher.coupon_id, mOrderNo, DecimalUtils.Trim(voucher.price, 2));
                    ParamsMap param = new ParamsMap();
                    param.Put("no", mOrderNo);
                    param.Put("shop_id", ShopConfigUtils.Get().GetShopId());
                    var coupon = new List<CouponClass>()
                        {
                            new CouponClass(){code=method.card_no,num="1",original_price=method.price.ToString("F")}
                        };
                    JsonObject couponParams = new JsonObject()
                    {
                        ["coupon_id"] = method.coupon_id,
                        ["code"] = tbInput.Text,
                        ["verify_token"] = _mMtAndDyVoucher.verify_token,
                        ["coupon_list"] = coupon
                    };
                    param.Put("coupon", couponParams.ToString());
                    GetVerifyThirdCouponResult data = HttpRequester.PostSync<GetVerifyThirdCouponResult>(ApiClient.WRITE_OFF_COUPON, param, 10);
                    if (data == null)
                        throw new TaskException("优惠券核销失败：" + method.name);
                    if (!data.IsSucceed())
                        throw new TaskException(data.getErrMsg());
                    method.paid = true;
                    method.id = data.result;
                    ActionOk?.Invoke(method);
                    Close();
                    return;
                }
            }
            catch (Exception err)
            {
                Toast.WaringGlobal(err.Message);
                mHold = false;
            }
        }

        /// <summary>
        /// Confirm path for the "普通" tab. Unless the cache matches the current text, it queries
        /// with verify=false, and the success callback re-enters this method, so one confirm can
        /// both query and commit. For example, after "123" is verified and edited to "1234", usable
        /// is reset and "1234" is queried.
        /// </summary>
        private void queryCommonCoupon()
        {
            if (!usable || !tvInput.Text.Equals(mUsableCode))
            {
                usable = false;
                queryCoupon(false);
                return;
            }
            try
            {
                if (voucher == null) throw new Exception("错误的券");
                // Builds the PayMethod from the cached voucher. Unlike the third-party paths,
                // nothing is written off on the server here.
                PayMethod method = PayMethod.newVoucherPaymethod(voucher, mOrderNo, true);
                string package_proid = voucher.package_proid;
                string type;
                // For a "套餐券" voucher, the matching order line must have ProId equal to
                // package_proid and Type "套餐". Its gift flag and discounts are cleared and the
                // order discount is recounted, so the voucher is valued at the line's single
                // original price.
                if (!string.IsNullOrEmpty(type = voucher.type) && type.Equals("套餐券"))
                {
                    var orderPro = mOrder.pro_list.FirstOrDefault(pro => pro.ProId.Equals(package_proid) && pro.Type.Equals("套餐"));
                    if (orderPro == null) throw new Exception("未找到套餐商品:" + voucher.name);

                    if (orderPro.HasDiscounts())
                    {
                        orderPro.SetGift(false, "普通赠送");
                        orderPro.CancelDiscount();
                        orderPro.PromotionDiffPrice = 0f;
                        mOrder.recountDiscountPrice();
                    }
                    method.price = orderPro.GetSingleOriginalPrice();
                }
                // Any exception CouponUtils.CheckPriceAllow throws is shown by the catch below and
                // resets the cache.
                CouponUtils.CheckPriceAllow(voucher, mOrder);

                float orderPrice = mOrder.getUnpaidPrice();
                // When both DecimalExtensions.Gt checks pass, the price is replaced by the current
                // unpaid amount.
                if (DecimalExtensions.Gt(method.price, orderPrice) && DecimalExtensions.Gt(orderPrice, 0.0f)) method.price = orderPrice;
                // ActionOk runs and the dialog closes only if the cashier accepts the confirmation
                // alert.
                AlertDialog($"优惠券{method.Name},价值{method.UIPrice}元,确认核销", () =>
                {
                    ActionOk?.Invoke(method);
                    Close();
                });
            }
            catch (Exception err)
            {
                // Clearing usable forces the next confirm to query the code again.
                Toast.WaringGlobal(err.Message);
                usable = false;
                mHold = false;
            }
        }

        /// <summary>
        /// 验证优惠券是否可用
        /// </summary>
        private void queryCoupon(Boolean verify = true)
        {
            if (mHold) return;
            mHold = true;

            string code;

            switch (mNowType)
            {
                case "普通":
                    code = tvInput.Text;
                    if (string.IsNullOrEmpty(code))
                    {
                        mHold = false;
                        Toast.WaringGlobal("请先输入券码");
                        return;
                    }
                    ParamsMap param = new ParamsMap()
                        .Put("no", code)
                        .Put("pay_price", mPriceUnpaid)
                        .Put("order_no", mOrderNo)
                        .Put("appid", "YOUR_APP_ID");
                    // The success callback raises its own exception on a failed or empty result,
                    // so one catch both shows the server message and releases mHold before
                    // anything is cached.
                    HttpRequester.Post<QueryCouponResult>(ApiClient.QUERY_COUPON_BY_NO_CPT, param, data =>
                    {
                        try
                        {
                            if (!data.IsSucceed() || data.result == null)
                            {
                                LogHelper.Warn("该券码不可用", data.getErrMsg());
                                throw new Exception("该券码不可用：" + data.getErrMsg());
                            }
                            voucher = data.result;
                            // Any exception CouponUtils.isEnable throws also lands in the catch,
                            // so the voucher field may already hold a result that was not marked
                            // usable.
                            CouponUtils.isEnable(voucher, mOrder);
                        }
                        catch (Exception err)
                        {
                            Toast.WaringGlobal(err.Message);
                            mHold = false;
                            return;
                        }

                        // The code is remembered only after every check passed. queryCommonCoupon
                        // compares the box text against it to decide whether the cache still
                        // applies.
                        mUsableCode = code;
                        usable = true;
                        mHold = false;

                        if (verify)
                        {
                            Toast.SuccessGlobal("该券可用");
                        }
                        else
                        {
                            queryCommonCoupon();
                        }
                    }, err =>
                    {
                        ToastWaring(err);
                        mHold = false;
                    });
                    break;
                case "抖音":
                    code = tbInput.Text;
                    if (string.IsNullOrEmpty(code))
                    {
                        mHold = false;
                        Toast.WaringGlobal("请先输入券码");
                        return;
                    }
                    mHold = true;
                    string shopId = ShopConfigUtils.Get().GetShopId();
                    // Both third-party tabs use the QUERY_MEITUAN_COUPON endpoint and differ only
                    // in the type parameter and the input box they read.
                    ParamsMap param1 = new ParamsMap().Put("code", code).Put("shop_id", shopId).Put("type", "抖音");
                    HttpRequester.Post<QueryMTAndDYCouponResult>(ApiClient.QUERY_MEITUAN_COUPON, param1, data =>
                    {
                        try
                        {
                            if (!data.IsSucceed() || data.result == null)
                            {
                                mHold = false;
                                LogHelper.Warn("该券码不可用", data.getErrMsg());
                                ToastWaring("该券码不可用：" + data.getErrMsg());
                                return;
                            }

                            // The result replaces any earlier cached third-party voucher,
                            // including one fetched on the other third-party tab.
                            _mMtAndDyVoucher = data.result;

                        }
                        catch (Exception err)
                        {
                            Toast.WaringGlobal(err.Message);
                            mHold = false;
                            return;
                        }

                        isVoucher = StringExtensions.NotEmpty(_mMtAndDyVoucher.type) && StringExtensions.EqualsAnyOne(_mMtAndDyVoucher.type, "套餐券", "次卡");

                        if (isVoucher)
                        {
                            voucherList = _mMtAndDyVoucher.coupon_list;

                            if (voucherList == null || voucherList.Count <= 0)
                            {
                                mHold = false;
                                ToastWaring("未找到该券");
                                return;
                            }
                            // When the server supplies no product list for a package voucher, the
                            // cashier picks products in a modal dialog. An empty pick leaves
                            // prolist unset.
                            if ((_mMtAndDyVoucher).prolist == null || (_mMtAndDyVoucher).prolist.Count <= 0)
                            {
                                MTAndDYSelectedProDialog dialog = new MTAndDYSelectedProDialog(this);
                                dialog.SetListener(list =>
                                {
                                    if (list == null || list.Count <= 0)
                                    {
                                        mHold = false;
                                        return;
                                    }
                                    (_mMtAndDyVoucher).prolist = list;
                                });
                                // ShowDialog blocks until the picker closes, so the check right
                                // after it sees whatever list the listener stored.
                                dialog.ShowDialog();
                            }
                            if ((_mMtAndDyVoucher).prolist == null || (_mMtAndDyVoucher).prolist.Count <= 0)
                            {
                                mHold = false;
                                return;
                            }

                            //计算总价格
                            List<MTAndDyPro> pros = (_mMtAndDyVoucher).prolist;
                            // Package value is recomputed from scratch. Products missing from the
                            // local pool make First throw and are skipped. For example, a product
                            // priced 12.5 with num 2 plus one priced 5 with num 1 gives 30.
                            OneCoupontotalPrice = 0.0f;
                            List<Product> products = ProPool.Get().MapPro.Values.ToList();
                            foreach (var mtAndElmPro in pros)
                            {
                                Product product = null;
                                try
                                {
                                    product = products.First(pro => pro.proid.Equals(mtAndElmPro.proid));
                                }
                                catch (Exception)
                                {
                                    continue;
                                }
                                OneCoupontotalPrice += DecimalUtils.Trim(product.price, 2) * DecimalUtils.Trim(mtAndElmPro.num,3);
                            }
                            // Every voucher in the list shows the same package value as its
                            // deduction_price.
                            foreach (var voucher in voucherList)
                            {
                                voucher.deduction_price = OneCoupontotalPrice;
                            }
                            lvVoucherList.ItemsSource = voucherList;
                            // Only the package branch preselects the first list row. Selection is
                            // separate from the isCheck flag that the confirm paths read.
                            if (lvVoucherList.HasItems) lvVoucherList.SelectedIndex = 0;
                            mHold = false;
                        }
                        else
                        {
                            // For non-package vouchers, each item shows its own price, trimmed to
                            // 2 decimals, as its deduction_price.
                            voucherList = (_mMtAndDyVoucher).coupon_list;
                            if (voucherList == null || voucherList.Count <= 0)
                            {
                                mHold = false;
                                ToastWaring("未找到该券");
                                return;
                            }
                            foreach (var voucher in voucherList)
                            {
                                voucher.deduction_price = DecimalUtils.Trim(voucher.price, 2);
                            }
                            lvVoucherList.ItemsSource = voucherList;
                        }
                        mHold = false;
                    }, err =>
                    {
                        ToastWaring(err);
                        mHold = false;
                    });
                    break;
                // Mirrors the "抖音" branch, reading tbInput1 and sending type "美团".
                case "美团":
                    code = tbInput1.Text;
                    if (string.IsNullOrEmpty(code))
                    {
                        mHold = false;
                        Toast.WaringGlobal("请先输入券码");
                        return;
                    }
                    mHold = true;
                    string shopId1 = ShopConfigUtils.Get().GetShopId();
                    ParamsMap param2 = new ParamsMap().Put("code", code).Put("shop_id", shopId1).Put("type", "美团");
                    HttpRequester.Post<QueryMTAndDYCouponResult>(ApiClient.QUERY_MEITUAN_COUPON, param2, data =>
                    {
                        try
                        {
                            if (!data.IsSucceed() || data.result == null)
                            {
                                mHold = false;
                                LogHelper.Warn("该券码不可用", data.getErrMsg());
                                ToastWaring("该券码不可用：" + data.getErrMsg());
                                return;
                            }

                            _mMtAndDyVoucher = data.result;

                        }
                        catch (Exception err)
                        {
                            Toast.WaringGlobal(err.Message);
                            mHold = false;
                            return;
                        }

                        isVoucher = StringExtensions.NotEmpty(_mMtAndDyVoucher.type) && StringExtensions.EqualsAnyOne(_mMtAndDyVoucher.type, "套餐券", "次卡");

                        if (isVoucher)
                        {
                            voucherList = _mMtAndDyVoucher.coupon_list;

                            if (voucherList == null || voucherList.Count <= 0)
                            {
                                mHold = false;
                                ToastWaring("未找到该券");
                                return;
                            }
                            if ((_mMtAndDyVoucher).prolist == null || (_mMtAndDyVoucher).prolist.Count <= 0)
                            {
                                // Same modal product picker as in the "抖音" branch, used when the
                                // "美团" result has no product list.
                                MTAndDYSelectedProDialog dialog = new MTAndDYSelectedProDialog(this);
                                dialog.SetListener(list =>
                                {
                                    if (list == null || list.Count <= 0)
                                    {
                                        mHold = false;
                                        return;
                                    }
                                    (_mMtAndDyVoucher).prolist = list;
                                });
                                dialog.ShowDialog();
                            }
                            if ((_mMtAndDyVoucher).prolist == null || (_mMtAndDyVoucher).prolist.Count <= 0)
                            {
                                mHold = false;
                                return;
                            }

                            //计算总价格
                            List<MTAndDyPro> pros = (_mMtAndDyVoucher).prolist;
                            // Same package-value computation as in the "抖音" branch. It overwrites
                            // the shared OneCoupontotalPrice.
                            OneCoupontotalPrice = 0.0f;
                            List<Product> products = ProPool.Get().MapPro.Values.ToList();
                            foreach (var mtAndElmPro in pros)
                            {
                                Product product = null;
                                try
                                {
                                    product = products.First(pro => pro.proid.Equals(mtAndElmPro.proid));
                                }
                                catch (Exception)
                                {
                                    continue;
                                }
                                OneCoupontotalPrice += DecimalUtils.Trim(product.price, 2) * DecimalUtils.Trim(mtAndElmPro.num, 3);
                            }
                            foreach (var voucher in voucherList)
                            {
                                voucher.deduction_price = OneCoupontotalPrice;
                            }
                            lvVoucherList.ItemsSource = voucherList;
                            if (lvVoucherList.HasItems) lvVoucherList.SelectedIndex = 0;
                            mHold = false;
                        }
                        else
                        {
                            voucherList = (_mMtAndDyVoucher).coupon_list;
                            if (voucherList == null || voucherList.Count <= 0)
                            {
                                mHold = false;
                                ToastWaring("未找到该券");
                                return;
                            }
                            foreach (var voucher in voucherList)
                            {
                                voucher.deduction_price = DecimalUtils.Trim(voucher.price, 2);
                            }
                            lvVoucherList.ItemsSource = voucherList;
                        }
                        mHold = false;
                    }, err =>
                    {
                        ToastWaring(err);
                        mHold = false;
                    });
                    break;
            }

        }

        /// <summary>
        /// Sets the active tab key and highlights its header and icon. A type outside the three
        /// cases still changes mNowType but leaves the styling as it was.
        /// </summary>
        private void ShowInfoStyle(string type)
        {
            mNowType = type;
            switch (type)
            {
                case "普通":
                    tbCommonCoupon.Foreground = Brushes.White;
                    tbDouYinCoupon.Foreground = tbMeiTuanCoupon.Foreground = Brushes.DarkGray;
                    imgCommon.Visibility = Visibility.Visible;
                    imgDouYin.Visibility = imgMeiTuan.Visibility = Visibility.Collapsed;
                    break;
                case "美团":
                    tbMeiTuanCoupon.Foreground = Brushes.White;
                    tbCommonCoupon.Foreground = tbDouYinCoupon.Foreground = Brushes.DarkGray;
                    imgMeiTuan.Visibility = Visibility.Visible;
                    imgCommon.Visibility = imgDouYin.Visibility = Visibility.Collapsed;
                    break;
                case "抖音":
                    tbDouYinCoupon.Foreground = Brushes.White;
                    tbCommonCoupon.Foreground = tbMeiTuanCoupon.Foreground = Brushes.DarkGray;
                    imgDouYin.Visibility = Visibility.Visible;
                    imgCommon.Visibility = imgMeiTuan.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Toggles the checked state of the voucher row under the click. ContainerFromElement maps
        /// the clicked element back to its ListBoxItem, and clicks outside any row are ignored.
        /// </summary>
        private void OnClickVoucher(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem myListBoxItem = ItemsControl.ContainerFromElement(lvVoucherList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (myListBoxItem == null) return;
            MtAndDy voucher = myListBoxItem.DataContext as MtAndDy;
            if (voucher != null)
            {
                voucher.isCheck = !voucher.isCheck;
                // Items.Refresh redraws the list after isCheck changes on the bound item.
                lvVoucherList.Items.Refresh();
            }
            e.Handled = true;
        }
    }
}
