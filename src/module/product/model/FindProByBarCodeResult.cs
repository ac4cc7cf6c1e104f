/*
 * Response shape for the barcode lookup request: the BaseResult status plus result.pro, which
 * FindProByCodeTask puts into the pool.
 */
using lorverel.net.Result;

// ReSharper disable CSharpWarnings::CS1591

namespace lorverel.module.product.model {
    public class FindProByBarCodeResult : BaseResult {
        public Result result { get; set; }

        public FindProByBarCodeResult() {
        }
    }

    public class Result {
        public Product pro { get; set; }

        public Result() {
        }
    }
}
