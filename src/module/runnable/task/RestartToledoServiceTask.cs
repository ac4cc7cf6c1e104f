/*
 * Restarts the scale key process through ProcessUtils and returns true once the call completes.
 */
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class RestartToledoServiceTask : BaseTask<bool>
    {
        protected override bool Go()
        {
            ProcessUtils.RestartScaleKey();
            return true;
        }
    }
}
