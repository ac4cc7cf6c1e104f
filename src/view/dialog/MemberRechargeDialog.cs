/*
 * Drives a member-card recharge dialog on top of RechargeDialog. A member is either passed in by
 * the caller, which locks the card-number box, or looked up by card number through
 * QueryMemberTask. OnClickQuery routes the confirm key by the focused box, moving from card number
 * to amounts to payment. OnClickRecharge validates, then pays either through
 * RechargeMicroPayDialog or a direct RECHARGE post, and both paths end in OnRechargeResult, which
 * stores the order for printing and display, then closes or resets. mMember and
 * mRechargeOrderResult are the shared state that RefreshUI renders.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using RestSharp;
using lorverel.hardware;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.module;
using lorverel.module.member.model;
using lorverel.util;
using lorverel.net;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.net.Result;
using lorverel.hardware.printer.util;
using lorverel.hardware.printer;
using lorverel.module.setting;
using lorverel.module.runnable.task;

namespace lorverel.view.dialog
{
    /**
     * 会员充值
     */
    public class MemberRechargeDialog : RechargeDialog
    {
        /// <summary>
        /// Current member. It is null until one is passed in or found by a query, and Reset clears
        /// it again.
        /// </summary>
        private Member mMember;
        /// <summary>
        /// Last successful recharge reply. RefreshUI shows its order_detail and OnClickPrint
        /// formats it; Reset does not clear it, so the previous order stays on screen.
        /// </summary>
        private MemberRechargeResult mRechargeOrderResult;
        /// <summary>
        /// True when the constructor got a member. In that case the dialog closes after a
        /// successful recharge instead of resetting.
        /// </summary>
        private readonly bool mIsFromMember;
        public bool mForBind;

        /// <summary>
        /// With no member, the dialog keeps the front-desk layout set up by the base class. With a
        /// member, the card-number box is removed from mListTextBox so confirm-key navigation skips
        /// it, the query button is hidden, and focus starts on the recharge amount.
        /// </summary>
        public MemberRechargeDialog(Window owner = null, Member member = null) : base(owner)
        {
            mMember = member;
            mIsFromMember = member != null;
            if (!mIsFromMember)//来自前台
            {
                return;
            }
            mListTextBox.Remove(etNo);
            SelectInputBox(etChargeValue);
            Query.Visibility = Visibility.Collapsed;
            etNo.Padding = new Thickness(0, 0, 8, 0);
            etNo.BorderBrush = BrushUnselect;
            etNo.Focusable = false;
            etNo.IsEnabled = false;
            // Shows the passed member's details, including the card number in the locked box.
            RefreshUI();
        }

        protected override void AfterInit()
        {
            base.AfterInit();
            tvTitle.Text = "会员卡";
            fieldBonus.Visibility = Visibility.Visible;//余额面板显示积分
            // The refund area only checks for a member. Either way the click is marked handled so
            // it goes no further.
            gMemberRefund.OnClickDown(new MouseButtonEventHandler((sender, args) =>
            {
                if (mMember == null)
                {
                    ToastWaring("请先登录会员", 2);
                    args.Handled = true;
                    return;
                }
                args.Handled = true;
            }));
            // Clicking a recharge rule copies its original price into the recharge amount and its
            // price into the pay amount, keeps its id for the request, and moves focus to the pay
            // amount. ContainerFromElement finds the row under the click, and clicks outside any
            // row are ignored.
            lvRechargeRules.PreviewMouseLeftButtonUp += new MouseButtonEventHandler((sender, args) =>
            {
                ListBoxItem listBoxItem =
                    ItemsControl.ContainerFromElement(lvRechargeRules, args.OriginalSource as DependencyObject) as
                        ListBoxItem;
                if (listBoxItem == null) return;
                listBoxItem.IsSelected = true;
                RechargeItem item = listBoxItem.DataContext as RechargeItem;
                if (item != null)
                {
                    etChargeValue.Text = item.original_price;
                    etPayValue.Text = item.price;
                    recharge_id = item.id;
                    SelectInputBox(etPayValue);
                }
                args.Handled = true;
            });
            RefreshUI();
        }

        protected override void ShowUpgradePlusDialog()
        {
            if (mMember == null)
            {
                ToastWaring("请先登录会员", 2);
                return;
            }
        }

        /// <summary>
        /// Rebuilds every display field from mMember and mRechargeOrderResult, using empty strings
        /// for whatever is missing. It can therefore be called after either changes, including when
        /// both are null.
        /// </summary>
        private void RefreshUI()
        {
            var m = mMember;
            string no = "";
            string name = "";
            string id_card = "";
            string expireTime = "";
            string mobile = "";
            string mWallet = "";
            string mGift = "";
            string bonus = "";

            if (m != null)
            {
                no = m.getCardNo();
                name = m.name;
                mobile = Utils.GetMaskTel(m.tel);
                // A "*" balance is passed through unformatted, and OnClickRecharge refuses
                // recharges for a member showing it.
                mWallet = m.cash_balance.Equals("*") ? "*" : DecimalUtils.Format(m.cash_balance);
                mGift = m.present_wallet.Equals("*") ? "*" : DecimalUtils.Format(m.present_wallet);
                bonus = DecimalUtils.Format(m.bonus);
                etNo.Text = no;
                expireTime = m.expire_time;
            }
            string rechargeValue = "";
            string paidValue = "";
            string rechargeTime = "";
            string rechargeNo = "";
            MemberRechargeResult r = mRechargeOrderResult;
            if (r?.order_detail != null)
            {
                MemberRechargeOrder o = r.order_detail;
                rechargeTime = o.create_time;
                rechargeValue = o.recharge_price;
                paidValue = o.real_price;
                rechargeNo = o.no;
            }

            fieldNo.FieldValue = (no);
            fieldName.FieldValue = (name);
            fieldExpireTime.FieldValue = (expireTime);
            fieldIDCard.FieldValue = (id_card);
            fieldTel.FieldValue = (mobile);
            fieldWallet.FieldValue = (mWallet);
            fieldGift.FieldValue = (mGift);
            fieldBonus.FieldValue = (bonus);
            fieldRechargeTime.FieldValue = (rechargeTime);
            fieldRechargeValue.FieldValue = (rechargeValue);
            fieldPaidValue.FieldValue = (paidValue);
            fieldRechargeNo.FieldValue = (rechargeNo);
        }

        /// <summary>
        /// Acts on the focused box. In the recharge amount, it copies the amount into an empty pay
        /// amount (100 with pay empty gives pay 100) and moves on. In the pay amount, or with no
        /// focus but both amounts filled, it starts a payment if a member is loaded. Otherwise it
        /// queries by card number.
        /// </summary>
        protected override void OnClickQuery()
        {
            if (mCurTextBox == etChargeValue)
            {
                if (etChargeValue.Text.NotEmpty() && etPayValue.Text.IsEmpty()) etPayValue.Text = etChargeValue.Text;
                Down();
                return;
            }
            if ((mCurTextBox == etPayValue || (mCurTextBox == null
                                               && etChargeValue.Text.NotEmpty()
                                               && etPayValue.Text.NotEmpty()))
                && mMember != null)
            {
                // Scan-code payment goes straight to OnClickRecharge, which opens its own dialog.
                // Other methods ask for confirmation first, and cancelling returns focus to the
                // pay amount.
                if (mCurPayItem.Name.Equals("刷码支付"))
                {
                    OnClickRecharge();
                }
                else
                {
                    // A recharge still awaiting its reply is not offered again before the confirm
                    // prompt.
                    if (mIsPaying)
                    {
                        ToastWaring("正在支付，请稍后", 2);
                        return;
                    }
                    this.AlertDialog("充值金额为：" + etChargeValue.Text + "\n确认使用" + mCurPayItem.Name + "支付吗", OnClickRecharge, () =>
                    {
                        SelectInputBox(etPayValue);
                    }, "确定", "取消");
                }
                return;
            }

            //查询会员信息
            string no = etNo.Text;
            if (string.IsNullOrEmpty(no))
            {
                ToastWaring("卡号不能为空", 2);
                return;
            }
            // The callback is dropped if the dialog has closed meanwhile. On success the found
            // member replaces mMember and focus moves on.
            TaskManager.Get().Enqueue(new QueryMemberTask(no), (result) =>
            {
                if (isClosed)
                    return;
                if (result.IsSucceed)
                {
                    mMember = result.Data;
                    RefreshUI();
                    Down();
                }
                else
                {
                    ToastWaring(result.ErrMsg, 2);
                }
            });
        }

        /// <summary>
        /// Checks run in order: a member is loaded, no balance is masked, permission is held or
        /// granted, a pay method is chosen, no payment is in flight, both amounts are positive
        /// after trimming to two places, and pay is not above the recharge amount. For example,
        /// recharge 100 with pay 90 passes, while pay 110 is refused.
        /// </summary>
        protected override void OnClickRecharge()
        {
            var member = mMember;
            if (member == null)
            {
                return;
            }
            if (member.wallet.Equals("*") || member.cash_balance.Equals("*") || member.present_wallet.Equals("*"))
            {
                ToastWaring("禁止非开卡门店充值消费", 2);
                return;
            }
            if (AuthManager.Get().unable("会员充值"))
            {
                // comeOn is set only by the grant listener. Because ShowDialog blocks, it is read
                // after the permission dialog closes.
                bool comeOn = false; 
                var authDialog =new ApplyForRightDialog("会员充值", this);
                authDialog.SetListener(new Action<string>((param) =>
                {
                    comeOn = true;
                }));
                authDialog.ShowDialog();
                if (!comeOn) return;
            }
            if (mCurPayItem == null)
            {
                ToastWaring("未选择支付方式", 2);
                return;
            }
            if (mIsPaying)
            {
                ToastWaring("正在支付，请稍后", 2);
                return;
            }
            decimal rechargePrice = new decimal(DecimalUtils.Trim(etChargeValue.Text, 2));
            decimal payPrice = new decimal(DecimalUtils.Trim(etPayValue.Text, 2));
            if (rechargePrice <= decimal.Zero || payPrice <= decimal.Zero)
            {
                ToastWaring("错误的金额", 2);
                return;
            }

            if (payPrice > rechargePrice)
            {
                ToastWaring("充值金额不能小于支付金额", 2);
                return;
            }
            // Set before either payment path, so a second attempt is refused until
            // OnRechargeResult, the request error handler or the scan dialog closing clears it.
            mIsPaying = true;
            // 刷码
            if(mCurPayItem.Name.Equals("刷码支付"))
            {
                RechargeMicroPayDialog c = new RechargeMicroPayDialog(payPrice, rechargePrice,
                    member.getCardNo(), recharge_id, this);
                // Closing the scan dialog clears the flag even when no result arrived.
                c.Closed += new EventHandler((o, eventArgs) => { mIsPaying = false; });
                c.SetListener((result) => { OnRechargeResult(result, payPrice); });
                c.ShowDialog();
                return;
            }
            // The direct path posts recharge_id only when a rule was picked, plus the recharge
            // amount as original_price. It also posts a JSON pay_detail holding the pay method and
            // paid price, with both amounts written to two decimals by "F".
            ParamsMap map = new ParamsMap();
            if (recharge_id.NotEmpty()) map.Put("recharge_id", recharge_id);
            map.Put("card_no", member.card_no);
            map.Put("original_price", rechargePrice.ToString("F"));
            JsonObject jsonObject = new JsonObject
            {
                ["pay_method"] = mCurPayItem.Name,
                ["price"] = payPrice.ToString("F")
            };
            string json = jsonObject.ToString();
            map.Put("pay_detail", json);
            HttpRequester.Post<MemberRechargeResult>(ApiClient.RECHARGE,map, delegate (MemberRechargeResult data)
            {
                OnRechargeResult(data, payPrice);
            }, err =>
            {
                // A failed request clears the flag too, so the cashier can try again.
                mIsPaying = false;
                ToastWaring(err, 2);
            });
        }

        /// <summary>
        /// Clears the paying flag first, then on success opens the cash box for cash payment and
        /// stores and prints the order. real_price is overwritten with the entered pay amount after
        /// printing, so the ticket uses the server value while a later RefreshUI shows the entered
        /// one.
        /// </summary>
        private void OnRechargeResult(MemberRechargeResult data, decimal payPrice)
        {
            mIsPaying = false;
            if (data.IsSucceed())
            {
                if(mCurPayItem.Name.Equals("现金支付"))
                    CashBoxUtils.OpenCashBox();
                ToastSuccess("充值成功", 2);
                mRechargeOrderResult = data;
                OnClickPrint();
                mRechargeOrderResult.order_detail.real_price = DecimalUtils.Format(payPrice.ToString("F"));
                // A dialog opened for a given member closes, while the front-desk dialog clears
                // for the next customer.
                if (mIsFromMember)
                {
                    Close();
                    return;
                }
                Reset();

            }
            else
            {
                ToastWaring(data.getErrMsg(), 2);
            }
        }

        /// <summary>
        /// With focus on the card number, some text entered and no member yet, confirm runs the
        /// query; otherwise the base handling applies.
        /// </summary>
        public override void OnClickConfirm()
        {
            if (mCurTextBox == etNo && !string.IsNullOrEmpty(etNo.Text) && mMember == null)
            {
                OnClickQuery();
                return;
            }
            base.OnClickConfirm();
        }

        /// <summary>
        /// Binds the read card id to the loaded member's vip_no. Without a member, only a warning
        /// is shown and nothing is sent.
        /// </summary>
        protected override void OnReadForBind(string id)
        {
            var member = mMember;
            if (member == null)
            {
                ToastWaring("请先录入会员后再绑定", 2);
                return;
            }
            ParamsMap map = Map("vip_no", member.vip_no).Put("card_id", id);
            HttpRequester.Post<BaseResult>(ApiClient.BIND_MEMBER_CARD, map, delegate (BaseResult data)
            {
                if (data.IsSucceed())
                {
                    ToastSuccess("绑卡成功", 2);
                }
                else
                {
                    ToastWaring(data.getErrMsg(), 2);
                }
            });
        }

        /// <summary>
        /// Does nothing until a recharge has succeeded. When the ScaleBrand setting matches the
        /// brand checked here, the text goes to ZkytPrintDll directly. Otherwise a print task is
        /// pushed on "Printlpt" when PrintType is positive and on "lpt" otherwise, and formatting
        /// or dispatch errors show as a toast.
        /// </summary>
        protected override void OnClickPrint(bool isReprint = false)
        {
            if (mRechargeOrderResult != null)
            {
                try
                {
                    // 这里判断具体的打印小票的格式
                    string text = RechargeTicketFormat.MemberRechargeOrder(mRechargeOrderResult,isReprint);
                    if (GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("中科英泰"))
                    {
                        ZkytPrintDll.ZkytPrint(text);
                        return;
                    }

                    string lptType = GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "Printlpt" : "lpt";
                    TaskManager.Get().Add2Stack(new PrintTicketByFormatTextTask(text),
                        lptType, 50);
                }
                catch (Exception ex)
                {
                    ToastWaring("打印失败," + ex.Message, 2);
                }
            }
        }

        /// <summary>
        /// Returns to the card-number box and the first pay method, clears every box still in
        /// mListTextBox and forgets the member. The last order stays displayed.
        /// </summary>
        private void Reset()
        {
            SelectInputBox(etNo);
            SelectPayItem(mListPayItem[0]);
            foreach (TextBox textBox in mListTextBox)
            {
                textBox.Clear();
            }
            mMember = null;
            RefreshUI();
        }

        /// <summary>
        /// Binding is deferred to Loaded so it starts once the window is shown. ShowDialog then
        /// blocks until the dialog closes.
        /// </summary>
        public void ShowAndStartBind()
        {
            Loaded += (sender, args) =>
            {
                DelayStartBind();
            };
            ShowDialog();
        }
    }
}
