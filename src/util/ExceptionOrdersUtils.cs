/*
 * Stores orders whose scanned-code payment was cancelled without a known outcome in a local table,
 * and settles them later. SaveExceptionOrder keeps the order in upload form together with its pay
 * number. CheckExceptionOrderDao queues one background pass at a time. The pass queries each
 * stored payment, deletes rows that are confirmed unpaid or cannot be read, merges confirmed
 * payments into one model per order number, and uploads all merged orders in a single request.
 * Rows still pending, or whose upload failed, stay for a later pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;

namespace lorverel.util
{
    /// <summary>
    /// 支付结果不明的订单：刷码支付取消后保存到本地(ExceptionOrdersDao)，版本轮询时逐笔查单，
    /// 顾客其实已付款的，把这笔支付并入订单后一次整合上传(SYNC_ORDER)；确认未付款的删除。
    /// </summary>
    public static class ExceptionOrdersUtils
    {
        /// <summary>
        /// 1 表示正在查单上传，下一次轮询遇到时跳过
        /// </summary>
        private static int sChecking;

        /// <summary>
        /// 保存取消了的刷码支付：订单内容(上传格式)和支付单号
        /// </summary>
        public static void SaveExceptionOrder(Order order, string payNo)
        {
            if (order == null || string.IsNullOrEmpty(payNo)) return;
            try
            {
                var copy = order.Copy();
                // CheckAndUpload reads no, payNo and content but not date.
                var exceptionOrder = new ExceptionOrder
                {
                    no = copy.getNo(),
                    payNo = payNo,
                    content = JsonUtils.ToJson(new SyncOrderModel(copy)),
                    date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                DaoManager.Get().exceptionOrdersDao().Insert(exceptionOrder);
                LogHelper.Info("保存异常订单：" + exceptionOrder.no + "，支付单号：" + payNo);
            }
            catch (Exception e)
            {
                // A failure is only logged; the caller is not told that the order was not saved.
                LogHelper.Error(e, "保存异常订单失败，支付单号：" + payNo);
            }
        }

        /// <summary>
        /// 检查是否有异常未结账单，若有则查单并整合上传；在后台执行，同一时间只有一次
        /// </summary>
        public static void CheckExceptionOrderDao()
        {
            // Changes the flag from 0 to 1 atomically. If a pass is already queued or running, the
            // call returns at once, so at most one pass exists at a time.
            if (Interlocked.CompareExchange(ref sChecking, 1, 0) != 0) return;
            TaskManager.Get().Enqueue(new SimpleTask(() =>
            {
                try
                {
                    CheckAndUpload();
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "异常订单上传异常");
                }
                finally
                {
                    // The flag is reset in finally, so an exception in one pass does not block
                    // every later pass.
                    Interlocked.Exchange(ref sChecking, 0);
                }
            }));
        }

        private static void CheckAndUpload()
        {
            var dao = DaoManager.Get().exceptionOrdersDao();
            List<ExceptionOrder> list;
            try
            {
                list = dao.QueryAll();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "读取异常订单失败");
                return;
            }
            if (list == null || list.Count == 0) return;

            // 同一订单号的多笔支付并入同一张订单；上传成功后只删除并入了的那几行，同一订单仍在支付中的留待下次
            var uploadMap = new Dictionary<string, SyncOrderModel>();
            // Ids of the rows merged into uploadMap; only these rows are deleted after a
            // successful upload.
            var uploadIds = new List<int>();
            foreach (var exceptionOrder in list)
            {
                MicroPayResult result = null;
                try
                {
                    // Makes one query per stored row, one after another. A thrown error is logged
                    // and treated like an empty result.
                    result = HttpRequester.PostSync<MicroPayResult>(ApiClient.OFF_LINE_QUERY, new ParamsMap().Put("pay_no", exceptionOrder.payNo));
                }
                catch (Exception e)
                {
                    LogHelper.Warn("异常订单查单失败：" + exceptionOrder.payNo, e);
                }

                // 网络不通或顾客仍在支付中，下次再查
                if (result == null || result.NeedQuery()) continue;

                // A definite non-success deletes the row at once, whatever happens to the upload
                // later.
                if (!result.IsSucceed())
                {
                    LogHelper.Info("异常订单未付款，删除：" + exceptionOrder.no + "，支付单号：" + exceptionOrder.payNo + "，" + result.errmsg);
                    dao.DeleteById(exceptionOrder.id);
                    continue;
                }

                // The first paid row for an order number parses the stored content. Later paid
                // rows with the same number reuse that model, and their own content is not read.
                if (!uploadMap.TryGetValue(exceptionOrder.no, out var model))
                {
                    model = JsonUtils.FromJson<SyncOrderModel>(exceptionOrder.content, true);
                    // Unreadable content is deleted even though the payment was confirmed.
                    if (model == null)
                    {
                        LogHelper.Warn("异常订单内容无法解析，删除：" + exceptionOrder.no);
                        dao.DeleteById(exceptionOrder.id);
                        continue;
                    }
                    if (model.pay_list == null) model.pay_list = new List<PayMethod>();
                    uploadMap[exceptionOrder.no] = model;
                }
                // The id is recorded before the duplicate check below, so a row whose payment is
                // already listed is still deleted after the upload.
                uploadIds.Add(exceptionOrder.id);

                // A payment whose pay_no is already in pay_list is not added again, for example
                // two rows saved for one payment.
                if (model.pay_list.Any(pay => pay.pay_no != null && pay.pay_no.Equals(result.pay_no))) continue;
                var payMethod = new PayMethod
                {
                    name = result.pay_method,
                    pay_no = result.pay_no,
                    first_no = result.first_no,
                    paid = true
                };
                if (result.fee_info != null)
                    payMethod.fee = payMethod.fee_back_price = DecimalUtils.Parse(result.fee_info.fee);
                if (!string.IsNullOrEmpty(result.price))
                    payMethod.price = DecimalUtils.Trim(result.price, 2);
                model.pay_list.Add(payMethod);
                // finish_time is filled with the current seconds timestamp only when the saved
                // content had none; an existing value is kept.
                if (string.IsNullOrEmpty(model.finish_time))
                    model.finish_time = DateUtils.getTimeStampSeconds().ToString();
                LogHelper.Info($"异常订单查单已付款{payMethod.name}，订单号{exceptionOrder.no}，支付单号{payMethod.pay_no}，金额：{payMethod.price}");
            }

            // If no payment was confirmed as paid, no upload request is made.
            if (uploadMap.Count == 0) return;

            // All merged orders are sent in one request as a JSON array under order_list.
            var map = new ParamsMap().Put("order_list", JsonUtils.ToJson(uploadMap.Values.ToList()));
            net.Result.BaseResult res = null;
            try
            {
                res = HttpRequester.PostSync<net.Result.BaseResult>(ApiClient.SYNC_ORDER, map);
            }
            catch (Exception e)
            {
                LogHelper.Warn("异常订单上传失败", e);
            }
            if (res != null && res.IsSucceed())
            {
                // On failure nothing is deleted, so the same rows are queried and merged again on
                // the next pass.
                dao.DeleteById(uploadIds.ToArray());
                LogHelper.Info("异常订单上传成功：" + string.Join(",", uploadMap.Keys));
            }
            else
            {
                LogHelper.Warn("异常订单上传失败：" + JsonUtils.ToJson(res));
            }
        }
    }
}
