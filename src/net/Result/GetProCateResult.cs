/*
 * Reply whose result is a list of Cate entries.
 */
using System.Collections.Generic;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetProCateResult: BaseResult
    {
        public List<Cate> result { get; set; }

    }
}
