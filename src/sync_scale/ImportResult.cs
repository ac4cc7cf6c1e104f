/*
 * Plain counters and text, with nothing here keeping succCount and failCount consistent.
 */
namespace lorverel.sync_scale
{
    /// <summary>
    /// 向条码秤传送商品的结果: 成功与失败的条数, 以及失败说明
    /// </summary>
    public class ImportResult
    {
        public int succCount { get; set; }
        public int failCount { get; set; }
        public string failInfo { get; set; }
    }
}
