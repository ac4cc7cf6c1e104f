/*
 * Holds a shop id together with the mno, serialNo and firmNo strings, with no checks.
 */
namespace lorverel.module.shop.model
{
    public class DirectPayChannelInfo
    {
        public string shopid { get; set; }

        public string mno { get; set; }

        public string serialNo { get; set; }

        public string firmNo { get; set; }
    }
}
