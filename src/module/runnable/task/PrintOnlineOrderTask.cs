using System;
using System.Collections.Generic;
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
    /// Prints an online order, loading it from order history by number when only the number was
    /// given.
    /// </summary>
    public class PrintOnlineOrderTask : BaseTask<PrintTaskResult>
    {
        public bool isRefundOrder { get; set; }

        public bool isReprint { get; set; }

        private string no, Remark;
        private OnlineOrder order;

        public PrintOnlineOrderTask(string no, string remark = "")
        {
            this.no = no;
            Remark = remark;
        }

        public PrintOnlineOrderTask(OnlineOrder order)
        {
            this.order = order;
        }

        protected override PrintTaskResult Go()
        {
            // With the order-object constructor, no is null, so the history lookup is skipped
            // entirely.
            if (order == null)
            {
                if (string.IsNullOrEmpty(no))
                    Error("单号不能为空", "1");
                // Short pause before the history request, so the lookup always takes at least this
                // long.
                Sleep(300);
                var result =
                    HttpRequester.PostSync<OrderDetailResult>(ApiClient.HISTORY_ORDER_DETAIL, Map("no", no));
                CheckResult(result);
                order = result.order;
            }

            // Overwrites any remark on the loaded order; the order-object constructor leaves
            // Remark null, so the order keeps its own remark.
            if (Remark != null)
                order.remark = Remark;
            order.IsRefundOrder = isRefundOrder;

            // Server-provided print data takes priority over local formatting and returns null
            // instead of a result.
            if (order.PrintData.NotEmpty())
            {
                //自定义打印数据，直接打印返回
                PrintManager.Get().PrintPrintData(order.PrintData.FromJson<List<string[]>>(false), isReprint);
                return null;
            }
            // This scale brand prints through its own library with the plain-text format and
            // always reports success.
            if (GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("中科英泰"))
            {
                var formatText = TicketFormat.FormatOnlineOrder(order, isReprint);
                ZkytPrintDll.ZkytPrint(formatText);
                return new PrintTaskResult {Succeed = true};
            }

            {
                //大类型统一，均使用V2
                //商品小票
                var printData = TicketFormatV2.FormatOnlineOrder(order, isReprint, Printer.getInnerPrinter());

                // All other cases print on the inner printer's layout through the shared
                // print-data task, returning its result.
                return new PrintTicketByPrintDataTask(printData).Exec().Data;
            }
        }
    }
}
