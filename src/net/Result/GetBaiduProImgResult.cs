/*
 * Reply carrying a product image lookup result as one plain string.
 */
using System;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 百度商品图片
    /// </summary>
    public class GetBaiduProImgResult : BaseResult
    {
        public String result { get; set; }
    }
}
