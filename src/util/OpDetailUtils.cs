/*
 * Turns order, member, payment and scan events into operator log entries, each a type label plus a
 * Chinese detail line, and sends them through net.Reporter tagged with the current staff member. A
 * single lazily created instance is subscribed to the order and op event buses by
 * RegisterEventWatcher; handlers with empty bodies record nothing. Every logging path first checks
 * the ReportOpLog switch from ShopConfigUtils, so turning it off silences all entries. It also
 * queues per-date uploads of the stored detail log through TaskManager, and tracks each date in
 * mMapTask so a date already uploading is not queued again.
 */
using System;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.order.@event;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.module.shop.model;

namespace lorverel.util

{
    public class OpDetailUtils : OrderEventWatcher, module.other.OpEventWatcher

    {

        /// <summary>
        /// Holds the one instance created by Get; the private constructor means all callers share
        /// it and its task map.
        /// </summary>
        private static OpDetailUtils mInstance;

        /// <summary>
        /// Upload state keyed by the date string given to AddCommitTask: a placeholder while
        /// CommitOpLogTask runs, then either the task's returned record or the failed placeholder
        /// with status 4.
        /// </summary>
        private Map<string, FetchLogTask> mMapTask;

        public static OpDetailUtils Get()

        {

            return mInstance ?? (mInstance = new OpDetailUtils());

        }

        private OpDetailUtils()

        {

            mMapTask = new Map<string, FetchLogTask>();

        }

        /// <summary>
        /// Subscribes this instance to both the order bus and the op bus; the handlers below get no
        /// events until this has been called.
        /// </summary>
        public void RegisterEventWatcher()

        {

            OrderEventBus.Get().Register(this);
            module.other.OpEventBus.Get().Register(this);

        }

        public void OnMemberLogin(Member member)

        {

            if (member != null)

            {

                put("会员登录", "登录会员：" + member.getCardNo());

            }

        }

        public void OnMemberLogout(Member member)

        {

            if (member != null)

            {

                put("会员登出", "登出会员：" + member.getCardNo());

            }

        }

        public void OnAddedPro(OrderPro pro)

        {

            string detail = pro.Name +

                            "，数量：" + pro.Num.Format4() + pro.UnitName + "。";

            put("商品加入购物车", detail);

        }

        public void OnDelPro(OrderPro pro)

        {

        }

        public void OnEditPro(OrderPro pro)

        {

        }

        public void OnAddPayMethod(PayMethod pay)

        {

            string detail = "收款，" + pay.Name + "：" + pay.price.Format() + "。";

            // Cash lines also log the amount entered next to the amount applied; a face payment
            // appends its marker to either form.
            if (pay.name.Equals("现金支付"))

            {

                detail = "收款，" + pay.Name + "：" + "输入金额：" + pay.inputPrice.Format() + "，支付金额：" + pay.price.Format() + "。";

            }

            if(pay.is_face_pay)

            {

                detail += "（刷脸支付）";

            }

            put("支付收款", detail);

        }

        public void OnOrderDataChanged()

        {

        }

        public void OnPreFinish(Order order)

        {

        }

        public void OnFinish(Order order)

        {

            float total = order.getTotalPrice();

            float paid = order.getPaidPrice();

            string detail = "结算完成，单号：" + order.getNo() + "，";

            // Positive change is added back to the paid amount before the comparison. For example
            // total 100, paid 80 and change 20 give paid 100, which equals the total, so the full
            // line with received and discount amounts is logged, followed by the change.
            float change = order.change_price;

            if (change.CompareTo(0f) > 0)

                paid += change;

            // When the adjusted paid amount does not exactly equal the total, only the total is
            // logged.
            if (total.CompareTo(paid) == 0) {

                float discounts = order.getDiscountsPrice();

                detail += "总价：" + total.Format() + "，实收：" +

                        paid.Format() + "，优惠：" + discounts.Format();

            } else

                detail += "总价：" + total.Format();

            if (change.CompareTo(0f) > 0)

                detail += "，找零：" + change.Format();

            detail += "。";

            put("结算完成", detail);

        }

        public void OnClear(Order order)

        {

        }

        public void OnManualClear(Order order)

        {

        }

        public void OnPayError(PayMethod payMethod, string msg)

        {

        }

        public void OnUnregister(OrderEventWatcher watcher)

        {

        }

        private Staff staff()

        {

            return ShopConfigUtils.Get().GetCurStaff();

        }

        /// <summary>
        /// Logs under the generic 其他 type; the two-argument overload checks the switch again.
        /// </summary>
        public void put(string detail)

        {

            if (!reportOpLog())

                return;

            put("其他", detail);

        }



        /// <summary>
        /// Builds the entry with the current staff from ShopConfigUtils and passes it to the
        /// reporter; any exception while building or sending is swallowed, so logging cannot break
        /// the caller.
        /// </summary>
        public void put(string type, string detail)

        {

            if (!reportOpLog())

                return;

            try

            {

                OpLogModel opLog = new OpLogModel(type, staff());

                opLog.setDetail(detail);

                // When Debug.debug is set the entry is built but not sent.
                if (!Debug.debug)

                    net.Reporter.Get().putDetail(opLog);

            }

            catch (Exception e) {

            }

        }

        public void SearchProByBarCode(string code, bool exact)

        {

            if (!reportOpLog())

                return;

            string detail = (exact ? "精确搜索" : "模糊搜索") + " ：" + code;

            put("扫商品码", detail);

        }

        public void ScanPayBarCode(string code, bool isFace) {

            if (!reportOpLog())

                return;

            string detail = "扫描付款码：" + code;

            if (isFace)

            {

               detail += "(刷脸支付)";

            }

            put("扫付款码", detail);

        }

        /// <summary>
        /// If reading the shop config throws, logging is treated as switched off.
        /// </summary>
        private bool reportOpLog() {

            try

            {

                return ShopConfigUtils.Get().ReportOpLog();

            }

            catch (Exception e) {

                return false;

            }

        }

        public void OnOpenPayDialog()

        {

            put("其他", "打开支付界面");

        }

        public void OnOpenSettingDialog()

        {

        }

        public void OnSearchMember(string keyword)

        {

        }

        //**********提交明细记录相关**********

        public void AddCommitTask(string date)

        {

            if (!reportOpLog())

                return;

            LogHelper.Info("收到提交明细记录请求：" + date);

            bool today = date.Equals(DateUtils.FormatDate(DateTime.Now, "yyyy-MM-dd"));

            // An entry still marked sync_ing means an upload for this date is in flight, so the
            // new request is only logged and dropped.
            var task = mMapTask.Get(date);

            if (task != null && task.sync_ing)

            {

                LogHelper.Info("操作明细日志任务正在上传：" + JsonUtils.ToJson(task));

                return ;

            }

            // The placeholder is stored before enqueueing, so a second request for the same date
            // that arrives before the callback hits the check above.
            var fetchLogTask = new FetchLogTask()

            {

                sync_ing = true

            };

            mMapTask.Put(date, fetchLogTask, KeyAlreadyExistAction.REPLACE);

            // On success the stored entry is replaced by the task's returned FetchLogTask with
            // sync_ing cleared, so later requests for that date run again.
            TaskManager.Get().Enqueue(new CommitOpLogTask(date), (result) => {

                if (result.IsSucceed)

                {

                    FetchLogTask log = result.Data;

                    log.sync_ing = false;

                    mMapTask.Put(date, log, KeyAlreadyExistAction.REPLACE);

                }

                else {

                    // On failure the stored placeholder is changed in place: status becomes 4,
                    // sync_ing is cleared and the task's error message goes into remark.
                    var log = mMapTask.Get(date);

                    if (log == null)

                        return;

                    log.status = 4;

                    log.sync_ing = false;

                    log.remark = result.ErrMsg;

                }

            });

        }

    }

    /// <summary>
    /// Progress record for one date's log upload; AddCommitTask writes status, remark and sync_ing
    /// itself, while total, offset and taskId arrive with the CommitOpLogTask result.
    /// </summary>
    public class FetchLogTask

    {

        public int total { set; get; }

        public int offset { set; get; }

        public int status { set; get; }

        public int taskId { set; get; }

        public string remark { set; get; }

        public bool sync_ing { get; set; }

    }

}
