/*
 * Holds a task outcome whose success is derived from ErrCode, which defaults to "0".
 */
using System;

namespace lorverel.module.runnable.task.result
{
    public sealed class TaskResult<T>
    {
        public string ErrCode { get; set; } = "0";
        public string ErrMsg { get; set; }
        public bool IsSucceed
        {
            // Only the exact code "0" counts as success; null, empty or any other code means
            // failure, and the setter writes "0" or "1".
            get => !string.IsNullOrEmpty(ErrCode) && ErrCode.Equals("0");
            set => ErrCode = value ? "0" : "1";
        }
        public Exception Exception { get; set; }
        public T Data { get; set; }
    }
}
