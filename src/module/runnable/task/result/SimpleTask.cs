/*
 * Wraps a parameterless action as a task: Go runs the action if it is set and returns false.
 * OnFinish is overridden with an empty body, so the base finish step is skipped.
 */
using System;
using lorverel.module.runnable.task.result;

namespace lorverel.module.runnable.task.result
{
    public class SimpleTask : BaseTask<bool>
    {
        public Action action
        {
            get;
            set;
        }

        public SimpleTask(Action action)
        {
            this.action = action;
        }

        protected override bool Go()
        {
            this.action?.Invoke();
            return false;
        }

        protected override void OnFinish(TaskResult<bool> result)
        {
        }
    }
}
