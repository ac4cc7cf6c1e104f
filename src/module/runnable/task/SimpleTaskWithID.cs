/*
 * Runs a caller-supplied callback with this task's ID as its work and returns false. OnFinish is
 * overridden with an empty body, so the base OnFinish does not run.
 */
using System;
using lorverel.module.runnable.task.result;

namespace lorverel.module.runnable.task
{
    public class SimpleTaskWithID : BaseTask<bool>
    {
        public SimpleTaskWithID(Action<string> action)
        {
            this.action = action;
        }

        public Action<string> action
        {
            get;
            set;
        }

        protected override bool Go()
        {
            this.action?.Invoke(this.ID);
            return false;
        }

        protected override void OnFinish(TaskResult<bool> result)
        {
        }
    }
}
