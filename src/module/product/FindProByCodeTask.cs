/*
 * Looks up a scanned or typed code and returns one or more products. It tries the shared ProPool
 * first and, unless offline mode is on, asks the server next. Multi-code aliases come first: if
 * the code is an alias key, every pooled product for the listed barcodes is returned. Otherwise a
 * pooled product that is not deprecated is returned directly. A server hit is put into the pool
 * and read back through GetProduct, so loose-code handling and copying apply to it too. Failures
 * go through Error with code "1".
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.product.model;
using lorverel.module.runnable.task;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.util;
using Global = lorverel.global.Global;

namespace lorverel.module.product {
    public class FindProByCodeTask : BaseTask<FindProTaskResult> {
        private readonly string inputCode;

        public FindProByCodeTask(string inputCode) {
            this.inputCode = inputCode;
        }

        protected override FindProTaskResult Go() {
            // An empty code is rejected before any pool or network access.
            if (IsEmpty(inputCode)) Error("搜索条码不能为空", "1"); 
            ProPool pool = ProPool.Get();
            Map<string, List<string>> mapMultiCode = pool.MapMultiCode;
            if (mapMultiCode != null && mapMultiCode.ContainsKey(inputCode)) {
                List<string> barCodes = mapMultiCode[inputCode];
                if (barCodes.Count != 0) {
                    // Barcodes with no pooled product are dropped. Deprecated products are not
                    // filtered out here, unlike the direct lookup below. If every alias misses,
                    // the code falls through to the direct lookup.
                    List<Product> products = barCodes.Select(barCodee => pool.GetProduct(barCodee)).Where(product => product != null).ToList();
                    if (products.Count != 0) {
                        return new FindProTaskResult(products);
                    }
                }
            }

            bool contains = pool.Contains(inputCode);
            if (contains) {
                Product product = pool.GetProduct(inputCode);
                // A deprecated pooled product does not end the search. It falls through to the
                // server request, which can refresh it.
                if (product is { deprecated: false }) {
                    return new FindProTaskResult(product);
                }
            }

            // In offline mode a pool miss is final, and no request is sent.
            if (Global.sOfflineMode) Error("未找到商品，请检查条码是否正确：" + inputCode, "1"); 
            ParamsMap @params = new ParamsMap
            {
                    {
                            "bar_code", inputCode
                    }
            };
            var r = HttpRequester.PostSync<FindProByBarCodeResult>(ApiClient.GET_PRODUCT_BY_BARCODE, @params, 10, ""); 
            // The checks run in this order: a missing response is treated as a network failure, a
            // missing product as an unknown code, and only then is the success flag checked.
            if (r == null) { 
                Error("获取商品数据失败，请检查网络后重试。\r\n条码：" + inputCode, "1");
            } else if (r.result?.pro == null) {
                Error("未找到商品，请检查条码是否正确：" + inputCode, "1");
            } else if (!r.IsSucceed()) {
                Error(r.getErrMsg(), "1");
            } 
            Product product2 = r.result.pro;
            pool.Put(product2);
            // The product is read back by the input code, not by the product's own barcode. Put
            // indexes by bar_code, proid and no, and GetProduct searches by barcode, then by no,
            // then as a loose code. A server match that fits none of these leaves product1 null
            // and reaches the error below.
            Product product1 = pool.GetProduct(inputCode);
            if (product1 == null) {
                Error("找不到商品，请检查条码后重试。" + inputCode, "1");
            }
            return new FindProTaskResult(product1);
        }
    }

    /// <summary>
    /// Wraps lookup output as a list, so single hits and alias hits have the same shape for
    /// callers.
    /// </summary>
    public class FindProTaskResult {
        public FindProTaskResult(Product pro) {
            ProList.Add(pro);
        }

        public FindProTaskResult(IEnumerable<Product> listPro) {
            ProList.AddRange(listPro);
        }

        /// <summary>
        /// The property initializer runs before either constructor body, so ProList already exists
        /// when Add or AddRange is called.
        /// </summary>
        public List<Product> ProList { get; set; } = new List<Product>();
    }
}
