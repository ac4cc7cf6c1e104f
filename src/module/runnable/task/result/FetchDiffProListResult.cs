/*
 * Holds the outcome of fetching product changes: either a product list or the latest version id
 * and update time, one case per constructor. It also defines LatestProVerResult, whose Result
 * payload carries latest_version_id and update_time.
 */
using System.Collections.Generic;
using lorverel.module.product.model;

namespace lorverel.module.runnable.task.result
{
    public class FetchDiffProListResult
    {
        public FetchDiffProListResult(string latestProVerId, string latestUpdateTime)
        {
            latest_pro_ver_id = latestProVerId;
            latest_update_time = latestUpdateTime;
        }
        public FetchDiffProListResult(List<Product> proList)
        {
            pro_list = proList;
        }
        public List<Product> pro_list { get; set; }
        public string latest_pro_ver_id { get; set; }
        public string latest_update_time { get; set; }
    }
    public class LatestProVerResult : net.Result.BaseResult
    {
        public Result result { get; set; }
    }

    public class Result
    {
        public string latest_version_id { get; set; }
        public string update_time { get; set; }
    }
}
