/*
 * Takes a customer payment code from a scan gun or the keyboard and runs a payment for the order,
 * or in query mode looks up an existing payment by the scanned serial number. Typed text builds up
 * in mPayCode and feeds ScanGunHelper. A finished code reaches OnGetCode, which sets mIsPaying,
 * starts the progress display and enqueues either MicroPayWrapperTask or
 * QueryPayOrderByFirstNoTask on TaskManager. Task results go to OnPayResult, which clears the
 * paying flags and, on success, passes the PayMethod to the SetListener callback and closes. While
 * mIsPaying is set, a close is held back until the cashier confirms and CancelPay has asked the
 * backend to cancel; after four queries ManuallyAffirm is offered as a fallback.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware.scangun;
using lorverel.hotkey;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.util;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// MicroPayDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MicroPayDialog : BaseDialog
    {
        /// <summary>
        /// Set when a payment starts and cleared either by the DelayClose countdown or by a result;
        /// while set, Esc is refused.
        /// </summary>
        private bool isBeginPay = false;
        /// <summary>
        /// Countdown in one-second ticks used by DelayClose; when it reaches zero the close button
        /// comes back.
        /// </summary>
        private int timeCount = 5;
        /// <summary>
        /// Seconds shown in the feedback text; it is never reset here, so it keeps counting across
        /// payments.
        /// </summary>
        private int count = 1;
        /// <summary>
        /// True while CancelPay waits on its HTTP call, so OnClosing lets a close through during
        /// that time.
        /// </summary>
        private bool isCheckPayResulting = false;
        private System.Action<PayMethod> mActionSucceed;
        public System.Action<lorverel.module.order.model.PayMethod> ActionVerifyCoupon;
        private bool mIsPaying;
        /// <summary>
        /// Keyboard buffer for the code being typed or scanned.
        /// </summary>
        private string mPayCode;
        /// <summary>
        /// Code of the last started payment; ManuallyAffirm uses it as auth_code and to find the
        /// pay method name.
        /// </summary>
        private string mPayCodeV2;
        /// <summary>
        /// Payment number reported by MicroPayTask; ManuallyAffirm and CancelPay both need it.
        /// </summary>
        private string mPayNo;
        private float mPrice;
        private ScanGunHelper mScaGunHelper;
        private MicroPayTask mMicroPayTask;
        private MicroPayWrapperTask mTask;

        private string mOrderNo;
        private Order mOrder;

        System.Timers.Timer mTimer;
        private const int mIntervalShowPayHint = 1000;

        /// <summary>
        /// When true, a scanned code is treated as a payment serial number to look up rather than a
        /// code to charge.
        /// </summary>
        public bool mQueryMode;
        private QueryPayOrderByFirstNoTask mTaskQuery;


        public MicroPayDialog(string price, Order order, Window owner = null) : base(owner)
        {
            mOrder = order;
            mOrderNo = mOrder.getNo();

            mPrice = DecimalUtils.Trim(price);

           
            InitializeComponent();
        }

        protected override void InitData()
        {
            mScaGunHelper = new ScanGunHelper();
            // Scan gun codes are dropped while a payment is running.
            mScaGunHelper.SetListener((code, scanGun) =>
            {
                if (mIsPaying) return;

                mPayCode = code;
                OnGetCode(mPayCode);
            });

            var map = new Map<Key, Action>();
            // Return submits whatever is in the typed buffer and then clears it.
            map.Put(Key.Return, () =>
            {
                if (mIsPaying) return;

                OnGetCode(mPayCode);
                mPayCode = "";

            }, KeyAlreadyExistAction.REPLACE);
            map.Put(Key.Escape, () => Close(), KeyAlreadyExistAction.REPLACE);

            HotKeyManager.Get().Register(this, map);
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(bdClose, (sender, args) =>
            {
                Close();

                args.Handled = true;
            });

            btAffirmPaySuccess.Click += (sender, args) =>
            {
                AlertDialog("请务必确认顾客向您出示了付款成功的结果页面，以免跑单！由于网络处于不稳定状态，收银机不能及时获得支付结果，请您拍照留存证据，以免跑单！", ManuallyAffirm, null, "我已确认", "再看看");
                args.Handled = true;
            };

            tbInput.Text = mPrice.Format() + "元";
        }

        protected override void AfterInit()
        {
            base.AfterInit();

            OpDetailUtils.Get().put("打开扫码窗口" + (mQueryMode ? "（核销查单）" : ""));
        }

        public void OnGetCode(string code, bool isFace = false, string buyerId = "")
        {
            // A late call after the window has closed does nothing.
            if (this.isClosed) return;

            if (mIsPaying)
            {
                ToastWaring("请先等待上一笔支付完成", 2);
                return;
            }
            if (!mQueryMode)
            {
                if (!isFace)
                {
                    // In pay mode only non-face codes are checked; a bad code is reported and the
                    // buffer cleared.
                    if (!Utils.IsPayAuthCode(code))
                    {
                        AlertDialog("付款码:" + code + "有误,请重新扫描", null, null, "确定", "取消");
                        mPayCode = "";
                        return;
                    }
                }
            }

            OpDetailUtils.Get().ScanPayBarCode(code, isFace);
            if (mQueryMode)
            {
                // In query mode a serial number is expected, so a code that passes as a payment
                // auth code is rejected. The scan has already been logged by this point.
                if (Utils.IsPayAuthCode(code))
                {
                    ToastWaring("手动核销时请扫顾客的微信支付宝流水号", 2);
                    return;
                }
            }
            // Both flags are set before the task is enqueued, so a second scan is refused until
            // OnPayResult clears them.
            isBeginPay = true;
            mIsPaying = true;
            // Starts the countdown that brings the close button back after timeCount ticks.
            DelayClose();
            RunOnUiThread(() =>
            {
                StartAnim();
                this.bdClose.Visibility = Visibility.Hidden;
                tbHintInfo.Text = "正在处理...";
            });

            if (mQueryMode)
            {
                // Any earlier query task is released before a new one replaces it.
                mTaskQuery?.Release();
                mTaskQuery = new QueryPayOrderByFirstNoTask(code);
                mTaskQuery.setListener((queryMsg) =>
                {
                    RunOnUiThread(() =>
                    {
                        if (!this.isClosed) tbHintInfo.Text = queryMsg;
                    });
                });
                TaskManager.Get().Enqueue(mTaskQuery, payRes =>
                {
                    var pay = payRes.Data;
                    if (payRes.IsSucceed && pay != null)
                    {
                        // If the found payment's pay_no is already in the order's pay_list, the
                        // dialog stops here and the listener is never called, so the payment is
                        // not added twice.
                        if (mOrder.pay_list.Any(method => !TextUtils.isEmpty(method.pay_no) && method.pay_no.Equals(pay.pay_no)))
                        {
                            mIsPaying = false;
                            RunOnUiThread(() =>
                            {
                                TaskError("当前订单已有该笔支付，不需要核销：" + pay.name);
                                tbHintInfo.Text = "不需要核销：" + pay.name;
                            });
                            return;
                        }
                    }

                    OnPayResult(isFace, payRes);
                });
                return;
            }

            // The code is kept for ManuallyAffirm, since mPayCode is cleared when a result
            // arrives.
            mPayCodeV2 = code;
            mMicroPayTask?.Release();
            mMicroPayTask = new MicroPayTask(mPrice, code, mOrderNo, isFace);
            mMicroPayTask.setPayNo(payNo =>
            {
                mPayNo = payNo;
            });
            mMicroPayTask.setListener((tryCount, queryMsg) =>
            {
                RunOnUiThread(() =>
                {
                    if (this.isClosed) return;
                    var msg = string.Format("第{0}次查询...\n{1}", tryCount + 1, queryMsg);
                    // tryCount starts at 0, so the fifth query (tryCount 4) is the first to hide
                    // the hint, show the manual-confirm button and close button, and bind F3 to
                    // the same confirm prompt.
                    if (tryCount + 1 > 4)
                    {
                        msg = "请询问顾客是否需要填写支付密码";
                        tbHintInfo.Visibility = Visibility.Collapsed;
                        btAffirmPaySuccess.Visibility = Visibility.Visible;
                        this.bdClose.Visibility = Visibility.Visible;
                        var map = new Map<Key, Action>();
                        map.Put(Key.F3, () => AlertDialog("请务必确认顾客向您出示了付款成功的结果页面，以免跑单！由于网络处于不稳定状态，收银机不能及时获得支付结果，请您拍照留存证据，以免跑单！", ManuallyAffirm, null, "我已确认", "再看看"), KeyAlreadyExistAction.REPLACE);
                        HotKeyManager.Get().Register(this, map);
                    }
                    tbHintInfo.Text = msg;
                });
            });

            mTask?.Release();
            mTask = new MicroPayWrapperTask(mOrder, buyerId, mMicroPayTask)
            {
                ActionVerifyCoupon = ActionVerifyCoupon
            };
            // The wrapper task runs mMicroPayTask for the order and buyer, and its result ends in
            // OnPayResult.
            TaskManager.Get().Enqueue(mTask, payRes => { OnPayResult(isFace, payRes); });
        }

        private void ManuallyAffirm()
        {
            // Manual confirmation is refused only when all four direct-channel conditions hold at
            // once.
            if (LocalData.Get("IS_TQ_PAY", "").Equals("true")
                && ShopConfigUtils.Get().IsUseTqPay()
                && DirectPayChannelUtils.Get().GetIsSignSuccess()
                && DirectPayChannelUtils.Get().GetMno().NotEmpty())
            {
                ToastWaring("天阙直连支付暂不支持该功能");
                return;
            }

            // Without a payment number from the running task there is nothing to confirm.
            if (mPayNo.IsEmpty())
            {
                ToastWaring("未获取到支付单号，请稍后重试");
                return;
            }
            // The running task is released before a result is built here from local state.
            mMicroPayTask?.Release();
            // The PayMethod is marked paid with zero fees and the order's price, then passed to
            // OnPayResult as if it were a task result.
            var pay = new PayMethod()
            {
                name = Utils.GetPayMethodByAuthCode(mPayCodeV2),
                auth_code = mPayCodeV2,
                pay_no = mPayNo,
                first_no = "",
                order_no = mOrderNo,
                paid = true,
                fee = 0,
                fee_back_price = 0,
                price = ((double)mPrice).Trim(),
            };
            LogHelper.OpRecord($"手动确认移动支付：订单号：{mOrderNo}，支付单号：{mPayNo}，金额：{mPrice}，商品：{JsonUtils.ToJson(mOrder.pro_list)}");
            Reporter.Get().ManuallyAffirm($"手动确认移动支付：订单号：{mOrderNo}，支付单号：{mPayNo}，金额：{mPrice}，商品：{JsonUtils.ToJson(mOrder.pro_list)}");
            mOrder.isManuallyAffirm = true;
            OnPayResult(false, new TaskResult<PayMethod>()
            {
                ErrCode = "0",
                Data = pay
            });
        }

        private void OnPayResult(bool isFace, TaskResult<PayMethod> payRes)
        {
            // Results that arrive after the window has closed are ignored.
            if (this.isClosed) return;

            mIsPaying = false;
            isBeginPay = false;
            mPayCode = "";
            if (payRes.IsSucceed)
            {
                var pay = payRes.Data;
                if (pay != null)
                {
                    if (isFace)
                    {
                        // The payment is tagged as either a face payment or a barcode payment for
                        // the listener.
                        pay.is_face_pay = true;
                    }
                    else
                    {
                        pay.is_barcode_pay = true;
                    }
                }
                // The window is checked again just before the success listener is called.
                if (this.isClosed) return;
                mActionSucceed?.Invoke(pay);
                Close();
            }
            else
            {
                var errMsg = payRes.ErrMsg;
                // On failure a voice prompt is queued and the error text is shown; the dialog
                // stays open so the cashier can scan again.
                TaskManager.Get().Add2Stack(new VoiceBroadcastTask("支付失败,请重新扫码"), "DEF_QUEUE_TAG", 50);
                TaskError(errMsg);
            }
        }

        /// <summary>
        /// 键盘中的esc点击
        /// </summary>
        /// <returns></returns>
        protected override bool OnEscKeyDown()
        {
            // Esc is refused during the countdown unless Debug.debug is set; it returns true in
            // both cases.
            if (isBeginPay && !Debug.debug)
            {
                ToastWaring("查单中禁止操作,请30S后在进行操作", 2);
                return true;
            }
            Close();
            return true;
        }

        public void SetQueryMode(bool queryMode)
        {
            if (mIsPaying)
            {
                if (isBeginPay)
                {
                    if (timeCount < 16)
                    {
                        mIsPaying = false;
                        isBeginPay = false;
                        mMicroPayTask?.Release();
                    }
                }
            }
            // Any abandon step above runs first, then the mode is stored; the hint texts change
            // only when query mode is turned on.
            mQueryMode = queryMode;
            if (!queryMode) return;

            tbInput.Text = "--";
            tbHintInfo.Text = "请扫描顾客微信支付宝流水号进行查单";
            ToastInfo("请扫描顾客微信支付宝流水号进行查单", 2);
        }

        private void TaskError(string msg)
        {
            if (this.isClosed) return;
            tbHintInfo.Text = msg;
        }

        private void DelayClose()
        {
            // Reschedules itself every mIntervalShowPayHint ms. Starting from 5, the fifth tick
            // reaches 0, shows bdClose and clears isBeginPay. timeCount is not reset, so a later
            // call ends after one tick.
            this.PostDelay(() =>
            {
                if (this.isClosed) return;
                timeCount--;
                if (timeCount <= 0)
                {
                    bdClose.Visibility = Visibility.Visible;
                    isBeginPay = false;
                }
                else
                {
                    DelayClose();
                }
            }, mIntervalShowPayHint);
        }

        private void StartAnim()
        {
            try
            {
                gHintInfo.Visibility = Visibility.Collapsed;
                gPayInfo.Visibility = Visibility.Visible;
                ShowPayMessage();
                InitTimer();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "StartAnimException");
            }
        }

        private void InitTimer()
        {
            // Any earlier timer is stopped and disposed before being replaced, so only one timer
            // updates the feedback text.
            mTimer?.Stop();
            mTimer?.Dispose();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so ShowPayMessage moves
            // its work to the UI thread.
            mTimer = new Timer(mIntervalShowPayHint);

            mTimer.Elapsed += delegate
            {
                ShowPayMessage();
            };
            mTimer.Start();
        }

        private void ShowPayMessage()
        {
            if (!mIsPaying || this.isClosed) return;
            RunOnUiThread(() =>
            {
                // Each tick posts a delayed update, so the shown seconds lag the timer by one
                // interval.
                this.PostDelay(() =>
                {
                    btPayInfo.Text = string.Format("支付反馈中({0}S)", count);
                    count++;
                }, mIntervalShowPayHint);
            });
        }

        /// <summary>
        /// 获取扫描枪文本输入
        /// </summary>
        /// <param name="e"></param>
        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);

            // Input is ignored while paying; otherwise each chunk goes to the scan gun parser and
            // is also appended to the keyboard buffer.
            if (mIsPaying) return;

            mScaGunHelper.Analysis(e);
            mPayCode += e.Text;
        }


        public void SetListener(Action<PayMethod> action)
        {
            mActionSucceed = action;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The pay task is released and the timer stopped and disposed so neither keeps running
            // after the window is gone.
            mTask?.Release();
            mTimer?.Stop();
            mTimer?.Dispose();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // A close passes straight through when no payment is running or when CancelPay is in
            // progress.
            if (!mIsPaying)
            {
                return;
            }
            if (isCheckPayResulting)
            {
                return;
            }

            // The close is cancelled and, after 100 ms, a confirm prompt is shown instead.
            e.Cancel = true;

            this.PostDelay(() =>
            {
                mTimer?.Stop();
                var msg = "顾客可能正在支付，是否确认取消支付？\r\n如果没有查询到支付结果，可以F2使用手动查单核销功能";
                if (mQueryMode) msg = "是否确认取消查询？";
                AlertDialog(msg, () =>
                {
                    // mIsPaying is cleared first so the Close below is not held back again.
                    mIsPaying = false;

                    bool stopQuery = CancelPay();
                    // False means the backend reported the payment as done; OnPayResult has then
                    // already closed the window.
                    if (!stopQuery) return;

                    Reporter.Get().cancelPayQuery(mOrder.getNo(), mPrice);
                    Close();
                }, null, "确定", "取消");

            }, 100);
        }
        private bool CancelPay()
        {
            // With no payment number there is nothing to cancel, so the close proceeds.
            if (mPayNo.IsEmpty()) return true;
            var map = Map();
            map.Put("pay_no", mPayNo);
            isCheckPayResulting = true;
            try
            {
                var result = HttpRequester.PostSync<GetCanclePayResult>(ApiClient.CANCEK_ORDER_PAY, map, 10);
                isCheckPayResulting = false;
                // The cancel call may find the payment already complete; a PayMethod is then built
                // from the response and taken as a success rather than cancelling.
                if (result.IsSucceed() && result.status.NotEmpty() && result.status.Equals("支付成功"))
                {
                    // 支付成功，需要跳过取消支付，执行支付成功
                    var pay = new lorverel.module.order.model.PayMethod
                    {
                        name = result.data.pay_method,
                        pay_no = result.data.pay_no,
                        first_no = result.data.first_no,
                        paid = true
                    };
                    var fee = result.data.fee_info;
                    // The same parsed fee goes into both fee and fee_back_price.
                    if (fee != null) pay.fee = pay.fee_back_price = fee.fee.Parse();
                    if (!string.IsNullOrEmpty(result.data.price)) pay.price = DecimalUtils.Trim(result.data.price, 2);
                    LogHelper.Info($"刷码取消查单成功{pay.name}，单号{mPayNo}，金额：{pay.price} ");
                    btPayInfo.Text = "取消失败，交易已完成!";
                    OnPayResult(false, new TaskResult<PayMethod>()
                    {
                        ErrCode = "0",
                        Data = pay
                    });
                    return false;
                }
                // 取消支付
                ExceptionOrdersUtils.SaveExceptionOrder(mOrder, mPayNo);

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Warn($"刷码订单取消异常：" + e.Message);
                // Failures of the request are logged, and the close still goes ahead.
                return true;
            }
        }
    }
}
