/*
 * Runs an action on the thread pool and logs any exception it throws, so errors from the action do
 * not fault the returned task.
 */
using System;
using System.Threading.Tasks;

namespace lorverel.util
{
    public static class TaskUtils
    {
        /// <summary>
        /// 在线程池上运行，不等待结果；未捕获的异常记入日志
        /// </summary>
        public static Task Run(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "后台任务异常");
                }
            });
        }
    }
}
