using System;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.module.order.model;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Prints a refund order from a string map on the inner printer's layout.
    /// </summary>
    public class PrintTOrderTask : BaseTask<PrintTaskResult>
    {
        private string refund_no;
        public bool isRefundOrder { get; set; }

        public bool isReprint { get; set; }

        private Map<string, string> _map = new Map<string, string>();

        public PrintTOrderTask(Map<string, string> map)
        {
            _map = map;
        }

        protected override PrintTaskResult Go()
        {
            // A null or empty map is rejected before any formatting is attempted.
            if (_map == null || _map.Count <= 0)
                Error("打印数据异常", "1");
            //大类型统一，均使用V2
            //商品小票
            var printData =
                TicketFormatV2.FormatTQRefundOrder(_map, isReprint, Printer.getInnerPrinter());

            // Printing goes through the shared print-data task, and its result is returned
            // unchanged.
            return new PrintTicketByPrintDataTask(printData).Exec().Data;
        }
    }
}
