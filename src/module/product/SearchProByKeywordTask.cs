/*
 * Runs a keyword search as a task. It first runs an exact-code lookup inline through
 * FindProByCodeTask. It then adds pool products whose barcode, name, no and pinyin, joined
 * together, contain the keyword. Products already found are skipped, and the list stops growing at
 * 30 entries.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.product.model;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;

namespace lorverel.module.product {
    public class SearchProByKeywordTask : BaseTask<FindProTaskResult> {
        private const int Limit = 30;
        private readonly string code;

        public SearchProByKeywordTask(string code) {
            this.code = code;
        }

        protected override FindProTaskResult Go() {
            List<Product> productList = new List<Product>();
            // A failed exact lookup is not an error here; the keyword scan still runs.
            TaskResult<FindProTaskResult> result = new FindProByCodeTask(code).Exec();
            if (result.IsSucceed) {
                productList.AddRange(result.Data.ProList);
            }

            // Ids are joined as ",a,b,", so the check below looks for ",id," and id "12" does not
            // match "123".
            string proIds = productList.Aggregate(",", (current, pro) => current + pro.proid + ",");
            var productValues = ProPool.Get().MapPro.Values;
            foreach (var product in productValues.Where(product => !proIds.Contains("," + product.proid + ",")).Select(product => new { product, c = product.bar_code + product.name + product.no + product.cn_py }).Where(b => b.c.Contains(code)).Select(b => b.product)) {
                // Scan hits are copied, so the caller can change them without touching the pool.
                productList.Add(product.Copy());
                if (productList.Count.Equals(Limit)) {
                    break;
                }
            }

            FindProTaskResult taskResult = new FindProTaskResult(productList);
            return taskResult;
        }
    }
}
