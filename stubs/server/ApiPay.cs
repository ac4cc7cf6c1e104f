// Stand-in for lorverel's cloud backend: payments (wallet, scan code, debt, points, shopping cards), coupons,
// recharges, order sync, refunds, promotions, reports and hand-over, takeout lists, and the payment gateway.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static StubServer.Store;

namespace StubServer;

public sealed partial class Api {
    /// <summary>WeChat 10-15 + 16 digits, Alipay 25-30 + 14-22 digits, UnionPay 62 + 17 digits; else null.</summary>
    static string CodeKind(string code) =>
        Regex.IsMatch(code, @"^1[0-5]\d{16}$") ? "微信支付"
        : Regex.IsMatch(code, @"^(2[5-9]|30)\d{14,22}$") ? "支付宝支付"
        : Regex.IsMatch(code, @"^62\d{17}$") ? "银联支付" : null;

    JsonObject NewPay(string kind, string orderNo, decimal price, string method, string prefix) {
        var pay = new JsonObject {
            ["pay_no"] = st.NextNo(prefix), ["kind"] = kind, ["order_no"] = orderNo, ["price"] = M(price),
            ["pay_method"] = method, ["status"] = "SUCCESS", ["refunded"] = "0.00", ["create_time"] = Now()
        };
        st.Pays[S(pay["pay_no"])] = pay;
        return pay;
    }

    JsonObject ScanPay(string code, string orderNo, decimal price, string prefix) {
        var method = CodeKind(code) ?? throw new ApiError("付款码无效，请让顾客刷新付款码");
        if (price <= 0) throw new ApiError("支付金额必须大于0");
        if (st.Pays.Values.Any(p => S(p["auth_code"]) == code)) throw new ApiError("付款码已使用，请让顾客刷新付款码");
        var pay = NewPay("scan", orderNo, price, method, prefix);
        pay["status"] = "PAYING";
        pay["auth_code"] = code;
        pay["first_no"] = st.NextNo("T");
        return pay;
    }

    JsonObject Pay(string payNo) =>
        st.Pays.TryGetValue(payNo ?? "", out var p) ? p : throw new ApiError("支付单不存在：" + payNo);

    static JsonObject MicroPayOut(JsonObject pay) => new() {
        ["pay_no"] = S(pay["pay_no"]), ["first_no"] = S(pay["first_no"]), ["pay_method"] = S(pay["pay_method"]),
        ["price"] = S(pay["price"]), ["openid"] = "", ["discount_price"] = "0.00",
        ["fee_info"] = new JsonObject { ["fee"] = M(D(pay["price"]) * 0.006m), ["fee_back_price"] = "0.00" }
    };

    void Wallet(JsonObject m, decimal delta, decimal presentDelta = 0) {
        var cash = D(m["cash_balance"]) + delta - presentDelta;
        var present = D(m["present_wallet"]) + presentDelta;
        m["cash_balance"] = M(cash);
        m["present_wallet"] = M(present);
        m["wallet"] = M(cash + present);
    }

    /// <summary>Gives back what a payment took, up to amount (all when null); returns what was undone.</summary>
    decimal UndoPay(JsonObject pay, decimal? amount = null) {
        var left = D(pay["price"]) - D(pay["refunded"]);
        var back = Math.Min(left, amount ?? left);
        if (back <= 0) return 0;
        switch (S(pay["kind"])) {
            case "wallet": {
                var m = st.Member(S(pay["vip_no"]));
                var present = Math.Min(back, D(pay["present_part"]) - D(pay["present_back"]));
                pay["present_back"] = M(D(pay["present_back"]) + present);
                if (m != null) Wallet(m, back, present);
                break;
            }
            case "debt": {
                var m = st.Member(S(pay["vip_no"]));
                if (m != null) m["debt"] = M(D(m["debt"]) - back);
                break;
            }
            case "bonus": {
                var m = st.Member(S(pay["vip_no"]));
                var bonus = Math.Round(D(pay["bonus"]) * back / D(pay["price"]));
                if (m != null) m["bonus"] = D(m["bonus"]) + bonus;
                break;
            }
            case "card": {
                var rest = back;
                foreach (var item in (pay["cards"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) {
                    var card = st.Card(S(item["card_no"]));
                    foreach (var k in new[] { "price", "handsel_price" }) {
                        var give = Math.Min(rest, D(item[k]) - D(item[k + "_back"]));
                        if (give <= 0 || card == null) continue;
                        item[k + "_back"] = M(D(item[k + "_back"]) + give);
                        card[k] = M(D(card[k]) + give);
                        rest -= give;
                    }
                }
                break;
            }
        }
        pay["refunded"] = M(D(pay["refunded"]) + back);
        if (D(pay["refunded"]) >= D(pay["price"])) pay["status"] = "REFUNDED";
        return back;
    }

    void MapPay() {
        Wwj("offlinePay", r => {
            var price = r.Dec("price");
            if (r["auth_code"] != "") {
                // scan the customer's code: recorded as paying, the query finds it paid
                var pay = ScanPay(r["auth_code"], r["no"], price, "SP");
                pay["pro_list"] = r.Json("pro_list");
                var res = MicroPayOut(pay);
                res["errcode"] = "NEED_QUERY";
                res["errmsg"] = "用户正在支付...";
                return res;
            }
            // member wallet: cash part first, then the present part
            var m = st.Member(r.Need("card_no", "会员卡号")) ?? throw new ApiError("会员不存在");
            if (price <= 0) throw new ApiError("支付金额必须大于0");
            var cash = D(m["cash_balance"]);
            var present = D(m["present_wallet"]);
            if (cash + present < price) throw new ApiError("余额不足，当前余额：" + M(cash + present));
            var fromPresent = Math.Max(0, price - cash);
            var wp = NewPay("wallet", r["order_no"], price, "余额支付", "WP");
            wp["vip_no"] = S(m["vip_no"]);
            wp["present_part"] = M(fromPresent);
            Wallet(m, -price, -fromPresent);
            return W(new JsonObject { ["pay_no"] = S(wp["pay_no"]), ["price"] = M(price), ["pay_method"] = "余额支付", ["balance"] = S(m["wallet"]) });
        });
        Wwj("offlineQuery", r => {
            var pay = Pay(r.Need("pay_no", "支付单号"));
            if (S(pay["status"]) == "CLOSED") throw new ApiError("交易已撤销");
            if (S(pay["status"]) == "PAYING") { pay["status"] = "SUCCESS"; pay["pay_time"] = Now(); }
            return W(MicroPayOut(pay));
        });
        Wwj("cancelOrder", r => {
            var pay = Pay(r.Need("pay_no", "支付单号"));
            if (S(pay["status"]) is "SUCCESS" or "REFUNDED")
                return W(new JsonObject { ["status"] = "支付成功", ["server_info"] = "", ["data"] = MicroPayOut(pay) });
            pay["status"] = "CLOSED";
            return W(new JsonObject { ["status"] = "已撤销", ["server_info"] = "", ["data"] = null });
        });
        Wwj("orderHangup", r => {
            var m = st.Member(r.Need("vip_no", "会员")) ?? throw new ApiError("会员不存在");
            var price = r.Dec("price");
            if (price <= 0) throw new ApiError("挂账金额必须大于0");
            var pay = NewPay("debt", r["no"], price, "会员挂账", "DP");
            pay["vip_no"] = S(m["vip_no"]);
            m["debt"] = M(D(m["debt"]) + price);
            return W(new JsonObject { ["pay_no"] = S(pay["pay_no"]) });
        });
        Wwj("updateBonus", r => {
            var m = st.Member(r.Need("card_no", "会员卡号")) ?? throw new ApiError("会员不存在");
            var num = r.Dec("bonus_num"); // a change: FinalPayTask sends minus the points it deducts
            if (D(m["bonus"]) + num < 0) throw new ApiError("积分不足");
            m["bonus"] = D(m["bonus"]) + num;
            return W(new JsonObject { ["bonus"] = S(m["bonus"]), ["wallet"] = M(D(m["cash_balance"]) + D(m["present_wallet"])) });
        });
        Tp5("shoppingCard/getCardById", r => {
            var card = st.Card(r.Need("id", "卡号"));
            return T(card == null ? null : CardOut(card));
        });
        Tp5("shoppingCard/shoppingCardPay", r => {
            var items = (r.Json("card_info") as JsonArray ?? throw new ApiError("购物卡信息不能为空")).OfType<JsonObject>().ToList();
            foreach (var it in items) {
                var card = st.Card(S(it["card_no"])) ?? throw new ApiError("购物卡不存在：" + S(it["card_no"]));
                if (S(card["status"]) != "正常") throw new ApiError("购物卡不可用：" + S(card["status"]));
                if (string.CompareOrdinal(S(card["end_time"]), DateTime.Now.ToString("yyyy-MM-dd")) < 0) throw new ApiError("购物卡已过期");
                if (D(card["price"]) < D(it["price"]) || D(card["handsel_price"]) < D(it["handsel_price"]))
                    throw new ApiError("购物卡余额不足：" + S(card["no"]));
            }
            var total = items.Sum(it => D(it["price"]) + D(it["handsel_price"]));
            var pay = NewPay("card", r["no"], total, "购物卡", "CP");
            pay["cards"] = new JsonArray();
            foreach (var it in items) {
                var card = st.Card(S(it["card_no"]));
                card["price"] = M(D(card["price"]) - D(it["price"]));
                card["handsel_price"] = M(D(card["handsel_price"]) - D(it["handsel_price"]));
                ((JsonArray)pay["cards"]).Add(new JsonObject { ["card_no"] = S(card["no"]), ["price"] = M(D(it["price"])), ["handsel_price"] = M(D(it["handsel_price"])) });
            }
            return T(new JsonObject { ["no"] = S(pay["pay_no"]), ["info"] = Arr(items.Select(it => CardOut(st.Card(S(it["card_no"]))))) });
        });
        Tp5("shoppingCard/refundCard", r => { UndoPay(Pay(r.Need("no", "支付单号"))); return W(); });
        Wwj("walletPayRefund", r => { UndoPay(Pay(r.Need("pay_no", "支付单号"))); return W(); });
        Lor("Vip/Vip/createBonusPay", r => {
            var m = st.Member(r.Need("vipNo", "会员")) ?? throw new ApiError("会员不存在");
            var price = r.Dec("price");
            var bonus = Math.Ceiling(price * D(st.Seed["bonus_rate"]));
            if (price <= 0) throw new ApiError("抵扣金额必须大于0");
            if (D(m["bonus"]) < bonus) throw new ApiError("积分不足，需要" + bonus + "积分");
            var no = st.NextNo("BP");
            st.BonusOrders[no] = new JsonObject {
                ["no"] = no, ["order_no"] = r["orderNo"], ["vip_no"] = S(m["vip_no"]), ["shop_id"] = r["shopId"], ["price"] = M(price),
                ["bonus"] = bonus.ToString(), ["left_amount"] = S(m["bonus"]), ["status"] = "待支付", ["create_time"] = Now()
            };
            return L(new JsonObject { ["no"] = no });
        });
        Lor("Vip/Vip/bonusPay", r => {
            var order = st.BonusOrders.GetValueOrDefault(r.Need("no", "单号")) ?? throw new ApiError("积分支付单不存在");
            if (S(order["status"]) != "待支付") throw new ApiError("积分支付单已" + S(order["status"]));
            var m = st.Member(S(order["vip_no"]));
            if (D(m["bonus"]) < D(order["bonus"])) throw new ApiError("积分不足");
            m["bonus"] = D(m["bonus"]) - D(order["bonus"]);
            order["status"] = "已支付";
            order["left_amount"] = S(m["bonus"]);
            var pay = NewPay("bonus", S(order["order_no"]), D(order["price"]), "积分支付", "BN");
            st.Pays.Remove(S(pay["pay_no"]));
            pay["pay_no"] = S(order["no"]);
            st.Pays[S(order["no"])] = pay;
            pay["vip_no"] = S(m["vip_no"]);
            pay["bonus"] = S(order["bonus"]);
            return L(C(order));
        });
        Lor("Vip/Vip/bonusRefund", r => {
            var pay = Pay(r.Need("no", "单号"));
            UndoPay(pay);
            if (st.BonusOrders.GetValueOrDefault(S(pay["pay_no"])) is { } o) o["status"] = "已退款";
            return L(MemberOut(st.Member(S(pay["vip_no"]))));
        });
        Lor("Pay/PayOrder/manualQueryPayOrder", r => {
            var no = r.Need("no", "单号");
            var pay = st.Pays.Values.LastOrDefault(p => S(p["first_no"]) == no || S(p["pay_no"]) == no || S(p["order_no"]) == no)
                      ?? throw new ApiError("未查询到支付单");
            var paid = S(pay["status"]) is "SUCCESS" or "REFUNDED";
            return L(new JsonObject { ["no"] = S(pay["pay_no"]), ["price"] = S(pay["price"]), ["pay_method"] = paid ? S(pay["pay_method"]) : "", ["auth_code"] = S(pay["auth_code"]) });
        });
        Tp5("Vip/vipPayResult", r => {
            // after a member's sale: one point a yuan paid
            var m = st.Member(r.Need("vip_no", "会员")) ?? throw new ApiError("会员不存在");
            var info = r.Json("pay_info_json") as JsonObject;
            var add = Math.Floor(D(info?["price"]));
            m["bonus"] = D(m["bonus"]) + add;
            return T(new JsonObject { ["update_bonus"] = add.ToString(), ["vip"] = MemberOut(m) });
        });

        // ---- coupons ----
        Tp5("CouponV2/getCouponByNoCptV2", r => T(Arr(st.Coupons.OfType<JsonObject>()
            .Where(c => S(c["ali_user_id"]) != "" && S(c["ali_user_id"]) == r["ali_user_id"] && S(c["status"]) == "未使用"))));
        Tp5("CouponV2/verifyCouponByNoCpt", r => T(Verify(r.Need("no", "券号"), r["order_no"])));
        Tp5("CouponV2/verifyCoupons", r => {
            var failed = new List<string>();
            foreach (var no in r.Need("no", "券号").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                try { Verify(no, r["orderNo"]); } catch (ApiError) { failed.Add(no); }
            }
            return T(string.Join(",", failed));
        });
        Tp5("CouponV2/getCouponByNoCpt", r => {
            var c = Coupon(r.Need("no", "券号"));
            if (r["pay_price"] != "" && r.Dec("pay_price") < D(c["limit"])) throw new ApiError("未满" + S(c["limit"]) + "元，不能使用该券");
            return T(C(c));
        });
        Tp5("H5CouponCenter/vipCouponList", r => T(Arr(st.Coupons.OfType<JsonObject>()
            .Where(c => S(c["vip_no"]) == r.Need("vip_no", "会员") && S(c["status"]) == "未使用"))));
        Tp5("CouponV2/registerCouponV2", r => {
            var list = new JsonArray();
            foreach (var no in r["noList"].Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                var c = new JsonObject { ["no"] = no, ["name"] = "满额返券", ["remark"] = "下次消费可用", ["url"] = "https://coupon.example/c/" + no, ["bottom_text"] = "凭券到店使用", ["vip_no"] = r["vip_no"], ["create_time"] = Now() };
                st.IssuedCoupons.Add(c);
                list.Add(C(c));
            }
            return T(new JsonObject { ["couponList"] = list });
        });
        Tp5("Coupon/prepareThirdCoupon", r => {
            var c = Find(st.A("third_coupons"), x => S(x["code"]) == r.Need("code", "券码")) ?? throw new ApiError("券码无效");
            if (S(c["status"]) == "已核销") throw new ApiError("该券已核销");
            return T(new JsonObject { ["coupon_id"] = S(c["code"]), ["type"] = "美团", ["verify_token"] = Md5(S(c["code"])), ["coupon_list"] = new JsonArray(C(c)), ["prolist"] = new JsonArray() });
        });
        Tp5("Coupon/verifyThirdCoupon", r => {
            var code = S((r.Json("coupon") as JsonObject)?["code"] ?? (r.Json("coupon") as JsonArray)?.FirstOrDefault()?["code"]);
            var c = Find(st.A("third_coupons"), x => S(x["code"]) == code) ?? throw new ApiError("券码无效");
            if (S(c["status"]) == "已核销") throw new ApiError("该券已核销");
            c["status"] = "已核销";
            c["verify_id"] = st.NextNo("V");
            return T(S(c["verify_id"]));
        });
        Tp5("Coupon/cancelVerify", r => {
            var c = st.Coupons.OfType<JsonObject>().Concat(st.A("third_coupons").OfType<JsonObject>())
                .FirstOrDefault(x => S(x["verify_id"]) == r["verify_id"] && r["verify_id"] != "") ?? throw new ApiError("核销记录不存在");
            c["status"] = "未使用";
            c.Remove("verify_id");
            return W();
        });

        // ---- recharge ----
        Wwj("recharge", r => {
            var m = st.Member(r.Need("card_no", "会员卡号")) ?? throw new ApiError("会员不存在");
            var credit = r.Dec("original_price");
            var detail = r.Json("pay_detail") as JsonObject ?? throw new ApiError("支付信息不能为空");
            var paid = D(detail["price"]);
            if (credit <= 0 || paid <= 0 || paid > credit) throw new ApiError("充值金额不正确");
            var no = st.NextNo("RC");
            var rec = new JsonObject {
                ["no"] = no, ["vip_no"] = S(m["vip_no"]), ["recharge_price"] = M(credit), ["real_price"] = M(paid),
                ["create_time"] = Now(), ["pay_method"] = S(detail["pay_method"]), ["status"] = "SUCCESS", ["refunded"] = "0.00"
            };
            st.Recharges[no] = rec;
            if (r["auth_code"] != "") {
                var pay = ScanPay(r["auth_code"], no, paid, "RP");
                rec["pay_no"] = S(pay["pay_no"]);
                rec["pay_method"] = S(pay["pay_method"]);
                rec["status"] = "PAYING";
                var res = RechargeOut(rec);
                res["errcode"] = "NEED_QUERY";
                res["errmsg"] = "用户正在支付...";
                return res;
            }
            Wallet(m, credit, credit - paid);
            return W(RechargeOut(rec));
        });
        Wwj("rechargePayQuery", r => {
            var rec = st.Recharges.GetValueOrDefault(r.Need("no", "单号")) ?? throw new ApiError("充值单不存在");
            if (S(rec["status"]) == "PAYING") {
                var pay = Pay(S(rec["pay_no"]));
                if (S(pay["status"]) == "CLOSED") throw new ApiError("交易已撤销");
                pay["status"] = "SUCCESS";
                rec["status"] = "SUCCESS";
                Wallet(st.Member(S(rec["vip_no"])), D(rec["recharge_price"]), D(rec["recharge_price"]) - D(rec["real_price"]));
            }
            return W(RechargeOut(rec));
        });
        Tp5("Vip/walletRecharge", r => {
            // wallet credit after the gateway took the money (pay_no of the gateway payment)
            var m = st.Member(r.Need("vip_no", "会员")) ?? throw new ApiError("会员不存在");
            var pay = Pay(r.Need("pay_no", "支付单号"));
            if (S(pay["status"]) != "SUCCESS") throw new ApiError("支付未完成");
            if (st.Recharges.Values.Any(x => S(x["pay_no"]) == S(pay["pay_no"]))) throw new ApiError("该支付单已充值");
            var credit = r["price"] != "" ? r.Dec("price") : D(pay["price"]);
            var no = st.NextNo("RC");
            var rec = st.Recharges[no] = new JsonObject {
                ["no"] = no, ["vip_no"] = S(m["vip_no"]), ["recharge_price"] = M(credit), ["real_price"] = S(pay["price"]), ["pay_no"] = S(pay["pay_no"]),
                ["create_time"] = Now(), ["pay_method"] = r["pay_method"] != "" ? r["pay_method"] : S(pay["pay_method"]), ["status"] = "SUCCESS", ["refunded"] = "0.00"
            };
            Wallet(m, credit, credit - D(pay["price"]));
            return T(new JsonObject { ["order_detail"] = RechargeOut(rec)["order_detail"]?.DeepClone() });
        });
        JsonNode RechargeRefund(Req r) {
            var rec = st.Recharges.GetValueOrDefault(r.Need("no", "充值单号")) ?? throw new ApiError("充值单不存在");
            if (S(rec["vip_no"]) != r["vip_no"] && r["vip_no"] != "") throw new ApiError("充值单不属于该会员");
            if (S(rec["status"]) != "SUCCESS") throw new ApiError("充值单不可退款");
            var m = st.Member(S(rec["vip_no"]));
            var back = r["wallet_price"] != "" ? r.Dec("wallet_price") : D(rec["recharge_price"]);
            var paidBack = r["price"] != "" ? r.Dec("price") : D(rec["real_price"]);
            if (D(m["cash_balance"]) + D(m["present_wallet"]) < back) throw new ApiError("会员余额不足，不能退款");
            Wallet(m, -back, -(back - paidBack));
            rec["status"] = "REFUNDED";
            rec["refunded"] = M(paidBack);
            if (S(rec["pay_no"]) != "" && st.Pays.TryGetValue(S(rec["pay_no"]), out var pay)) { pay["refunded"] = M(paidBack); pay["status"] = "REFUNDED"; }
            return W();
        }
        Wwj("vipRechargeRefund", RechargeRefund);
        Tp5("Vip/rechargeRefund", RechargeRefund);
    }

    JsonObject Coupon(string no) {
        var c = Find(st.Coupons, x => S(x["no"]) == no) ?? throw new ApiError("券不存在：" + no);
        if (S(c["status"]) != "未使用") throw new ApiError("该券" + S(c["status"]));
        return c;
    }

    JsonObject Verify(string no, string orderNo) {
        var c = Coupon(no);
        c["status"] = "已使用";
        c["order_no"] = orderNo;
        c["verify_id"] = st.NextNo("V");
        return new JsonObject { ["id"] = S(c["verify_id"]), ["no"] = no, ["price"] = S(c["price"]) };
    }

    static JsonObject CardOut(JsonObject c) {
        var o = (JsonObject)c.DeepClone();
        o.Remove("password");
        return o;
    }

    JsonObject RechargeOut(JsonObject rec) => W(new JsonObject {
        ["shop_name"] = S(st.Shop["name"]),
        ["order_detail"] = new JsonObject {
            ["no"] = S(rec["no"]), ["vip"] = MemberOut(st.Member(S(rec["vip_no"]))), ["recharge_price"] = S(rec["recharge_price"]),
            ["real_price"] = S(rec["real_price"]), ["create_time"] = S(rec["create_time"]),
            ["paydetail"] = new JsonArray(new JsonObject { ["pay_method"] = S(rec["pay_method"]), ["price"] = S(rec["real_price"]) })
        }
    });

    // ---------------- orders, refunds, promotions, takeout ----------------
    static IEnumerable<JsonObject> Lines(JsonObject order) =>
        (order["pro_list"] as JsonArray ?? order["prolist"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    static IEnumerable<JsonObject> PayLines(JsonObject order) =>
        (order["pay_list"] as JsonArray ?? order["paymethod_list"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    static bool IsPayment(JsonObject pay) => S(pay["type"]) is "" or "支付";
    static decimal Qty(JsonObject line) => D(line["num"] ?? line["amount"]);
    static decimal Unit(JsonObject l) => D(l["real_price"]) is var u && u > 0 ? u : D(l["price"]);
    static decimal LineTotal(JsonObject l) => D(l["total_price"]) is var t && t > 0 ? t : Unit(l) * Qty(l);

    void Stock(string proid, decimal delta) {
        if (st.Product(proid) is not { } p || S(p["type"]) == "") return;
        var stock = (D(p["curr_stock"]) + delta).ToString("0.###");
        p["curr_stock"] = stock;
        p["stock_sum"] = stock;
    }

    JsonObject OrderOut(JsonObject o) {
        var member = st.Member(S(o["vip_no"]));
        return new JsonObject {
            ["id"] = S(o["no"]), ["no"] = S(o["no"]), ["type"] = "销售单", ["status"] = S(o["status"]),
            ["create_time"] = S(o["create_time"]), ["finish_time"] = S(o["finish_time"]), ["price"] = M(D(o["price"])),
            ["original_price"] = M(D(o["original_price"])), ["change_price"] = M(D(o["change_price"])),
            ["staff_no"] = S(o["staff_no"]), ["shop_name"] = S(st.Shop["name"]), ["remark"] = S(o["remark"]),
            ["has_refund"] = D(o["refund_price"]) > 0 ? 1 : 0, ["is_refund_order"] = 0, ["direct_payment"] = 0,
            ["prolist"] = Arr(Lines(o).Select(l => new JsonObject {
                ["id"] = (int)D(st.Product(S(l["proid"]))?["id"]), ["proid"] = S(l["proid"]), ["name"] = S(l["name"]),
                ["bar_code"] = S(l["bar_code"]), ["sku_no"] = S(l["style_id"] ?? l["sku_no"]), ["unit_name"] = S(l["unit_name"]),
                ["type"] = S(l["type"]) == "" ? "普通" : S(l["type"]), ["num"] = (Qty(l) - D(l["refund_num"])).ToString("0.###"),
                ["price"] = M(Unit(l)), ["original_price"] = M(D(l["price"])),
                ["total_receivable_amount"] = M(LineTotal(l) * (Qty(l) - D(l["refund_num"])) / Math.Max(Qty(l), 0.001m))
            })),
            ["paymethod_list"] = Arr(PayLines(o)),
            ["PrintData"] = S(o["print_data"]) == "" ? null : S(o["print_data"]), // the receipt lines the till synced, for reprints
            ["member"] = member == null ? null : MemberOut(member)
        };
    }

    /// <summary>A sale as a row of the sales list: type 销售单, or 收款 for an amount booked without goods (is_quick_pay);
    /// name and pay_method are its pay methods.</summary>
    JsonObject OrderRow(JsonObject o) => new() {
        ["company_id"] = S(st.Shop["company_id"]), ["shop_id"] = S(st.Shop["id"]), ["shop_name"] = S(st.Shop["name"]),
        ["no"] = S(o["no"]), ["type"] = S(o["is_quick_pay"]) == "1" ? "收款" : "销售单", ["price"] = M(D(o["price"])), ["original_price"] = M(D(o["original_price"])),
        ["staff_id"] = S(o["staff_id"]), ["staff_name"] = S(st.StaffBy(S(o["staff_id"]))?["name"]), ["serial_no"] = S(o["serial_no"]),
        ["finish_time"] = S(o["finish_time"]), ["create_time"] = S(o["create_time"]), ["status"] = S(o["status"]),
        ["vip_no"] = S(o["vip_no"]), ["vip_tel"] = S(st.Member(S(o["vip_no"]))?["tel"]), ["sale_staff_id"] = S(o["sale_staff_id"]),
        ["pay_method"] = string.Join(",", PayLines(o).Where(IsPayment).Select(p => S(p["name"])).Distinct()),
        ["name"] = string.Join(",", PayLines(o).Where(IsPayment).Select(p => S(p["name"])).Distinct()),
        ["pay_no"] = string.Join(",", PayLines(o).Where(IsPayment).Select(p => S(p["pay_no"])).Where(x => x != "")),
        ["refund_price"] = M(D(o["refund_price"]))
    };

    /// <summary>A refund or void as a row of the sales list: a 退货单 of its own number, related to the sale, its amount
    /// negative, name and pay_method the ways the money went back.</summary>
    JsonObject RefundRow(JsonObject rf) {
        var sale = st.Order(S(rf["no"])) ?? new JsonObject();
        var pays = string.Join(",", ((JsonArray)rf["pay"]).OfType<JsonObject>().Select(p => S(p["name"])).Distinct());
        var staffId = S(rf["staff_id"]) != "" ? S(rf["staff_id"]) : S(sale["staff_id"]);
        return new JsonObject {
            ["company_id"] = S(st.Shop["company_id"]), ["shop_id"] = S(st.Shop["id"]), ["shop_name"] = S(st.Shop["name"]),
            ["no"] = S(rf["refund_no"]), ["type"] = "退货单", ["relation_no"] = S(rf["no"]), ["price"] = M(-D(rf["price"])), ["original_price"] = M(-D(rf["price"])),
            ["staff_id"] = staffId, ["staff_name"] = S(st.StaffBy(staffId)?["name"]), ["serial_no"] = S(sale["serial_no"]),
            ["finish_time"] = S(rf["create_time"]), ["create_time"] = S(rf["create_time"]), ["status"] = S(rf["kind"]),
            ["vip_no"] = S(sale["vip_no"]), ["vip_tel"] = S(st.Member(S(sale["vip_no"]))?["tel"]), ["sale_staff_id"] = S(sale["sale_staff_id"]),
            ["pay_method"] = pays, ["name"] = pays,
            ["pay_no"] = string.Join(",", ((JsonArray)rf["pay"]).OfType<JsonObject>().Select(p => S(p["pay_no"])).Where(x => x != "")),
            ["refund_price"] = "0.00"
        };
    }

    /// <summary>Refunds lines (proid -> qty, null: all) and payments (pay lines with refund_price, null: all) of an order.</summary>
    /// gatewayDone: the gateway's /order/refund already counted what it gave back on its payments.
    JsonObject Refund(JsonObject order, Dictionary<string, decimal> qty, List<(string payNo, string name, decimal amount)> pays, string kind, bool gatewayDone = false) {
        // check everything first, then change the store
        var take = new List<(JsonObject line, decimal n)>();
        foreach (var l in Lines(order)) {
            var left = Qty(l) - D(l["refund_num"]);
            var n = qty == null ? left : Math.Min(left, qty.GetValueOrDefault(S(l["proid"])));
            if (n <= 0) continue;
            if (qty != null) qty[S(l["proid"])] -= n;
            take.Add((l, n));
        }
        if (qty != null && qty.Any(q => q.Value > 0)) throw new ApiError("退货数量超过可退数量");
        pays ??= PayLines(order).Where(IsPayment).Select(p => (S(p["pay_no"]), S(p["name"]), D(p["price"]) - D(p["refund_price"]))).ToList();
        var give = pays.Where(p => p.amount > 0).Select(p => (p.payNo, p.name, p.amount,
            line: PayLines(order).FirstOrDefault(x => (p.payNo != "" && S(x["pay_no"]) == p.payNo) || (p.payNo == "" && S(x["name"]) == p.name)))).ToList();
        foreach (var g in give.Where(g => g.line != null).GroupBy(g => g.line))
            if (D(g.Key["price"]) - D(g.Key["refund_price"]) < g.Sum(x => x.amount)) throw new ApiError(S(g.Key["name"]) + "退款金额超过可退金额");

        var lines = new JsonArray();
        foreach (var (l, n) in take) {
            l["refund_num"] = (D(l["refund_num"]) + n).ToString("0.###");
            Stock(S(l["proid"]), n);
            lines.Add(new JsonObject { ["proid"] = S(l["proid"]), ["name"] = S(l["name"]), ["num"] = n.ToString("0.###"), ["price"] = M(Unit(l)) });
        }
        decimal total = 0;
        var payOut = new JsonArray();
        foreach (var (payNo, name, amount, line) in give) {
            // scan payments go back through the pay channel; wallet, debt, points and cards are undone here
            if (st.Pays.TryGetValue(payNo, out var pay)) {
                if (S(pay["kind"]) is "scan" or "gateway") { if (!(gatewayDone && S(pay["kind"]) == "gateway")) pay["refunded"] = M(D(pay["refunded"]) + amount); }
                else UndoPay(pay, amount);
            }
            if (line != null) line["refund_price"] = M(D(line["refund_price"]) + amount);
            // refunded by another way than paid (e.g. cash for a scan payment): counted under that way
            else ((JsonArray)(order["refund_pays"] ??= new JsonArray())).Add(new JsonObject { ["name"] = name, ["price"] = M(amount) });
            total += amount;
            payOut.Add(new JsonObject { ["name"] = name, ["pay_no"] = payNo, ["refund_price"] = M(amount) });
        }
        order["refund_price"] = M(D(order["refund_price"]) + total);
        order["status"] = kind == "作废" ? "已作废" : Lines(order).All(l => Qty(l) <= D(l["refund_num"])) ? "已退款" : "部分退款";
        var refund = new JsonObject {
            ["refund_no"] = st.NextNo("RF"), ["no"] = S(order["no"]), ["kind"] = kind, ["price"] = M(total), ["staff_id"] = S(order["refund_staff_id"]),
            ["create_time"] = Now(), ["prolist"] = lines, ["pay"] = payOut
        };
        st.Refunds.Add(refund);
        return refund;
    }

    void MapOrders() {
        JsonNode Sync(Req r) {
            var list = r.Json("order_list") as JsonArray ?? throw new ApiError("订单数据不能为空");
            if (r["sync_type"] == "calc") return W();
            var staff = CurStaff(r);
            foreach (var item in list.OfType<JsonObject>()) {
                var no = S(item["no"]);
                if (no == "") throw new ApiError("订单号不能为空");
                if (st.Order(no) != null) continue; // a resync of an order already kept
                var o = (JsonObject)item.DeepClone();
                if (S(o["staff_id"]) == "" && staff != null) o["staff_id"] = S(staff["id"]);
                o["status"] = "已完成";
                if (S(o["finish_time"]) == "") o["finish_time"] = Now();
                // the till sends its times as unix seconds (FinishOrderTask); kept as dates like the rest of the store
                foreach (var k in new[] { "finish_time", "create_time" })
                    if (long.TryParse(S(o[k]), out var secs)) o[k] = DateTimeOffset.FromUnixTimeSeconds(secs).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                if (S(o["create_time"]) == "") o["create_time"] = S(o["finish_time"]);
                if (S(o["vip_no"]) == "" && o["member"] is JsonObject m) o["vip_no"] = S(m["vip_no"]);
                foreach (var l in Lines(o)) Stock(S(l["proid"]), -Qty(l));
                st.Orders.Add(o);
                if (r["sync_type"] == "confirm")
                    st.ConfirmOrders.Add(new JsonObject {
                        ["confirm_id"] = st.NextNo("CF"), ["order_no"] = no, ["price"] = M(D(o["price"])), ["status"] = "待确认",
                        ["pay_method"] = string.Join(",", PayLines(o).Where(IsPayment).Select(p => S(p["name"]))),
                        ["pay_time"] = S(o["finish_time"]), ["wait_time"] = "0", ["confirm_time"] = "", ["remark"] = ""
                    });
            }
            return W();
        }
        Wwj("synchroOrder", Sync);
        Wwj("offlinePaySyncOrder", Sync);
        Wwj("historyOrderDetail", r => {
            var o = st.Order(r.Need("no", "订单号"));
            // a refund / void number: the refund order, its lines and payments negative, related to the sale
            if (o == null && st.Refunds.FirstOrDefault(x => S(x["refund_no"]) == r["no"]) is { } rf)
                return W(new JsonObject { ["order"] = new JsonObject {
                    ["id"] = S(rf["refund_no"]), ["no"] = S(rf["refund_no"]), ["type"] = "退货单", ["status"] = S(rf["kind"]),
                    ["create_time"] = S(rf["create_time"]), ["relation_no"] = S(rf["no"]), ["price"] = M(-D(rf["price"])),
                    ["original_price"] = M(-D(rf["price"])), ["change_price"] = "0.00", ["is_refund_order"] = 1, ["has_refund"] = 0,
                    ["staff_no"] = S(st.StaffBy(S(rf["staff_id"]))?["no"]), ["shop_name"] = S(st.Shop["name"]), ["remark"] = "",
                    ["prolist"] = Arr(((JsonArray)rf["prolist"]).OfType<JsonObject>().Select(l => new JsonObject {
                        ["proid"] = S(l["proid"]), ["name"] = S(l["name"]), ["num"] = "-" + S(l["num"]), ["price"] = S(l["price"]),
                        ["bar_code"] = S(st.Product(S(l["proid"]))?["bar_code"]), ["unit_name"] = S(st.Product(S(l["proid"]))?["unit_name"]),
                        ["type"] = S(st.Product(S(l["proid"]))?["type"]) is { Length: > 0 } t ? t : "普通" })),
                    ["paymethod_list"] = Arr(((JsonArray)rf["pay"]).OfType<JsonObject>().Select(p => new JsonObject {
                        ["name"] = S(p["name"]), ["type"] = "支付", ["pay_no"] = S(p["pay_no"]), ["price"] = M(-D(p["refund_price"])) }))
                } });
            if (o == null) throw new ApiError("订单不存在");
            return W(new JsonObject { ["order"] = OrderOut(o) });
        });
        routes["/FastOrderApi/refund"] = r => {
            var o = st.Order(r.Need("no", "订单号")) ?? throw new ApiError("订单不存在");
            if (S(o["status"]) == "已作废") throw new ApiError("订单已作废");
            var qty = new Dictionary<string, decimal>();
            foreach (var l in (r.Json("prolist") as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                qty[S(l["proid"])] = qty.GetValueOrDefault(S(l["proid"])) + D(l["amount"] ?? l["num"]);
            var pays = (r.Json("pay") as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(p => (S(p["pay_no"]), S(p["name"]), D(p["refund_price"] ?? p["price"]))).ToList(); // the dialog sends the amount as price
            o["refund_staff_id"] = S(CurStaff(r)?["id"]);
            var refund = Refund(o, qty, pays, "退款");
            return W(new JsonObject { ["refund_no"] = S(refund["refund_no"]) });
        };
        Wwj("orderScrap", r => {
            var o = st.Order(r.Need("no", "订单号")) ?? throw new ApiError("订单不存在");
            if (D(o["refund_price"]) > 0 || S(o["status"]) != "已完成") throw new ApiError("订单已退款或作废，不能作废");
            o["refund_staff_id"] = S(CurStaff(r)?["id"]);
            return W(new JsonObject { ["refund_no"] = S(Refund(o, null, null, "作废")["refund_no"]) });
        });
        JsonNode TqRefund(Req r, string kind) {
            // the gateway refunded already; the sale is settled here. A void (OrderDetailDialog: scrap_list of
            // {no, refund_no, refund_order_no}) takes the whole order back as orderScrap does; a refund
            // (OrderRefundDialog: refund_list of the REFUND request's fields) the lines and every pay line sent in pay,
            // the gateway's and those paid back another way, as the plain refund does
            var key = kind == "作废" ? "scrap_list" : "refund_list";
            foreach (var item in (r.Json(key) is JsonArray a ? a : new JsonArray(r.Json(key))).OfType<JsonObject>()) {
                var o = st.Order(S(item["no"] ?? item["order_no"])) ?? throw new ApiError("订单不存在");
                if (S(o["status"]) == "已作废") throw new ApiError("订单已作废");
                var qty = kind == "作废" ? null : (Parse(S(item["refund_proList"])) as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .GroupBy(l => S(l["proid"])).ToDictionary(g => g.Key, g => g.Sum(l => D(l["amount"] ?? l["refundNum"] ?? l["num"])));
                var pays = kind == "作废" ? null : (Parse(S(item["pay"] ?? item["refund_payList"])) as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(p => (S(p["pay_no"]), S(p["name"]), D(p["refund_price"] ?? p["price"]))).ToList();
                o["refund_staff_id"] = S(CurStaff(r)?["id"]);
                Refund(o, qty, pays, kind, gatewayDone: true);
            }
            return W();
        }
        Wwj("offlinePaySyncRefund", r => TqRefund(r, "退款"));
        Wwj("offlinePaySyncScrap", r => TqRefund(r, "作废"));
        Wwj("getConfirmOrderList", r => W(new JsonObject {
            ["data"] = Arr(st.ConfirmOrders.Where(c => r["date"] == "" || S(c["pay_time"]).StartsWith(r["date"]))
                .Select(c => { var o = (JsonObject)c.DeepClone(); o["wait_time"] = ((long)(DateTime.Now - DateTime.Parse(S(c["pay_time"]))).TotalSeconds).ToString(); return o; }))
        }));
        Wwj("confirmOrder", r => {
            var c = st.ConfirmOrders.FirstOrDefault(x => S(x["confirm_id"]) == r["confirm_id"]) ?? throw new ApiError("待确认单不存在");
            if (S(c["status"]) == "已确认") throw new ApiError("该单已确认");
            c["status"] = "已确认";
            c["confirm_time"] = Now();
            return W();
        });

        // ---- promotions ----
        Tp5("Marketing/getCurrentActivity", r =>
            T(new JsonObject { ["activity"] = C(st.A("activities")), ["template_list"] = new JsonArray() }));
        Wwj("getSalePromotionList", r => {
            var page = Page(st.A("plans"), r, "page", "page_size");
            return W(new JsonObject { ["list"] = C(page["data"]), ["total"] = st.A("plans").Count });
        });

        // ---- takeout / online orders (kept in Deliveries, seeded from "deliveries"; 待确认 = waiting to be accepted) ----
        JsonObject Delivery(string no) => st.Deliveries.FirstOrDefault(x => S(x["no"]) == no) ?? throw new ApiError("订单不存在：" + no);
        List<string> Waiting(bool dinner) => st.Deliveries
            .Where(d => S(d["status"]) == "待确认" && (S(d["type"]) == "店内订单") == dinner).Select(d => S(d["no"])).ToList();
        // the print lines the till prints as they come (PrintData commands: text, line, 2str, 4str, cut)
        JsonArray DeliveryPrint(JsonObject d) {
            JsonArray Row(params string[] cols) => new(cols.Select(c => (JsonNode)c).ToArray());
            var rows = new JsonArray(Row("text", "#" + S(d["day_serial_num"]) + " " + S(d["type"]), "大号", "1"),
                Row("text", "订单编号：" + S(d["no"]), "", "1"), Row("text", "下单时间：" + S(d["create_time"]), "", "1"),
                Row("line"), Row("4str", "商品", "数量", "单价", "金额"));
            foreach (var p in (d["product_list"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                rows.Add(Row("4str", S(p["name"]), S(p["num"]), S(p["product_price"]), S(p["total_price"])));
            rows.Add(Row("line"));
            rows.Add(Row("2str", "配送费", S(d["delivery_price"])));
            rows.Add(Row("2str", "包装费", S(d["package_price"])));
            rows.Add(Row("2str", "优惠", S(d["discount_price"])));
            rows.Add(Row("2str", "实付", S(d["price"])));
            rows.Add(Row("text", "收货人：" + S(d["name"]) + " " + S(d["tel"]), "", "1"));
            rows.Add(Row("text", "地址：" + S(d["address"]), "", "1"));
            rows.Add(Row("text", "备注：" + S(d["remark"]), "", "1"));
            rows.Add(Row("cut"));
            return rows;
        }
        Wwj("orderDeliveryList", r => W(new JsonObject { ["List"] = Arr(Search(st.Deliveries, r).Where(d =>
            (r["status"] == "" || S(d["status"]) == r["status"]) &&
            (r["keyword"] == "" || new[] { "no", "tel", "code", "day_serial_num", "name" }.Any(k => S(d[k]).Contains(r["keyword"]))))) }));
        Wwj("mailNotify", r => W(new JsonObject {
            ["order_num"] = (Waiting(false).Count + Waiting(true).Count).ToString(),
            ["order_delivery_nos"] = string.Join(",", Waiting(false)),
            ["order_dinner_nos"] = string.Join(",", Waiting(true))
        }));
        // no: one order number or a comma-separated list (accept all sends "d1,d2," with the dinner numbers after the comma)
        Wwj("orderDeliveryOp", r => {
            var op = r.Need("op", "操作");
            var orders = r.Need("no", "订单号").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Delivery).ToList();
            if (op == "confirm") {
                var waiting = orders.Where(d => S(d["status"]) == "待确认").ToList();
                if (waiting.Count == 0) throw new ApiError("没有待接的订单");
                var res = new JsonObject { ["third_detail"] = new JsonArray(), ["delivery_detail"] = new JsonArray(), ["dinner_detail"] = new JsonArray() };
                foreach (var d in waiting) {
                    d["status"] = "制作中";
                    if (S(d["type"]) == "店内订单")
                        ((JsonArray)res["dinner_detail"]).Add(new JsonObject {
                            ["no"] = S(d["no"]), ["day_serial_num"] = S(d["day_serial_num"]), ["table_no"] = S(d["table_no"]),
                            ["create_time"] = S(d["create_time"]), ["price"] = S(d["price"]), ["original_price"] = S(d["original_price"]),
                            ["prolist"] = C(d["product_list"]) ?? new JsonArray(), ["pay_detail"] = new JsonArray(), ["discount_detail"] = new JsonArray() });
                    else
                        ((JsonArray)res[S(d["type"]) == "第三方订单" ? "third_detail" : "delivery_detail"]).Add(
                            new JsonObject { ["no"] = S(d["no"]), ["type"] = S(d["type"]), ["print_data"] = DeliveryPrint(d) });
                }
                return W(res);
            }
            var next = op switch {
                "delivery" or "mall_self_delivery" or "mall_dd_delivery" => "配送中",
                "finishdelivery" or "mall_finish_delivery" or "mall_order_verifiy" or "mall_aftersale_reject" => "已完成",
                "mall_complete_stock" => "待提货",
                "mall_order_cancel" => "已取消",
                "mall_aftersale_agree" => "已退款",
                _ => throw new ApiError("不支持的操作：" + op)
            };
            foreach (var d in orders) {
                d["status"] = next;
                if (r["remakr"] != "") d["cancel_reason"] = r["remakr"];
            }
            return W();
        });
        // same-city retail (open platform): accept, cancel, finish one order
        Wwj("fastMallOrderOp", r => {
            var d = Delivery(r.Need("no", "订单号"));
            d["status"] = r["op"] switch { "confirm" => "配送中", "cancel" => "已取消", "finish" => "已完成", var op => throw new ApiError("不支持的操作：" + op) };
            return W();
        });
        Wwj("orderDetail", r => {
            var d = Delivery(r.Need("no", "订单号"));
            return W(new JsonObject { ["order"] = C(d), ["cancel_data"] = C(st.A("cancel_reasons")), ["print_data"] = DeliveryPrint(d) });
        });
    }
}
