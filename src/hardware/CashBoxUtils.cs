/*
 * Opens the cash drawer by queuing an OpenCashBoxTask with the shared task manager.
 */
using lorverel.module.setting;
using lorverel.module.runnable;
using lorverel.module.runnable.task;

namespace lorverel.hardware
{
    public class CashBoxUtils
    {
        /// <summary>
        /// 打开钱箱
        /// </summary>
        public static void OpenCashBox()
        {
            //绑定配置文件的类型
            string key_print = GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "printTicketByOrder" : "lpt";
            // A PrintType above zero queues the task under "printTicketByOrder"; zero or less
            // queues it under "lpt".
            TaskManager.Get().Add2Stack(new OpenCashBoxTask(null), key_print, 50);
        }
    }
}
