/*
 * Task contract whose run method receives a follow-up Action, plus a discard hook.
 */
using lorverel.module.runnable;
using System;

namespace lorverel.module.runnable
{
    public interface StackTask
    {
        void RunOnStack(Action onNextAction);


        void OnDiscard();

    }
}
