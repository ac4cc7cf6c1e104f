using System;
using lorverel.module.member;
using lorverel.module.product;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Reports local product and promotion versions to the server, applies incremental product
    /// changes, and refreshes promotions when their version changes.
    /// </summary>
    public class QueryAndReportVerIdTask : BaseTask<QueryVerIdResult>
    {
        private bool mIsActive; //是否是用户主动触发
        private bool mReleased = false;

        public QueryAndReportVerIdTask(bool active = false)
        {
            mIsActive = active;
        }

        protected override QueryVerIdResult Go()
        {
            // Both versions default to empty when nothing has been stored yet.
            var promotionVerId = LocalData.Get("PROMOTION_VER_ID", "");
            var productVerId = LocalData.Get("PRO_VER_ID_TEMP", "");
            ParamsMap httpMap = Map();
            // The server is sent the next product version, stored plus one; with nothing stored, a
            // value of 0 would give "1".
            productVerId = (DecimalUtils.ParseInt(productVerId) + 1).ToString();
            if (!string.IsNullOrEmpty(productVerId)) httpMap.Put("pro_version_id", productVerId);
            if (!string.IsNullOrEmpty(promotionVerId)) httpMap.Put("promotion_version_id", promotionVerId);
            // Restored to the stored version and used as the lower bound of the diff fetch; an
            // empty store becomes "0".
            productVerId = (DecimalUtils.ParseInt(productVerId) - 1).ToString();

            var queryVerIdResult = HttpRequester.PostSync<QueryVerIdResult>(ApiClient.PRODUCT_VER_QUERY, httpMap);
            CheckResult(queryVerIdResult);
            //增量更新商品
            string latestProVerId = queryVerIdResult.latest_version_id;
            string latestPromotionVerId = queryVerIdResult.promotion_version_id;
            var pro_update_time = queryVerIdResult.pro_update_time;

            // The new version is committed before the diff is fetched, so a failed fetch still
            // leaves the newer version stored.
            if (!productVerId.Equals(latestProVerId) && null != queryVerIdResult.prolist)
            {
                CommitVersionId(latestProVerId, "");
                var hasMultiPro = false;
                foreach (var patchPro in queryVerIdResult.prolist)
                {
                    // A proid of "-100" means the multi-barcode relations must be reloaded.
                    if (patchPro.proid.NotEmpty() && patchPro.proid.Equals("-100")) hasMultiPro = true;
                    // Only entries with a barcode are deprecated in the pool.
                    if (!string.IsNullOrEmpty(patchPro.bar_code)) ProPool.Get().Deprecate(patchPro);
                }

                if (hasMultiPro)
                    try
                    {
                        var r = new LoadProListTask().LoadMultiBarcodeProRelation();
                        ProPool.Get().ReplaceMultiCode(r);
                        LogHelper.Info("实时更新多品码：" + r?.Count);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error(e, "多品码加载失败");
                    }

                var resp = new FetchDiffProListTask(productVerId, latestProVerId).Exec();
                if (resp.IsSucceed)
                {
                    // After Release, stop before writing to the product pool.
                    if (mReleased) return null;
                    var result = resp.Data;
                    if (result.pro_list != null)
                    {
                        LogHelper.Info(string.Format("实时增量更新商品，商品版本号跨度：{0}~{1}，数量：{2}", productVerId,
                            latestProVerId, result.pro_list.Count));
                        foreach (var product in result.pro_list) ProPool.Get().Put(product);
                    }
                }
            }

            // An empty stored promotion version never matches a real server value, so promotions
            // load on first run.
            if (promotionVerId.Equals(latestPromotionVerId))
                //促销无更新
                return queryVerIdResult;

            LogHelper.Info("加载活动,活动版本号跨度：" + promotionVerId + "~" + latestPromotionVerId);
            var response = new RefreshPromotionTask().Exec();
            // The promotion version is committed only after a successful refresh, so a failure
            // retries next time.
            if (response.IsSucceed)
                CommitVersionId("", latestPromotionVerId);
            else if (mIsActive) Error("更新促销数据失败:" + response.ErrMsg);

            return queryVerIdResult;
        }

        /// <summary>
        /// Empty arguments are skipped, so each version can be stored and reported independently.
        /// </summary>
        private void CommitVersionId(string newProVerId, string newPromotionVerId)
        {
            ParamsMap reportVerIdMap = new ParamsMap();
            if (!string.IsNullOrEmpty(newProVerId))
            {
                reportVerIdMap.Put("pro_version_id", newProVerId);
                LocalData.Put("PRO_VER_ID_TEMP", newProVerId);
            }

            if (!string.IsNullOrEmpty(newPromotionVerId))
            {
                reportVerIdMap.Put("promotion_version_id", newPromotionVerId);
                LocalData.Put("PROMOTION_VER_ID", newPromotionVerId, 0);
            }

            // The report is sent only when at least one version changed, and its response is not
            // awaited here.
            if (reportVerIdMap.Count > 0) HttpRequester.Post<QueryVerIdResult>(ApiClient.PRODUCT_VER_QUERY, reportVerIdMap);
        }

        /// <summary>
        /// Stops a running sync from writing fetched products to the pool.
        /// </summary>
        public void Release()
        {
            mReleased = true;
        }
    }
}
