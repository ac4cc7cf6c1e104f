/*
 * Dialog that waits for a customer payment code, read by ScanGunHelper from the window's text
 * input, and runs one MemberRechargeMicroPayTask to pay for a member card recharge. OnGetCode
 * refuses a new code while mIsPaying is set, then starts the task and shows progress text and a
 * spinning image. The task's done callback either passes the MemberRechargeResult to the
 * SetListener action and closes, or stops the animation and shows the error so another code can be
 * scanned. Closing during a payment asks first, and OnClosed releases the task.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.hardware.printer;
using lorverel.hardware.scangun;
using lorverel.module.runnable.task.pay;
using lorverel.net.result;
using lorverel.util;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media.Animation;
using lorverel.module.runnable.task.result;

namespace lorverel.view.dialog
{
    public partial class RechargeMicroPayDialog : BaseDialog
    {
        private ScanGunHelper mScaGunHelper;
        /// <summary>
        /// Set when a code is submitted and cleared by the done callback or a confirmed close;
        /// while set, new codes and unconfirmed closes are refused.
        /// </summary>
        private bool mIsPaying;
        /// <summary>
        /// mPrice is displayed and passed to the task together with mChargePrice.
        /// </summary>
        private decimal mPrice;
        private decimal mChargePrice;
        private string mCardNo;
        private string recharge_id;

        /// <summary>
        /// Receives the result on success, just before the dialog closes.
        /// </summary>
        private Action<MemberRechargeResult> mActionSucceed;

        /// <summary>
        /// Only the latest task is kept; an earlier one is released before a new one is created.
        /// </summary>
        private MemberRechargeMicroPayTask mTaskPay;

        /// <summary>
        /// Built by the first StartAnim call and reused after that.
        /// </summary>
        private Storyboard mStoryBoard;

        /// <summary>
        /// 会员充值付款码支付对话框
        /// </summary>
        public RechargeMicroPayDialog(decimal price, decimal chargePrice, string cardNo, string recharge_id,
            Window owner = null) :
            base(owner)
        {
            mCardNo = cardNo;
            mChargePrice = chargePrice;
            mPrice = price;
            this.recharge_id = recharge_id;
            InitializeComponent();
        }

        protected override void InitData()
        {
            mScaGunHelper = new ScanGunHelper();
            // Codes are assembled from characters passed in by OnTextInput.
            mScaGunHelper.SetListener(OnGetCode);
        }


        private void OnGetCode(string code, bool scanGun)
        {
            // A second code while a payment is running is refused with a warning.
            if (mIsPaying)
            {
                ToastWaring("请先等待上一笔支付完成");
                return;
            }

            RunOnUiThread(() => { tvHint.Text = "正在处理..."; });

            mIsPaying = true;
            mTaskPay?.Release();
            mTaskPay = new MemberRechargeMicroPayTask(mPrice, mChargePrice, code, mCardNo, recharge_id);
            // Intermediate messages from the task are shown as hint text on the UI thread.
            mTaskPay.SetListener(queryMsg =>
            {
                RunOnUiThread(() => { tvHint.Text = queryMsg; });
            });

            mTaskPay.SetDoneAction(payRes =>
            {
                // A result that arrives after close is dropped and leaves mIsPaying as it was.
                if (isClosed)
                {
                    return;
                }

                mIsPaying = false;
                if (payRes.IsSucceed)
                {
                    var pay = payRes.Data;
                    RunOnUiThread(() =>
                    {
                        // Checked again because the dialog can close between scheduling and
                        // running this callback.
                        if (isClosed)
                        {
                            return;
                        }
                        mActionSucceed?.Invoke(pay);
                        Close();
                    });
                }
                else
                {
                    RunOnUiThread(() =>
                    {
                        if (isClosed)
                        {
                            return;
                        }

                        // On failure the animation stops and the error replaces the hint;
                        // mIsPaying is already false, so a new code is accepted.
                        StopAnim();
                        tvHint.Text = payRes.ErrMsg;
                    });

                    Logger.Error(payRes);
                }
            });

            mTaskPay.ExecAsync();

            RunOnUiThread(StartAnim);
        }

        protected override void InitView()
        {
            // The "F" format uses the culture's default number of decimals.
            tvPrice.Text = "￥" + mPrice.ToString("F");
            tbExit.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                Close();
                e.Handled = true;
            };
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            // Every character typed into the window goes to ScanGunHelper for code detection.
            mScaGunHelper.Analysis(e);
        }

        public void SetListener(Action<MemberRechargeResult> action)
        {
            mActionSucceed = action;
        }

        private void StartAnim()
        {
            ivMicroPay.Visibility = Visibility.Hidden;
            ivLoadingView.Visibility = Visibility.Visible;
            // Rotates ivLoadingView from 0 to 360 degrees every 2 seconds, forever, around its
            // centre.
            if (mStoryBoard == null)
            {
                mStoryBoard = new Storyboard();
                ivLoadingView.RenderTransform = new RotateTransform();
                ivLoadingView.RenderTransformOrigin = new Point(0.5, 0.5);
                var rotateAnim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
                rotateAnim.RepeatBehavior = RepeatBehavior.Forever;
                Storyboard.SetTarget(rotateAnim, ivLoadingView);
                Storyboard.SetTargetProperty(rotateAnim, new PropertyPath("RenderTransform.Angle"));
                mStoryBoard.Children.Add(rotateAnim);
            }

            mStoryBoard.Begin();
        }

        private void StopAnim()
        {
            ivMicroPay.Visibility = Visibility.Visible;
            ivLoadingView.Visibility = Visibility.Hidden;

            // The storyboard is null if no payment was ever started.
            mStoryBoard?.Stop();
        }

        protected override bool OnEscKeyDown()
        {
            Close();
            return true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            if (mIsPaying)
            {
                // Confirming clears mIsPaying so the repeated Close goes through.
                e.Cancel = true;
                PostDelay(() =>
                {
                    this.AlertDialog("顾客可能正在支付，是否确认取消支付？", () =>
                    {
                        mIsPaying = false;
                        Close();
                    });
                }, 100);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Releases the task after close, whether or not the payment finished.
            mTaskPay?.Release();
        }
    }
}
