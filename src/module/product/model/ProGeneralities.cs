/*
 * Top-level product category holding its subcategories; child starts as an empty list and
 * IsShowChild is UI state kept out of JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace lorverel.module.product.model
{
    /// <summary>
    /// 商品大类(一级分类)及其子分类
    /// </summary>
    public class ProGeneralities
    {
        public string id { get; set; }
        public string code { get; set; }
        public string category_name { get; set; }
        public List<Cate> child { get; set; } = new List<Cate>();

        /// <summary>
        /// 界面上是否展开子分类
        /// </summary>
        [JsonIgnore]
        public bool IsShowChild { get; set; }
    }
}
