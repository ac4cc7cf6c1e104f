/*
 * Carries latest_pro_ver_id, latest_update_time and the is_incr_loaded flag as one result; all
 * three are set by the constructor and stay writable through public setters.
 */
using lorverel.module.product.model;

namespace lorverel.module.runnable.task.result
{
    public class LoadProTaskResult
    {
        public LoadProTaskResult(string latestProVerId, string latestUpdateTime, bool isIncrLoaded)
        {
            latest_pro_ver_id = latestProVerId;
            latest_update_time = latestUpdateTime;
            is_incr_loaded = isIncrLoaded;
        }

        public string latest_pro_ver_id { get; set; }
        public string latest_update_time { get; set; }
        public bool is_incr_loaded { get; set; }
    }
}
