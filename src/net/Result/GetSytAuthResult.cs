/*
 * Reply whose result is a plain list of strings, deserialized as-is.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetSytAuthResult : BaseResult
    {
        public List<string> result { get; set; }
    }
}
