/*
 * Two category replies: one lists ProGeneralities entries, and the other lists NonstCate entries
 * that each carry just an id and a name.
 */
using lorverel.net.Result;
using lorverel.module.product.model;
using System.Collections.Generic;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetCateListResult : BaseResult
    {
        public List<ProGeneralities> result { get; set; }
    }

    public class GetNonstCateListResult : BaseResult
    {
        public List<NonstCate> result { get; set; }
    }

    public class NonstCate
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
