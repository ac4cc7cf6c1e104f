using System.Collections.Generic;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 商品单位 进销存返回
    /// </summary>
    public class GetProUnitResult : BaseResult
    {
        /// <summary>
        /// 返回的JSON格式的字符串
        /// </summary>
        public ProUnitDate result { get; set; }
    }

    /// <summary>
    /// Inventory units wrap their list in a data field.
    /// </summary>
    public class ProUnitDate
    {
        /// <summary>
        /// 单位信息
        /// </summary>
        public List<ProUnit> data { get; set; }
    }

    /// <summary>
    /// Unit record; ids stay strings.
    /// </summary>
    public class ProUnit
    {
        /// <summary>
        /// 公司
        /// </summary>
        public string company_id { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public string create_time { get; set; }
        /// <summary>
        /// id
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 店铺
        /// </summary>
        public string shop_id { get; set; }
    }
}
