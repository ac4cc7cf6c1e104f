/*
 * Accepts waiting online orders automatically. When the till is online and auto-accept is on,
 * AutoAcceptOrder asks the server for the numbers of orders still waiting. It then confirms all of
 * them in one request and prints a receipt for each order the server returns. The two requests are
 * asynchronous and nested: the confirm is sent only from the success callback of the query. A
 * failure at either step is only logged. In-store orders are laid out locally, while delivery and
 * third-party orders print from rows the server supplies, through the public Print method.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.@global;
using lorverel.hardware.printer;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.view;

namespace lorverel.util
{
    /// <summary>
    /// 待处理的线上订单(外卖、第三方、店内/商城订单)：开启"自动接单"时，定时(120 秒)和收到推送时
    /// 查出待接的单号(MAIL_NOTIFY)，一次确认接单(ORDER_DELIVERY_OP confirm)并打印小票。
    /// </summary>
    public static class WaitDealOrderUtils
    {
        /// <summary>
        /// 自动接单。title 是提示里的订单类别(外送订单、店内订单、线上商城订单)，
        /// type 是外卖渠道(ws 自配送、mt 美团、elm 饿了么)，msgid 是推送消息号，只用于日志。
        /// </summary>
        public static void AutoAcceptOrder(string title = "", string type = "", string msgid = "")
        {
            // Offline tills and shops without auto-accept return before any request, so nothing is
            // queried, confirmed or printed.
            if (Global.sOfflineMode) return;
            if (!GlobalSetting.Get().ThirdPartySetting.IsAutoAcceptOrder) return;

            var parmas = new ParamsMap();
            parmas.Put("app", "retail");
            parmas.Put("from", "retail"); //门店
            HttpRequester.Post<WaitDealOrderNotifyResult>(ApiClient.MAIL_NOTIFY, parmas, notify =>
            {
                if (!notify.IsSucceed()) return;
                // Joins the delivery and dine-in number strings with commas and skips null or
                // empty ones: "A1" and "D1" give "A1,D1", while "A1" alone gives "A1" with no
                // trailing comma.
                var nos = new[] { notify.order_delivery_nos, notify.order_dinner_nos }
                    .Where(no => !string.IsNullOrEmpty(no));
                var ids = string.Join(",", nos);
                // 没有待接的订单
                if (ids.IsEmpty()) return;
                LogHelper.Info($"自动接单{title}：{ids}，渠道：{type}，消息：{msgid}");
                // All waiting numbers are confirmed in a single request rather than one by one.
                var map = new ParamsMap().Put("no", ids).Put("op", "confirm");
                HttpRequester.Post<OneClickToOrderResult>(ApiClient.ORDER_DELIVERY_OP, map, data =>
                {
                    if (!data.IsSucceed())
                    {
                        LogHelper.Warn("自动接单失败：" + data.errmsg);
                        return;
                    }
                    // count tallies the receipts printed from the returned details, not the
                    // numbers that were sent, and it alone decides whether the toast appears.
                    var count = 0;
                    // 店内订单在本地排版，外卖和第三方订单由服务端给出打印行
                    if (data.dinner_detail != null)
                    {
                        foreach (var dinner in data.dinner_detail)
                        {
                            // false marks this as a first print, not a reprint.
                            PrintManager.Get().PrintPrintData(InStoreOrderFormat.PrintFormat(dinner), false);
                            count++;
                        }
                    }
                    var deliveryAll = new List<ThirdOrDelivery>();
                    if (data.delivery_detail != null) deliveryAll.AddRange(data.delivery_detail);
                    // Delivery details print before third-party ones; a null list from the server
                    // is simply skipped.
                    if (data.third_detail != null) deliveryAll.AddRange(data.third_detail);
                    foreach (var delivery in deliveryAll)
                    {
                        Print(delivery.print_data, false);
                        count++;
                    }
                    // There is no toast when nothing was printed. For example, two receipts with
                    // title 店内订单 give 已自动接单2笔店内订单, and an empty title adds nothing.
                    if (count > 0)
                        Toast.InfoGlobal("已自动接单" + count + "笔" + (title.IsEmpty() ? "" : title), 3);
                }, err =>
                {
                    LogHelper.Warn("自动接单失败：" + err);
                });
            }, err =>
            {
                LogHelper.Warn("查询待接订单失败：" + err);
            });
        }

        /// <summary>
        /// 打印服务端给出的订单打印行(每行一条打印指令)
        /// </summary>
        public static void Print(List<List<string>> printData, bool isReprint)
        {
            // Null or empty print data returns at once, so nothing is sent to the printer.
            if (printData == null || printData.Count == 0) return;
            // Null rows are dropped and each row list is turned into a string array, the form
            // PrintPrintData takes.
            var rows = printData.Where(row => row != null).Select(row => row.ToArray()).ToList();
            PrintManager.Get().PrintPrintData(rows, isReprint);
        }
    }
}
