/*
 * This is the result type of every PrintTask, and it carries only a public Succeed flag.
 */
using lorverel.hardware.printer.model;
using static lorverel.module.runnable.task.BaseTask<lorverel.module.runnable.task.result.PrintTaskResult>;

namespace lorverel.module.runnable.task.result
{
    public class PrintTaskResult {
   
        public bool Succeed;

       

    }
}
