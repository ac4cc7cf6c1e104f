using System.Collections.Generic;
using System.Linq;
using lorverel.hardware.printer.util;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.printer
{
    /// <summary>
    /// 小票打印入口
    ///
    /// Every ticket is queued as a print task on one print queue, so tickets (and the cash box,
    /// see CashBoxUtils) go to the printer one after another. The task formats the ticket and
    /// writes it with the writer of the configured printer (DeviceSetting.PrintType).
    /// </summary>
    public class PrintManager
    {
        private static PrintManager sInstance;

        private PrintManager()
        {
        }

        public static PrintManager Get()
        {
            return sInstance ?? (sInstance = new PrintManager());
        }

        /// <summary>
        /// Same queue tags as CashBoxUtils: any printer set up (PrintType above 0) shares the
        /// ticket queue, the parallel port shares "lpt".
        /// </summary>
        private static string QueueTag()
        {
            return GlobalSetting.Get().DeviceSetting.PrintType > 0 ? "printTicketByOrder" : "lpt";
        }

        private static void Add(StackTask task)
        {
            TaskManager.Get().Add2Stack(task, QueueTag(), 50);
        }

        /// <summary>
        /// 打印收银订单小票
        /// </summary>
        public void PrintOrderTicket(Order order)
        {
            Add(new PrintTicketByOrderTask(order));
        }

        /// <summary>
        /// 打印线上（历史）订单
        /// </summary>
        public void PrintOnlineOrder(OnlineOrder order, bool isReprint = false, bool isRefundOrder = false)
        {
            Add(new PrintOnlineOrderTask(order) { isReprint = isReprint, isRefundOrder = isRefundOrder });
        }

        /// <summary>
        /// 按单号查询订单详情后打印
        /// </summary>
        public void PrintOnlineOrderByNo(string no, bool isReprint = false, bool isRefundOrder = false, string remark = "")
        {
            Add(new PrintOnlineOrderTask(no, remark) { isReprint = isReprint, isRefundOrder = isRefundOrder });
        }

        /// <summary>
        /// 打印支付通道退款/撤单小票（数据来自本地 map）
        /// </summary>
        public void PrintTQrderByMap(Map<string, string> map, bool isReprint = false, bool isRefundOrder = false)
        {
            Add(new PrintTOrderTask(map) { isReprint = isReprint, isRefundOrder = isRefundOrder });
        }

        /// <summary>
        /// 中科英泰一体秤：文本小票经厂商打印库打印
        /// </summary>
        public void PrintZkyt(OnlineOrder order, bool isReprint = false, bool isRefundOrder = false)
        {
            order.IsRefundOrder = isRefundOrder;
            Add(new SimpleTask(() =>
            {
                var formatText = TicketFormat.FormatOnlineOrder(order, isReprint);
                ZkytPrintDll.ZkytPrint(formatText);
            }));
        }

        /// <summary>
        /// 打印现成的打印数据（PrintData 指令列表）
        /// </summary>
        public void PrintPrintData(List<string[]> printData, bool isReprint = false)
        {
            if (printData == null || printData.Count == 0) return;
            Add(new PrintTicketByPrintDataTask(printData) { mIsReprint = isReprint });
        }

        /// <summary>
        /// 打印交接班小票：后台给出的 print_data 每行是一条打印指令
        /// </summary>
        public void PrintHandoverTicket(List<List<string>> printData)
        {
            if (printData == null || printData.Count == 0) return;
            var data = new PrintData();
            data.AddRange(printData.Where(row => row != null).Select(row => row.ToArray()));
            int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if (extraFeedLineCount > 0)
                data.feedLine(extraFeedLineCount);
            if (GlobalSetting.Get().DeviceSetting.CutPaper)
                data.paperCut();
            PrintPrintData(data.getPrintData(), false);
        }

        /// <summary>
        /// 打印会员充值退款小票
        /// </summary>
        public void PrintMemberRefundTicket(ParamsMap map)
        {
            Add(new PrintMemberRefundTask(map));
        }

        /// <summary>
        /// 打印线上商城订单
        /// </summary>
        public static void PrintMallDataTicket(OnlineOrder order)
        {
            if (order == null) return;
            Add(new PrintMallDataTaskOnline(order));
        }

        /// <summary>
        /// 打印外卖/第三方订单
        /// </summary>
        public static void PrintMallDataTicket(ThirdOrDelivery order)
        {
            Add(new PrintMallDataTask(order));
        }
    }
}
