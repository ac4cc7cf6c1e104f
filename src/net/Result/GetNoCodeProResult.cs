/*
 * Reply whose result is a list of NoCodePro entries.
 */
using System.Collections.Generic;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetNoCodeProResult:BaseResult
    {
        public List<NoCodePro> result { get; set; }
    }
}
