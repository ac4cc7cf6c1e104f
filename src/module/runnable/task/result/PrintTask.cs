/*
 * Abstract base for tasks that produce a PrintTaskResult. It gives subclasses the printer DAO, a
 * printer list and a way to show print errors as a warning toast.
 */
using System.Collections.Generic;
using lorverel.hardware.printer;
using lorverel.module.database.dbhelper;
using lorverel.util;
using lorverel.hardware.printer.model;
using lorverel.view.dialog;
using static lorverel.module.runnable.task.BaseTask<lorverel.module.runnable.task.result.PrintTaskResult>;
using lorverel.view;

namespace lorverel.module.runnable.task.result
{
    public abstract class PrintTask : BaseTask<PrintTaskResult>
    {
        public bool Save2Local = true; // 任务是否保存在本地


        public PrinterDao Dao()
        {
            return DaoManager.Get().PrinterDao();
        }

        protected List<Printer> GetPrinterList()
        {
            // The list always starts with the inner printer.
            List<Printer> list = new List<Printer>() { Printer.getInnerPrinter() };
            if (list.Count == 0)
            {
                LogHelper.Warn("打印机查询结果为空，使用默认打印机");
                list.Add(Printer.getInnerPrinter());
            }
            return list;
        }

        protected void PrintErr(string msg)
        {
            // The toast is posted through RunOnUIThread, so the warning is shown on the UI thread
            // wherever PrintErr is called from.
            RunOnUIThread(() =>
            {
                Toast.Waring(msg);
            });
        }
    }
}
