/*
 * Fetches from the server the products of the current shop that changed within a version range,
 * and wraps the list in a FetchDiffProListResult.
 */
using lorverel.module.database.dbhelper;
using lorverel.module.product.model;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class FetchDiffProListTask: BaseTask<FetchDiffProListResult>
    {
        private readonly int mVerBegin;
        private readonly int mVerEnd;

        public FetchDiffProListTask(int verBegin, int verEnd)
        {
            // The start is stored plus one, so the range excludes verBegin: (10, 15) requests
            // versions 11 to 15.
            this.mVerBegin = verBegin + 1;
            this.mVerEnd = verEnd;
        }

        public FetchDiffProListTask(string verBegin, string verEnd) : this(DecimalUtils.ParseInt(verBegin), DecimalUtils.ParseInt(verEnd))
        {

        }

        protected override FetchDiffProListResult Go()
        {
            // Equal inputs fail here: (15, 15) becomes begin 16 and end 15.
            if (mVerEnd < mVerBegin)
            {
                Error("版本号异常");
            }
            var verBegin = mVerBegin;
            var hm = Map("shop_id", ShopConfigUtils.Get().GetShop().id).Put("version_begin", verBegin).Put("version_end", mVerEnd);
            var rs = HttpRequester
                    .PostSync<LorsaliaResult<System.Collections.Generic.List<Product>>>(
                       ApiClient.FETCH_DIFF_PRO_LIST, hm);
            CheckResult(rs);
            return new FetchDiffProListResult(rs.data);
        }
    }
}
