/*
 * Reply wrapping a single Product in result.
 */
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetProductResult: BaseResult
    {
        public Product result { get; set; }
    }
}
