// Stand-in for lorverel's cloud backend: reports and hand-over computed from the kept orders, refunds and
// recharges, and the payment gateway (scan pay, query, refund, QR login).
using System.Globalization;
using System.Text.Json.Nodes;
using static StubServer.Store;

namespace StubServer;

public sealed partial class Api {
    /// <summary>Items in the asked range: a "between" in _search, start_date/end_date, start_time/end_time or date; default today.</summary>
    IEnumerable<JsonObject> InRange(Req r, IEnumerable<JsonObject> items, string timeKey = "finish_time") => Within(Range(r), items, timeKey);

    static IEnumerable<JsonObject> Within((string from, string to) range, IEnumerable<JsonObject> items, string timeKey = "finish_time") =>
        items.Where(o => string.CompareOrdinal(S(o[timeKey]), range.from) >= 0 && string.CompareOrdinal(S(o[timeKey]), range.to) <= 0);

    static (string from, string to) Range(Req r) {
        var between = (r.Json("_search") as JsonArray)?.OfType<JsonArray>()
            .Where(c => c.Count >= 3 && S(c[1]) == "between").Select(c => S(c[2]).Split(',')).FirstOrDefault(p => p.Length == 2);
        var from = between?[0] ?? new[] { "start_date", "start_time", "begin_time", "date" }.Select(k => r[k]).FirstOrDefault(v => v != "");
        var to = between?[1] ?? new[] { "end_date", "end_time", "date" }.Select(k => r[k]).FirstOrDefault(v => v != "");
        from ??= DateTime.Now.ToString("yyyy-MM-dd");
        to ??= from;
        if (to.Length == 10) to += " 23:59:59";
        return (from, to);
    }

    /// <summary>The period before the asked one, for a rate: the day, week or month before (type day, yesterday, week,
    /// month), else as many days just before.</summary>
    static (string from, string to) Before((string from, string to) range, string type) {
        DateTime from = DateTime.Parse(range.from, CultureInfo.InvariantCulture), to = DateTime.Parse(range.to, CultureInfo.InvariantCulture);
        var days = (to.Date - from.Date).Days + 1;
        DateTime Back(DateTime d) => type switch {
            "day" or "yesterday" => d.AddDays(-1), "week" => d.AddDays(-7), "month" => d.AddMonths(-1), _ => d.AddDays(-days)
        };
        return (Back(from).ToString("yyyy-MM-dd HH:mm:ss"), Back(to).ToString("yyyy-MM-dd HH:mm:ss"));
    }

    /// <summary>The change against the period before, as a fraction (0.50 = half as much again); 0.00 when there was nothing before.</summary>
    static string Rate(decimal now, decimal before) => before == 0 ? "0.00" : M((now - before) / before);

    // shopping-card recharges (seed "card_recharges": card_no, price paid, create_time)
    IEnumerable<JsonObject> CardRecharges => st.A("card_recharges").OfType<JsonObject>();

    /// <summary>Takings by payment name: sale, refund and net.</summary>
    Dictionary<string, (decimal sale, decimal refund, int saleNum, int refundNum)> ByPay(IEnumerable<JsonObject> orders) {
        var map = new Dictionary<string, (decimal sale, decimal refund, int saleNum, int refundNum)>();
        foreach (var o in orders) {
            foreach (var p in PayLines(o).Where(IsPayment)) {
                var v = map.GetValueOrDefault(S(p["name"]));
                var refund = D(p["refund_price"]);
                map[S(p["name"])] = (v.sale + D(p["price"]), v.refund + refund, v.saleNum + 1, v.refundNum + (refund > 0 ? 1 : 0));
            }
            foreach (var p in (o["refund_pays"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) {
                var v = map.GetValueOrDefault(S(p["name"]));
                map[S(p["name"])] = (v.sale, v.refund + D(p["price"]), v.saleNum, v.refundNum + 1);
            }
        }
        return map;
    }

    static decimal Real(JsonObject o) => D(o["price"]) - D(o["refund_price"]);

    JsonObject Handover(JsonObject staff) {
        var sid = S(staff["id"]);
        var last = st.Handovers.LastOrDefault(h => S(h["staff_id"]) == sid && S(h["status"]) == "已交班");
        var begin = S(last?["end_time"]) is { Length: > 0 } b ? b : DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");
        var end = Now();
        var orders = st.Orders.Where(o => S(o["staff_id"]) == sid && string.CompareOrdinal(S(o["finish_time"]), begin) > 0).ToList();
        var pays = ByPay(orders);
        var recharge = st.Recharges.Values.Where(x => S(x["status"]) != "PAYING" && string.CompareOrdinal(S(x["create_time"]), begin) > 0).Sum(x => D(x["real_price"]) - D(x["refunded"]));
        var cardRecharge = CardRecharges.Where(x => string.CompareOrdinal(S(x["create_time"]), begin) > 0).Sum(x => D(x["price"]));
        var id = (++st.HandoverSeq).ToString(); // never reused, also when an unfinished report is replaced
        decimal original = orders.Sum(o => D(o["original_price"])), real = orders.Sum(Real);
        var refundCount = orders.Count(o => D(o["refund_price"]) > 0);
        decimal Pay(string name) => pays.Where(p => p.Key.Contains(name)).Sum(p => p.Value.sale - p.Value.refund);
        var h = new JsonObject {
            ["id"] = id, ["report_no"] = st.NextNo("HO"), ["report_id"] = id,
            ["company_id"] = S(st.Shop["company_id"]), ["shop_id"] = S(st.Shop["id"]), ["staff_id"] = sid, ["staff_name"] = S(staff["name"]),
            ["staff"] = S(staff["name"]), ["begin_time"] = begin, ["end_time"] = end, ["create_time"] = end, ["status"] = "未交班",
            ["num"] = orders.Count.ToString(), ["sale_num"] = orders.Count.ToString(), ["refund_num"] = refundCount.ToString(),
            ["original_price"] = M(original), ["sale_price"] = M(orders.Sum(o => D(o["price"]))), ["refund_price"] = M(orders.Sum(o => D(o["refund_price"]))),
            ["price"] = M(real), ["real_get"] = M(real + recharge), ["real_cash"] = M(Pay("现金")), ["cash_pay"] = M(Pay("现金")),
            ["wechat_pay"] = M(Pay("微信")), ["alipy_pay"] = M(Pay("支付宝")), ["balance_pay"] = M(Pay("余额")), ["bankcard_pay"] = M(Pay("银联")),
            ["card_price"] = M(Pay("购物卡")), ["custom_pay"] = M(Pay("自定义")), ["vip_recharge"] = M(recharge), ["card_recharge"] = M(cardRecharge),
            ["sn"] = "", ["remark"] = "", ["detail"] = "",
            ["stat"] = new JsonObject { ["original_price"] = M(original), ["discount"] = M(original - orders.Sum(o => D(o["price"]))), ["order_count"] = orders.Count.ToString() },
            ["stat_list"] = Arr(pays.Select(p => new JsonObject {
                ["name"] = p.Key, ["price"] = M(p.Value.sale - p.Value.refund), ["tmp_price"] = M(p.Value.sale), ["order_count"] = p.Value.saleNum.ToString(),
                ["people"] = p.Value.saleNum.ToString(), ["original_price"] = M(p.Value.sale), ["pay_price"] = M(p.Value.sale - p.Value.refund) })),
            ["pay_list"] = Arr(pays.Select(p => new JsonObject {
                ["name"] = p.Key, ["real_get"] = M(p.Value.sale - p.Value.refund), ["sale_price"] = M(p.Value.sale), ["refund_price"] = M(p.Value.refund),
                ["sale_num"] = p.Value.saleNum.ToString(), ["refund_num"] = p.Value.refundNum.ToString() }))
        };
        var print = new JsonArray(
            new JsonArray("交班人", S(staff["name"])), new JsonArray("开始时间", begin), new JsonArray("结束时间", end),
            new JsonArray("订单数", orders.Count.ToString()), new JsonArray("应收金额", M(original)), new JsonArray("实收金额", M(real)),
            new JsonArray("退款金额", S(h["refund_price"])), new JsonArray("会员充值", M(recharge)));
        foreach (var p in pays) print.Add(new JsonArray(p.Key, M(p.Value.sale - p.Value.refund)));
        h["print_data"] = print;
        return h;
    }

    void MapReports() {
        Wwj("handOverReport", r => {
            var staff = CurStaff(r) ?? throw new ApiError("请先登录", "401");
            var h = Handover(staff);
            st.Handovers.RemoveAll(x => S(x["staff_id"]) == S(staff["id"]) && S(x["status"]) == "未交班");
            st.Handovers.Add(h);
            return W((JsonObject)h.DeepClone());
        });
        Tp5("Report/handoverHistoryList", r => {
            var done = st.Handovers.Where(h => S(h["status"]) == "已交班").Reverse().Select(h => {
                var o = (JsonObject)h.DeepClone();
                o["print_data"] = h["print_data"]?.ToJsonString();
                return (JsonNode)o;
            });
            return T(new JsonObject { ["list"] = Page(done, r), ["staff_list"] = Arr(st.Staff.OfType<JsonObject>().Select(StaffOut)) });
        });
        Tp5("Report/handoverReportDetail", r => {
            var h = st.Handovers.FirstOrDefault(x => S(x["id"]) == r.Need("id", "id")) ?? throw new ApiError("交班记录不存在");
            var o = (JsonObject)h.DeepClone();
            o["print_data"] = h["print_data"]?.ToJsonString();
            return T(o);
        });
        Tp5("HeadQuarterReport/getOrderList", r => {
            // sales and refunds (the gateway's own refund records aside) by time, the newest first; PipeliningFragment filters the
            // kind by type 点单 / 退货 / 收款 (rows 销售单 / 退货单 / 收款) and the pay method by name, which matches
            // each of a row's pay methods
            var conds = (r.Json("_search") as JsonArray ?? new JsonArray()).OfType<JsonArray>().ToList();
            string Cond(string field) => S(conds.FirstOrDefault(c => c.Count >= 3 && S(c[0]) == field)?[2]);
            var type = Cond("type") switch { "点单" => "销售单", "退货" => "退货单", var t => t };
            var payName = Cond("name");
            r.F["_search"] = new JsonArray(conds.Where(c => S(c[0]) is not ("type" or "name")).Select(c => c.DeepClone()).ToArray()).ToJsonString();
            var all = st.Orders.Select(o => (time: S(o["finish_time"]), row: OrderRow(o)))
                .Concat(st.Refunds.Where(x => S(x["kind"]) != "通道退款").Select(x => (time: S(x["create_time"]), row: RefundRow(x))))
                .OrderBy(x => x.time, StringComparer.Ordinal).Select(x => x.row);
            var rows = Search(all, r)
                .Where(x => type == "" || S(x["type"]) == type)
                .Where(x => payName == "" || S(x["name"]).Split(',').Contains(payName)).ToList();
            return T(new JsonObject {
                ["list"] = Page(Enumerable.Reverse(rows), r),
                ["staff_list"] = Arr(st.Staff.OfType<JsonObject>().Select(StaffOut)),
                ["pay_method_list"] = new JsonObject(((JsonArray)st.Seed["shop_conf"]["pay_method_list"]).Select(p => KeyValuePair.Create(S(p), (JsonNode)S(p)))),
                ["stat"] = new JsonArray(
                    new JsonObject { ["name"] = "订单数", ["value"] = rows.Count.ToString() },
                    new JsonObject { ["name"] = "销售额", ["value"] = M(rows.Where(x => S(x["type"]) != "退货单").Sum(x => D(x["price"]))) },
                    new JsonObject { ["name"] = "退款额", ["value"] = M(rows.Sum(x => D(x["refund_price"]))) })
            });
        });
        Tp5("Report/backendOrderStat", r => {
            var orders = InRange(r, st.Orders).ToList();
            decimal real = orders.Sum(Real), original = orders.Sum(o => D(o["original_price"]));
            var profit = orders.SelectMany(o => Lines(o)).Sum(l => (Unit(l) - D(st.Product(S(l["proid"]))?["cost_price"])) * (Qty(l) - D(l["refund_num"])));
            var rec = InRange(r, st.Recharges.Values.Where(x => S(x["status"]) == "SUCCESS"), "create_time").Sum(x => D(x["real_price"]));
            // the rates compare with the period before (ShopSurveyFragment shows them as 较昨日 / 较上周 / 较上月)
            var before = Before(Range(r), r["type"]);
            var prev = Within(before, st.Orders).ToList();
            decimal prevReal = prev.Sum(Real), prevOriginal = prev.Sum(o => D(o["original_price"]));
            int members = InRange(r, st.Members.OfType<JsonObject>(), "create_time").Count(), prevMembers = Within(before, st.Members.OfType<JsonObject>(), "create_time").Count();
            return T(new JsonObject {
                ["original_price"] = M(original), ["real_price"] = M(real), ["count"] = orders.Count.ToString(),
                ["per_price"] = M(orders.Count == 0 ? 0 : real / orders.Count), ["product_profit"] = M(profit),
                ["product_profit_rate"] = real == 0 ? "0" : M(profit * 100 / real), ["new_member_count"] = members.ToString(), ["new_member_count_rate"] = Rate(members, prevMembers),
                ["original_price_inc_rate"] = Rate(original, prevOriginal), ["real_price_rate"] = Rate(real, prevReal), ["count_inc_rate"] = Rate(orders.Count, prev.Count),
                ["per_price_inc_rate"] = Rate(orders.Count == 0 ? 0 : real / orders.Count, prev.Count == 0 ? 0 : prevReal / prev.Count),
                ["vip_recharge_amount"] = M(rec), ["shoppingcard_recharge_amount"] = M(InRange(r, CardRecharges, "create_time").Sum(x => D(x["price"])))
            });
        });
        // members made by editVipInfo and cards, each by its create_time, in the asked range
        Tp5("Report/vipAndCardSummary", r => T(new JsonObject {
            ["total_member_count"] = st.Members.Count.ToString(), ["total_shoppingcard_count"] = st.Cards.Count.ToString(),
            ["new_member_count"] = InRange(r, st.Members.OfType<JsonObject>(), "create_time").Count().ToString(),
            ["new_card_count"] = InRange(r, st.Cards.OfType<JsonObject>(), "create_time").Count().ToString(),
            ["shoppingcard_recharge_amount"] = M(InRange(r, CardRecharges, "create_time").Sum(x => D(x["price"]))),
            ["vip_recharge_amount"] = M(InRange(r, st.Recharges.Values.Where(x => S(x["status"]) == "SUCCESS"), "create_time").Sum(x => D(x["real_price"])))
        }));
        Tp5("HeadQuarterReport/getVipAndShopcard", r => {
            var pays = ByPay(InRange(r, st.Orders));
            return T(new JsonObject {
                ["vip_wallet"] = M(st.Members.Sum(m => D(m["cash_balance"]) + D(m["present_wallet"]))),
                ["vip_recharge_amount"] = M(InRange(r, st.Recharges.Values.Where(x => S(x["status"]) == "SUCCESS"), "create_time").Sum(x => D(x["real_price"]))),
                ["vip_consume_amount"] = M(pays.Where(p => p.Key.Contains("余额")).Sum(p => p.Value.sale - p.Value.refund)),
                ["shopping_card_wallet"] = M(st.Cards.Sum(c => D(c["price"]) + D(c["handsel_price"]))),
                ["shopping_card_recharge_amount"] = M(InRange(r, CardRecharges, "create_time").Sum(x => D(x["price"]))),
                ["shopping_card_consume_amount"] = M(pays.Where(p => p.Key.Contains("购物卡")).Sum(p => p.Value.sale - p.Value.refund))
            });
        });
        Tp5("Report/pieStat", r => {
            var orders = InRange(r, st.Orders).ToList();
            var info = new JsonObject();
            foreach (var p in ByPay(orders)) info[p.Key] = (double)(p.Value.sale - p.Value.refund);
            return T(new JsonObject { ["original_price"] = M(orders.Sum(o => D(o["original_price"]))), ["count"] = orders.Count.ToString(), ["payInfo"] = info });
        });
        Tp5("Report/orderStatByHourNew", r => {
            // the hours of one day with sales (new_date "yyyy-MM-dd HH:00:00"), or the days of a longer range ("yyyy-MM-dd")
            var range = Range(r);
            var oneDay = range.from.Split(' ')[0] == range.to.Split(' ')[0];
            var orders = InRange(r, st.Orders).Where(o => S(o["finish_time"]).Length >= 13).ToList();
            return T(Arr(orders.GroupBy(o => oneDay ? S(o["finish_time"])[..13] + ":00:00" : S(o["finish_time"])[..10])
                .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new JsonObject {
                    ["new_date"] = g.Key, ["name"] = "销售额",
                    ["value"] = M(g.Sum(o => r["item"] == "original_price" ? D(o["original_price"]) : Real(o)))
                })));
        });
        Tp5("Report/storePaySummary", r => T(Arr(ByPay(InRange(r, st.Orders)).Select(p => new JsonObject {
            ["name"] = p.Key, ["real_get"] = M(p.Value.sale - p.Value.refund), ["sale_price"] = M(p.Value.sale), ["refund_price"] = M(p.Value.refund),
            ["pay_fee"] = M(p.Key.Contains("微信") || p.Key.Contains("支付宝") ? p.Value.sale * 0.006m : 0), ["return_fee"] = "0.00", ["fee"] = "0.00"
        }))));
    }

    // ---------------- payment gateway ----------------
    static JsonObject G(JsonObject resp) {
        resp["bizCode"] ??= "0000";
        resp["bizMsg"] ??= "成功";
        return new JsonObject { ["code"] = "0000", ["msg"] = "成功", ["signType"] = "MD5", ["sign"] = "", ["reqId"] = "", ["respData"] = resp };
    }

    static string PayType(string method) => method switch { "支付宝支付" => "01", "微信支付" => "02", "银联支付" => "03", _ => "04" };

    void MapGateway() {
        routes["/order/reverseScan"] = r => {
            var orderNo = r.Need("orderNo", "orderNo");
            if (st.Pays.ContainsKey(orderNo)) throw new ApiError("订单号重复");
            var pay = ScanPay(r.Need("payCode", "付款码"), orderNo, r.Dec("amt"), "GW");
            st.Pays.Remove(S(pay["pay_no"]));
            pay["pay_no"] = orderNo;
            pay["kind"] = "gateway";
            st.Pays[orderNo] = pay;
            return G(new JsonObject { ["mno"] = r["mno"], ["orderNo"] = orderNo, ["tranSts"] = "PAYING", ["payType"] = PayType(S(pay["pay_method"])), ["scene"] = "1" });
        };
        routes["/query/tradeQuery"] = r => {
            var no = r.Need("orderNo", "orderNo");
            var refund = st.Refunds.FirstOrDefault(x => S(x["gateway_no"]) == no);
            if (refund != null)
                return G(new JsonObject { ["mno"] = r["mno"], ["orderNo"] = no, ["amt"] = S(refund["price"]), ["orderType"] = "2", ["tranSts"] = "REFUNDSUC", ["refundNo"] = no });
            var pay = Pay(no);
            if (S(pay["status"]) == "PAYING") { pay["status"] = "SUCCESS"; pay["pay_time"] = Now(); }
            return G(new JsonObject {
                ["mno"] = r["mno"], ["orderNo"] = no, ["amt"] = S(pay["price"]), ["payType"] = PayType(S(pay["pay_method"])),
                ["payWay"] = S(pay["pay_method"]) == "支付宝支付" ? "ALI_CODE" : "WX_CODE", ["orderType"] = "1", ["scene"] = "1",
                ["tranSts"] = S(pay["status"]) switch { "CLOSED" => "CLOSED", "REFUNDED" => "REFUNDED", var s => s },
                ["transactionId"] = S(pay["first_no"]), ["refundNo"] = S(pay["first_no"]),
                ["payTimeStr"] = DateTime.Now.ToString("yyyyMMddHHmmss"), ["createTimeStr"] = DateTime.Parse(S(pay["create_time"])).ToString("yyyyMMddHHmmss")
            });
        };
        routes["/order/refund"] = r => {
            var pay = Pay(r.Need("origOrderNo", "原订单号"));
            var amt = r.Dec("amt");
            if (S(pay["status"]) is not ("SUCCESS" or "REFUNDED")) throw new ApiError("原交易未成功，不能退款");
            if (amt <= 0 || D(pay["refunded"]) + amt > D(pay["price"])) throw new ApiError("退款金额超过可退金额");
            pay["refunded"] = M(D(pay["refunded"]) + amt);
            if (D(pay["refunded"]) >= D(pay["price"])) pay["status"] = "REFUNDED";
            if (S(pay["kind"]) == "gateway" && st.Recharges.Values.FirstOrDefault(x => S(x["pay_no"]) == S(pay["pay_no"])) is { } rec)
                rec["refunded"] = M(D(rec["refunded"]) + amt);
            st.Refunds.Add(new JsonObject { ["refund_no"] = r["orderNo"], ["gateway_no"] = r["orderNo"], ["no"] = S(pay["order_no"]), ["kind"] = "通道退款", ["price"] = M(amt), ["create_time"] = Now() });
            return G(new JsonObject { ["mno"] = r["mno"], ["orderNo"] = r["orderNo"], ["origOrderNo"] = S(pay["pay_no"]), ["amt"] = M(amt), ["tranSts"] = "REFUNDSUC" });
        };
        routes["/api/ttSaas/getQrCodeUrl"] = r => {
            var id = Guid.NewGuid().ToString("N");
            st.QrCodes[id] = new JsonObject { ["status"] = "01", ["deviceSn"] = r["deviceSn"], ["create_time"] = Now() };
            return new JsonObject { ["code"] = "200", ["msg"] = "成功", ["data"] = new JsonObject { ["qrcodeUrl"] = r.BaseUrl + "/qr/" + id } };
        };
        routes["/api/ttSaas/queryQrcodeStatus"] = r => {
            var id = r.Need("qrcodeUrl", "qrcodeUrl").Split('/').Last();
            var qr = st.QrCodes.GetValueOrDefault(id);
            var status = qr == null ? "03" : S(qr["status"]);
            var staff = status == "00" ? st.StaffBy(S(qr["phone"])) : null;
            return new JsonObject { ["code"] = "200", ["msg"] = "成功", ["data"] = new JsonObject {
                ["qrcodeStatus"] = status, ["mno"] = staff == null ? "" : "M" + S(st.Shop["id"]), ["merchantName"] = S(st.Shop["name"]),
                ["userId"] = S(staff?["id"]), ["roleType"] = "1", ["roleName"] = S(staff?["name"]), ["refundAuth"] = "1", ["phone"] = S(staff?["tel"]),
                ["terminalKey"] = staff == null ? "" : Md5(id), ["terminalNo"] = staff == null ? "" : "TQ" + S(st.Shop["id"]) } };
        };
    }
}
