/*
 * Uploads locally stored offline orders one at a time and deletes each one the server accepts. The
 * endpoint for each order is chosen by the type that OfflineOrderDao stores for its number. Each
 * pass is padded to a minimum interval, and ProgressAction is told after each request. The result
 * is an array of the success and failure counts.
 */
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.util;
using System;
using System.Collections.Generic;

namespace lorverel.module.runnable.task
{
    public class SyncOfflineOrderTask : BaseTask<int[]>
    {
        private List<OffLineOrder> mListOfflineOrders;
        public Action<int, int> ProgressAction { get; set; }
        public SyncOfflineOrderTask(List<OffLineOrder> offlineOrders)
        {
            mListOfflineOrders = offlineOrders;
        }


        protected override int[] Go()
        {
            // When there is nothing to sync, the result is null rather than a zero-count array.
            if (mListOfflineOrders == null || mListOfflineOrders.Count <= 0) return null;

            int succeed = 0;
            int failed = 0;
            string failOrder = "";

            // One map is reused for all orders; each round sets order_list and sets or clears sync_type.
            ParamsMap map = Map();

            int orderCount = mListOfflineOrders.Count;

            // This sets the minimum time per order: 1000, or 3000 when more than 30 orders are
            // queued.
            int interval = 1000;
            if (orderCount > 30)
                interval = 3000;

            // 同步
            for (int i = 0; i < orderCount; i++)
            {
                OffLineOrder order = mListOfflineOrders[i];
                map.Put("order_list", order.content);

                // Manually confirmed orders carry sync_type "confirm"; otherwise the key is
                // removed so the previous order's value does not stay in the shared map.
                if (order.isManuallyAffirm)
                    map.Put("sync_type", "confirm");
                else
                    map.Remove("sync_type");

                OfflineOrderDao offlineOrderDao = DaoManager.Get().OfflineOrderDao();

                // 先判断订单类型，再走不同的同步接口
                bool isOmuOrder = offlineOrderDao.QueryTypeByNo(order.no) == 1;

                long startTime = DateUtils.getTimeStamp();

                // Type 1 goes to OFFLINE_PAY_SYNC_ORDER, and any other value goes to SYNC_ORDER.
                string syncOrderApiUrl = isOmuOrder ? ApiClient.OFFLINE_PAY_SYNC_ORDER : ApiClient.SYNC_ORDER;

                net.Result.BaseResult result = HttpRequester.PostSync<net.Result.BaseResult>(syncOrderApiUrl, map);

                long endTime = DateUtils.getTimeStamp();

                // The index is zero-based, so the last order is reported as (orderCount - 1,
                // orderCount).
                ProgressAction?.Invoke(i, orderCount);

                long gap = endTime - startTime;

                // The pass is padded to the interval: a request that takes 400 with an interval of
                // 1000 is followed by a 600 sleep, and slower requests get no sleep.
                if (gap < interval)
                    Sleep(interval - gap);

                string no_ = order.no;
                if (result != null && result.IsSucceed())
                {
                    // Only accepted orders leave the local store; failed ones stay there and their
                    // numbers are listed in the log.
                    offlineOrderDao.DeleteByNo(no_);
                    succeed++;
                }
                else
                {
                    failed++;
                    failOrder = failOrder + no_ + "，";
                }
            }

            int[] ret = { succeed, failed };

            string log = string.Format("同步订单任务：成功{0}笔，失败{1}笔", ret[0], ret[1]);

            if (failed > 0)
                log = log + "\n失败订单：" + failOrder;

            LogHelper.Info(log);
            return ret;
        }
    }
}
