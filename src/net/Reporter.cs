/*
 * Records staff actions at the till as operation-log rows and uploads them to the server in
 * batches. Each put overload builds an OpLogModel stamped with the current staff from
 * ShopConfigUtils. It then queues a task on TaskManager's "sql" stack that inserts the row into
 * the OpLogDao and OpDetailLogDao tables. A System.Timers.Timer, created in the private
 * constructor of the lazily made singleton, reads a batch from OpLogDao on each tick and posts it
 * to ApiClient.REPORT_OP_LOG. It deletes that batch only when the server reports success.
 * Recording and uploading both stop when the shop config turns op-log reporting off, and uploading
 * also waits while Global.sOfflineMode is set.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using lorverel.@global;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.order.model.hanguporder;
using lorverel.module.product.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.module.member.model;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.util;
using Task = System.Threading.Tasks.Task;

namespace lorverel.net
{
    /// <summary>
    /// 商家店员操作行为日志上传工具类
    /// </summary>
    public class Reporter
    {
        /// <summary>
        /// 上报间隔
        /// </summary>
        private static int sIntervalUpload = 2 * 60 * 1000;

        /// <summary>
        /// Type labels stored in each OpLogModel; public ones let callers pass a type straight to
        /// put, while private ones can be used only inside this class, through helpers such as
        /// delOrderPro.
        /// </summary>
        public const string TYPE_LOGIN = "登录成功";
        public const string TYPE_CLEAR_ORDER = "整单清空";
        public const string TYPE_CANCEL_PAY = "取消收款";
        public const string TYPE_CANCEL_PAY_QUERY = "查单时手动取消";
        public const string TYPE_ORDER_DISCOUNT = "整单打折";
        public const string TYPE_ORDER_BARGAINING = "整单议价";
        
        private  const string TYPE_PRO_DEL = "删除商品";
        private const string TYPE_PRO_EDIT= "编辑商品信息";
        private  const string TYPE_PRO_MODIFY_NUM = "修改商品数量";
        private  const string APPLY_For_OTHER_STAFF = "申请权限";
        private  const string TYPE_PRO_MODIFY = "修改商品";
        private  const string WITHDRAW_ORDER = "订单撤单";
        private  const string SET_PRO_AS_GIFT = "设为赠品";
        private const string MANUALLY_AFFIRM = "手动确认移动支付";

        public const string TYPE_HANGUP_ORDER = "挂单";
        private  const string TYPE_DEL_HANGUP_ORDER = "删除挂单";
        private  const string TYPE_CLEAR_HANGUP_ORDER = "清空挂单";
        private  const string TYPE_LOGOUT = "非交班退出";
        private  const string TYPE_LOGOUT_HANDOVER = "交班退出";
        /**
     * 备用金收支
     */
     private const string TYPE_CASH_BALANCE = "备用金收支";
     //练习模式
    public const string TYPE_OPEN_PRACTICE_MODE = "开启练习模式";


        private  const string TYPE_OPEN_CASH_BOX_MANUAL = "非交易开钱箱";
        private  const string TYPE_OPEN_CASH_BOX_BY_BARCODE_LESS_PRO = "无码商品开钱箱";
     //会员
    public const string TYPE_MEMBER_LOGIN = "会员登录", TYPE_MEMBER_LOGOUT = "会员登出";
        //结算页
    public const string	TYPE_ORDER_PRO_ADD = "商品加入购物车", TYPE_PAY_ONCE = "支付收款";
    public const string TYPE_ORDER_FINISH = "结算完成", TYPE_SCAN_BARCODE_PRO = "扫商品码", TYPE_SCAN_BARCODE_PAY = "扫付款码";
    public const string TYPE_PAY_RESULT = "移动支付结果查询";

    public const string TYPE_SCAN_OTHER = "其他";
        public const string TYPE_WINDOW_EVENT = "窗口变化";
        public const string TYPE_TASK_EVENT = "任务事件";

        private  int MAX_COMMIT_COUNT = 500;
        private static Reporter sInstance;
        private System.Timers.Timer mTimer;

        /// <summary>
        /// The single instance built by Get; creating it also starts the upload timer, which then
        /// runs for as long as the instance exists.
        /// </summary>
        private static Reporter mInstance;
        /// <summary>
        /// True while a tick is posting, so a tick that fires before the previous one ends returns
        /// at once; the finally block clears it on every path, including the early returns.
        /// </summary>
        private bool mIsUploading;
        /// <summary>
        /// The first call constructs the instance and starts the timer; later calls return the same
        /// object.
        /// </summary>
        public static Reporter Get()
        {
            return mInstance ?? (mInstance = new Reporter());
        }

        /// <summary>
        /// When Debug.debug is set, the static interval is cut to an eighth before the timer is
        /// made, e.g. 120000 ms becomes 15000 ms; Get calls this constructor only once, so the
        /// division happens once.
        /// </summary>
        private Reporter()
        {
            if (Debug.debug)
            {
                sIntervalUpload /= 8;
            }
            initTimer();
        }

        /// <summary>
        /// Stops any previous timer before replacing it, then attaches the upload handler and
        /// starts it; with the default AutoReset the handler repeats every interval.
        /// </summary>
        private void initTimer()
        {
            mTimer?.Stop();
            mTimer = new System.Timers.Timer(sIntervalUpload);
            mTimer.Elapsed += (sender,args)=>
            {
                try
                {
                    //适用于无网络时store数据累积，在有网络时上传（数据量>=MaxCommitNumber）
                    if (!ReportEnable() || Global.sOfflineMode)
                    {
                        // Checked again on every tick, so turning reporting off or going offline
                        // pauses uploads without stopping the timer, and stored rows wait for a
                        // later tick.
                        return;
                    }

                    // Keeps a second tick from reading and posting the same rows while the first
                    // is still waiting for the server.
                    if (mIsUploading)
                    {
                        return;
                    }

                    mIsUploading = true;
                    // Only reads the batch; nothing is removed here, so if the post fails or
                    // throws the rows stay stored and are read again next tick.
                    var data = dao().Query(MAX_COMMIT_COUNT, 0, null);
                    //首先上传，如成功，清空数据库，否则放入数据库
                    if (data == null || data.Count <= 0)
                    {
                        return;
                    }

                    // The whole batch goes as one JSON array string under the single form key
                    // data.
                    Map<string, string> paramsMap = new Map<string, string>();
                    paramsMap.Put("data", JsonUtils.ToJson(data), KeyAlreadyExistAction.REPLACE);
                    // Blocks the timer thread until the call returns; if it throws, the catch
                    // below logs the warning and the rows remain for the next tick.
                    BaseResult result = HttpRequester.HttpRequester.PostSync<BaseResult>(ApiClient.REPORT_OP_LOG, paramsMap, 10,"");
                    // Rows are deleted only when errcode is exactly "0" (see
                    // BaseResult.IsSucceed); any other answer leaves them to be sent again.
                    if (result.IsSucceed()) 
                    {
                        //删除已提交的日志数据
                        dao().Delete(data);
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Warn("上报操作日志失败",e);
                }finally
                {
                    mIsUploading = false;
                }

            };
            mTimer.Start();
        }

        /// <summary>
        /// Fetched from DaoManager on each call rather than cached in a field.
        /// </summary>
        private OpLogDao dao()
        {
            return DaoManager.Get().OpLogDao();
        }

        private OpDetailLogDao daoOpDetail()
        {
            return DaoManager.Get().OpDetailLogDao();
        }

        /// <summary>
        /// Checks reporting before building the model, so the staff lookup is skipped when it is
        /// off; put(model) checks again before queueing.
        /// </summary>
        public void put(string type, string detail)
        {
            if (!ReportEnable())
                return;
            var model = new OpLogModel(type, staff());
            model.setDetail(detail);
            put(model);
        }

        public void put(string type)
        {
            put(type, "");
        }

        /// <summary>
        /// Returns before anything is written: the insert runs later as a task on TaskManager's
        /// "sql" stack, with 50 passed as it stands. The same model goes into both tables, but the
        /// timer reads and deletes only OpLogDao rows.
        /// </summary>
        public void put(OpLogModel model)
        {
            if(!ReportEnable())
                return;
            TaskManager.Get().Add2Stack(new SimpleTask(()=>
            {
                //操作日志1
                try
                {
                    // If this insert throws, the detail insert below is skipped and the exception
                    // is dropped, so the action is recorded in neither table.
                    dao().Insert(model);
                    daoOpDetail().Insert(model);
                }
                catch (Exception ignored)
                {
                }
            }),"sql", 50);
        }

        /// <summary>
        /// Writes only to the detail table, which the upload timer never reads, so these entries
        /// stay local.
        /// </summary>
        public void putDetail(OpLogModel model)
        {
            if(!ReportEnable())
                return;
            TaskManager.Get().Add2Stack(new SimpleTask(()=>
            {
                //操作日志1
                try
                {
                    daoOpDetail().Insert(model);
                }
                catch (Exception ignored)
                {
                }
            }),"sql", 50);
        }

        /// <summary>
        /// 删除商品
        /// </summary>
        /// <param name="pro"></param>
        public void delOrderPro(OrderPro pro)
        {
            // logPrintEnable is fixed at false, so the guard returns exactly when reporting is
            // off.
            bool enable = ReportEnable();
            bool logPrintEnable = false;
            if(!enable&&!logPrintEnable)
            {
                return;
            }
            string name = pro.Name;
            string unit = pro.UnitName;
            // The quantity comes from DecimalUtils.Format3, and the unit name follows it with no
            // space.
            string detail = "删除商品："+ name + "，数量：" + DecimalUtils.Format3(pro.Num)+unit+"。";
            OpLogModel log = new OpLogModel(TYPE_PRO_DEL, staff());
            log.setDetail(detail);
            put(log);
        }

        /// <summary>
        /// 编辑商品信息
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="detail"></param>
        public void editProduct(Product pro, string detail)
        {
            if (!ReportEnable())
                return;
            // Wraps the product's name and bar code in brackets ahead of the caller's detail text.
            string detail2 = "编辑商品信息【" + pro.name + "-" + pro.bar_code+"】： " + detail + "。";
            OpLogModel log = new OpLogModel(TYPE_PRO_EDIT, staff());
            log.setDetail(detail2);
            put(log);
        }

        /// <summary>
        /// 修改商品数量
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="oldNum"></param>
        /// <param name="curNum"></param>
        public void modifyOrderProNum(OrderPro pro, float oldNum, float curNum)
        {
            // Builds the detail string with no enable check; put(type, detail) drops it afterwards
            // if reporting is off.
            string name = pro.Name;
            string unit = pro.UnitName;
            string detail = name + "，数量从" + format3(oldNum)+ unit + "修改为"+ format3(curNum) + unit + "。";
            put(TYPE_PRO_MODIFY_NUM, detail);
        }

        /// <summary>
        /// 申請权限
        /// </summary>
        /// <param name="detail"></param>
        public void ApplyForOtherStaff(string detail)
        {
            put(APPLY_For_OTHER_STAFF, detail);
        }

        /// <summary>
        /// 订单撤回
        /// </summary>
        /// <param name="detail"></param>
        public void WithdrawOrder(string detail)
        {
            put(WITHDRAW_ORDER, detail);
        }

        public void SetProAsGift(string detail)
        {
            put(SET_PRO_AS_GIFT, detail);
        }

        /// <summary>
        /// 手动确认移动支付
        /// </summary>
        /// <param name="detail"></param>
        public void ManuallyAffirm(string detail)
        {
            put(MANUALLY_AFFIRM, detail);
        }

        public void TypeOrderBargining(string detail)
        {
            put(TYPE_ORDER_BARGAINING, detail);
        }
        public void TypeProEdit(string detail)
        {
            put(TYPE_PRO_EDIT, detail);
        }

        public void editOrderPro(OrderPro pro)
        {
            string name = pro.Name;
            // The subtotal is the product's GetRealPrice, formatted with DecimalUtils.Format.
            string detail = "修改商品：" + name + "，数量：" + format3(pro.Num) +"，小计："+ format(pro.GetRealPrice()) + "。";
            put(TYPE_PRO_MODIFY, detail);
        }


        
        /// <summary>
        /// 整单清空
        /// </summary>
        /// <param name="order"></param>
        public void clearOrder(Order order)
        {
            // Goes on when either reporting or audit-ticket printing is on, but the row is still
            // handed to put, which drops it when reporting is off.
            var enable = ReportEnable();
            var logPrintEnable = ShopConfigUtils.Get().PrintAudTicket();
            if(!enable&&!logPrintEnable)
            {
                return;
            }

            Member vip = null;
            if (order.member != null)
            {
                vip = order.member;
            }

            float totalPrice = 0;
            string goods = "";
            // The total sums GetRealPrice over a copy of pro_list, and names are joined with
            // full-width commas, e.g. products A and B give "A，B".
            var proList = new List<OrderPro>(order.pro_list);
            foreach (var pro in proList)
            {
                totalPrice += pro.GetRealPrice();
                goods+= (TextUtils.isEmpty(goods)?"":"，") + pro.Name;
            }
            // A member without a name is left out of the detail.
            if (vip != null && !string.IsNullOrEmpty(vip.name))
            {
                goods = "会员:" + vip.name + "，" + goods;
            }
            // With a named member, the detail is the amount followed by the member label and then
            // the product names.
            string detail = "订单信息：金额：" + DecimalUtils.Format(totalPrice) + "，" + goods;
            OpLogModel log = new OpLogModel(TYPE_CLEAR_ORDER, staff());
            log.setDetail(detail);
            put(log);
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public void logout()
        {
            put(TYPE_LOGOUT);
        }

        /// <summary>
        ///  退出登录
        /// </summary>
        public void handoverAndLogout()
        {
            put(TYPE_LOGOUT_HANDOVER);
        }

        /// <summary>
        /// 整单折扣
        /// </summary>
        /// <param name="discountRate"></param>
        public void discountForOrder(float discountRate)
        {
            // The rate is formatted as given; no conversion to a percentage happens here.
            put(TYPE_ORDER_DISCOUNT, "整单折扣："+ format(discountRate));
        }

        /// <summary>
        /// 删除挂起单
        /// </summary>
        /// <param name="order"></param>
        public void delHangupOrder(HangupOrder order)
        {
            // Appends the whole hang-up order as JSON after the amount and name, and uses the
            // three-argument OpLogModel constructor that takes the detail directly.
            string detail = "删除挂起单，金额：" + DecimalUtils.Format(order.price) +"，"+ order.name;
            //挂单详情
            detail += "挂单详情：" + JsonUtils.ToJson(order);
            OpLogModel log = new OpLogModel(TYPE_DEL_HANGUP_ORDER, staff(), detail);
            put(log);
        }

        /// <summary>
        ///  清空挂起单
        /// </summary>
        /// <param name="hangupOrderMap"></param>
        public void clearHangupOrder(Map<string, HangupOrder> hangupOrderMap)
        {
            // Records the number of entries and then serializes the entire map, keys included,
            // into the detail.
            string detail = "清空挂单,挂单数量："+hangupOrderMap.Count;
            //挂单详情
            detail += "全部挂单详情:" + JsonUtils.ToJson(hangupOrderMap);
            OpLogModel log = new OpLogModel(TYPE_CLEAR_HANGUP_ORDER, staff(), detail);
            put(log);
        }

        /// <summary>
        /// 取消收款
        /// </summary>
        /// <param name="totalPrice"></param>
        public void cancelPay( float totalPrice)
        {
            string detail = "从支付界面返回，订单总额：" + format(totalPrice);

            put(TYPE_CANCEL_PAY, detail);
        }

        /// <summary>
        /// 开钱箱
        /// </summary>
        public void openCashBoxManual()
        {
            // Supplies a fixed default detail for manual drawer opening.
            openCashBoxManual("手动开钱箱");
        }

        /// <summary>
        /// 开钱箱
        /// </summary>
        public void openCashBoxManual( string detail)
        {
            put(TYPE_OPEN_CASH_BOX_MANUAL, detail);
        }

        /// <summary>
        /// Any exception while reading the shop config counts as disabled, so recording and
        /// uploading stop instead of throwing to callers or the timer.
        /// </summary>
        private bool ReportEnable()
        {
            try
            {
                return ShopConfigUtils.Get().ReportOpLog();
            }
            catch (Exception e)
            {
                return false;
            }
            
        }
        
        private Staff staff()
        {
            return ShopConfigUtils.Get().GetCurStaff();
        }

        private string format3(float v)
        {
            return DecimalUtils.Format3(v);
        }

        private string format(float v)
        {
            return DecimalUtils.Format(v);
        }

        //上报取消付款查询时手动取消
        public void cancelPayQuery( string no, float price)
        {
            // Records the order number and amount when a mobile payment query is cancelled by
            // hand.
            string detail = "移动付款时手动取消查询，订单号：" + no + "，金额：" + DecimalUtils.Format(price);
            put(TYPE_CANCEL_PAY_QUERY, detail);
        }
    }
}
