using lorverel.util;

namespace lorverel.sync_scale
{

    /// <summary>
    /// Same counts as SyncProgressAction, with the scale_id placed in front.
    /// </summary>
    public delegate void SyncProgressActionWithId(string scale_id, int suc_count, int fail_count, int total);

    public delegate void SyncProgressAction(int suc_count, int fail_count, int total);

}
