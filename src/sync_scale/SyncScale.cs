/*
 * Progress delegates report success, failure and total counts, one also naming the scale id.
 * SyncScale stores an IP and builds its type label from it once in the constructor, so a later
 * change to ip leaves type unchanged.
 */
using lorverel.util;

namespace lorverel.sync_scale
{

    public delegate void SyncProgressActionWithId(string scale_id, int suc_count, int fail_count, int total);

    public delegate void SyncProgressAction(int suc_count, int fail_count, int total);

    /// <summary>
    /// 局域网里找到的一台条码秤(按 IP)；type 是列表里显示的名字
    /// </summary>
    public class SyncScale
    {
        public string ip { get; set; }

        public string type { get; set; }

        public SyncScale(string ip)
        {
            this.ip = ip;
            type = "条码秤(" + ip + ")";
        }
    }

}
