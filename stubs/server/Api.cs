// Stand-in for lorverel's cloud backend: request parsing, the three envelopes, and the login, shop, product,
// category, member, stock and device endpoints. Payments, orders and reports are in ApiPay.cs.
using System.Text.Json.Nodes;
using static StubServer.Store;

namespace StubServer;

/// <summary>A form POST (or the gateway's JSON body, reqData flattened) and the caller's token.</summary>
public sealed class Req {
    public readonly Dictionary<string, string> F = new();
    public string Token = "", BaseUrl = "";
    public string this[string k] => F.TryGetValue(k, out var v) ? v ?? "" : "";
    public int Int(string k, int def) => int.TryParse(this[k], out var i) ? i : def;
    public decimal Dec(string k) => D(this[k]);
    public JsonNode Json(string k) => Parse(this[k]);
    public string Need(string k, string what) =>
        this[k] is { Length: > 0 } v ? v : throw new ApiError(what + "不能为空");

    public static async Task<Req> Read(HttpContext ctx) {
        var r = new Req { Token = ctx.Request.Headers["token"].ToString(), BaseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host };
        foreach (var q in ctx.Request.Query) r.F[q.Key] = q.Value.ToString();
        if (ctx.Request.HasFormContentType) {
            foreach (var f in await ctx.Request.ReadFormAsync()) r.F[f.Key] = f.Value.ToString();
        } else if (HttpMethods.IsPost(ctx.Request.Method)) {
            var body = Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject;
            foreach (var kv in body ?? new JsonObject()) r.F[kv.Key] = S(kv.Value);
            if (Parse(r["reqData"]) is JsonObject data)
                foreach (var kv in data) r.F[kv.Key] = S(kv.Value);
        }
        return r;
    }
}

public sealed partial class Api {
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly Store st;
    readonly Dictionary<string, Func<Req, JsonNode>> routes = new();

    public Api(Store store) {
        st = store;
        MapShop();
        MapGoods();
        MapMembers();
        MapPay();
        MapOrders();
        MapReports();
        MapGateway();
    }

    public async Task Handle(HttpContext ctx) {
        var path = "/" + (ctx.Request.RouteValues["path"]?.ToString() ?? "").Trim('/');
        var req = await Req.Read(ctx);
        JsonNode res;
        if (!routes.TryGetValue(path, out var h)) {
            ctx.Response.StatusCode = 404;
            res = Fail(path, "接口不存在：" + path, "404");
        } else {
            try {
                lock (st.Lock) res = h(req);
            } catch (ApiError e) {
                res = Fail(path, e.Message, e.Code);
            } catch (Exception e) {
                Console.Error.WriteLine(path + ": " + e);
                res = Fail(path, "服务器错误：" + e.Message, "500");
            }
        }
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(res.ToJsonString(Json));
    }

    static bool IsGateway(string path) =>
        path.StartsWith("/order/") || path.StartsWith("/query/");

    static JsonNode Fail(string path, string msg, string code) =>
        path.StartsWith("/v2/") ? new JsonObject { ["code"] = code, ["msg"] = msg, ["data"] = null }
        : IsGateway(path) ? new JsonObject { ["code"] = "0001", ["msg"] = msg }
        : path.StartsWith("/api/ttSaas/") ? new JsonObject { ["code"] = "500", ["msg"] = msg }
        : new JsonObject { ["errcode"] = code, ["errmsg"] = msg };

    // ---- envelopes: wwj at the top level, tp5 under result, lorsalia under data ----
    static JsonObject W(JsonObject o = null) {
        o ??= new JsonObject();
        o["errcode"] = "0";
        o["errmsg"] = "ok";
        return o;
    }
    static JsonObject T(JsonNode result) => new() { ["errcode"] = "0", ["errmsg"] = "ok", ["result"] = result };
    static JsonObject L(JsonNode data) => new() { ["code"] = "0", ["msg"] = "ok", ["data"] = data };
    static JsonNode C(JsonNode n) => n?.DeepClone();
    static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.Select(C).ToArray());

    void Wwj(string path, Func<Req, JsonNode> h) => routes["/FastApi/" + path] = h;
    void Tp5(string path, Func<Req, JsonNode> h) => routes["/api/" + path] = h;
    void Lor(string path, Func<Req, JsonNode> h) => routes["/v2/" + path] = h;

    /// <summary>One page of a list: total, per_page, current_page (the one asked), last_page, data.</summary>
    static JsonObject Page(IEnumerable<JsonNode> items, Req r, string pageKey = "_page", string sizeKey = "_page_size") {
        var list = items.ToList();
        var size = Math.Max(1, r.Int(sizeKey, 20));
        var page = Math.Max(1, r.Int(pageKey, 1));
        return new JsonObject {
            ["total"] = list.Count, ["per_page"] = size, ["current_page"] = page,
            ["last_page"] = Math.Max(1, (list.Count + size - 1) / size),
            ["data"] = Arr(list.Skip((page - 1) * size).Take(size))
        };
    }

    /// <summary>Filters by _search, a JSON array of [field, op, value] (=, like, in, between, &gt;=, &lt;=).</summary>
    static IEnumerable<JsonObject> Search(IEnumerable<JsonObject> items, Req r) {
        if (r.Json("_search") is not JsonArray conds) return items;
        foreach (var c in conds.OfType<JsonArray>().Where(c => c.Count >= 3)) {
            string field = S(c[0]), op = S(c[1]).ToLowerInvariant(), val = S(c[2]);
            if (val == "") continue;
            var parts = val.Split(',');
            // a field written a|b matches when either field does
            items = items.Where(o => field.Split('|').Any(f => {
                var v = S(o[f]);
                return op switch {
                    "like" => v.Contains(val.Trim('%')),
                    "in" => parts.Contains(v),
                    "between" => parts.Length == 2 && string.CompareOrdinal(v, parts[0]) >= 0 && string.CompareOrdinal(v, parts[1]) <= 0,
                    ">=" or "egt" => Cmp(v, val) >= 0,
                    "<=" or "elt" => Cmp(v, val) <= 0,
                    ">" or "gt" => Cmp(v, val) > 0,
                    "<" or "lt" => Cmp(v, val) < 0,
                    _ => v == val
                };
            })).ToList();
        }
        return items;
    }
    static int Cmp(string a, string b) =>
        decimal.TryParse(a, out var x) && decimal.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    JsonObject CurStaff(Req r) =>
        st.Sessions.TryGetValue(r.Token, out var id) ? st.StaffBy(id) : null;

    static JsonObject StaffOut(JsonObject s) =>
        new() { ["id"] = S(s["id"]), ["no"] = S(s["no"]), ["name"] = S(s["name"]), ["tel"] = S(s["tel"]) };

    void CheckShop(string shopId) {
        if (shopId != "" && shopId != S(st.Shop["id"])) throw new ApiError("店铺不存在");
    }

    // ---------------- login, shop, staff ----------------
    void MapShop() {
        Wwj("loginCompany", r => {
            if (r.Need("shop_id", "店铺编号") != S(st.Shop["id"])) throw new ApiError("店铺不存在");
            var staff = st.StaffBy(r.Need("name", "员工号")) ?? throw new ApiError("员工不存在");
            if (!string.Equals(S(staff["password"]), r["password"], StringComparison.OrdinalIgnoreCase))
                throw new ApiError("密码错误");
            var token = Guid.NewGuid().ToString("N");
            st.Sessions[token] = S(staff["id"]);
            return W(new JsonObject {
                ["jwt_token"] = token, ["sessionid"] = "sess" + token[..16],
                ["latest_version_id"] = st.ProVersion.ToString(),
                ["staff"] = StaffOut(staff), ["shoplist"] = new JsonArray(C(st.Shop)),
                ["staff_list"] = Arr(st.Staff.OfType<JsonObject>().Select(StaffOut)),
                ["process_auth_list"] = C(st.Seed["process_auth_list"]),
                ["staff_permission_config"] = C(st.Seed["staff_permission_config"]),
                ["ali_mch_id"] = "", ["auth_app_id"] = "", ["shop_smid"] = "", ["shoplogo_url"] = "",
                ["print_ticket_product_append"] = "bar_code", ["open_online_mall"] = "否"
            });
        });
        Wwj("loginOut", r => {
            // hand over and log out: closes the shift of the report made by handOverReport
            var report = st.Handovers.FirstOrDefault(h => S(h["report_no"]) == r["report_no"]);
            if (r["report_no"] != "" && report == null) throw new ApiError("交班报表不存在");
            if (report != null) report["status"] = "已交班";
            st.Sessions.Remove(r.Token);
            return W();
        });
        Wwj("directLogout", r => { st.Sessions.Remove(r.Token); return W(); });
        Wwj("setShop", r => {
            CheckShop(r.Need("shop_id", "店铺id"));
            return W(new JsonObject { ["shop"] = C(st.Shop), ["shop_conf"] = C(st.Seed["shop_conf"]) });
        });
        Tp5("Product/syncDefaultCategory", r => T(true));
        Lor("Client/IotPos/routerMapV2", r => L(C(st.Seed["router_map"])));
        Tp5("Auth/getSYTStaffAuth", r => T(C(st.Seed["denied_auth"]?[r["staff_id"]]) ?? new JsonArray()));
        Tp5("Auth/getStaffAuth", r => {
            // borrowing another staff's permission: that staff's password (MD5) and the module asked
            var staff = st.StaffBy(r.Need("staffId", "员工")) ?? throw new ApiError("员工不存在");
            if (!string.Equals(S(staff["password"]), r["pwd"], StringComparison.OrdinalIgnoreCase)
                && !string.Equals(S(staff["password"]), Md5(r["pwd"]), StringComparison.OrdinalIgnoreCase))
                throw new ApiError("密码错误");
            var denied = st.Seed["denied_auth"]?[S(staff["id"])] as JsonArray;
            var auth = Find(st.A("process_auth_list"), a => S(a["no"]) == r["module_no"]);
            if (denied?.Any(d => S(d) == r["module_no"]) == true || S(auth?["authority"]) == "N") return T(null);
            return T(new JsonObject { ["module_no"] = r["module_no"], ["param"] = S(auth?["param"]), ["company_role_id"] = S(staff["role"]), ["create_time"] = Now() });
        });
        Tp5("system/shopConfigList", r => T(new JsonObject { ["current"] = C(st.Seed["shop_config_list"]) }));
        Tp5("CashApi/getSetConfig", r => T(C(st.Seed["shop_set_config"])));
        Tp5("Product/iotDefPriceTagTempList", r =>
            T(new JsonObject { ["total_num"] = st.A("print_tags").Count, ["data"] = C(st.A("print_tags")) }));
        Tp5("CashApi/getServerTime", r =>
            T(new JsonObject { ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["date"] = Now() }));
        Tp5("CashApi/getStaffByTqData", r => {
            // gateway QR login (LoginWindow.GetShopInfo): what queryQrcodeStatus gave for a code that phone confirmed
            // (/qr/{id}), answered once with the shop, the staff no and the password LoginTask logs in with (the
            // seed's tq_pd, for the staff whose gateway login is open)
            var staff = st.StaffBy(r.Need("phone", "手机号")) ?? throw new ApiError("该账号未绑定员工");
            var qr = st.QrCodes.Values.FirstOrDefault(q => S(q["status"]) == "00" && S(q["phone"]) == S(staff["tel"]))
                     ?? throw new ApiError("请先扫码确认登录");
            if (r["userId"] != S(staff["id"]) || r["mno"] != "M" + S(st.Shop["id"])) throw new ApiError("扫码登录信息不符");
            if (S(staff["tq_pd"]) == "" || !string.Equals(Md5(S(staff["tq_pd"])), S(staff["password"]), StringComparison.OrdinalIgnoreCase))
                throw new ApiError("员工" + S(staff["no"]) + "未开通扫码登录，请使用账号密码登录");
            qr["status"] = "03"; // used up
            return T(new JsonObject { ["shop_id"] = S(st.Shop["id"]), ["no"] = S(staff["no"]), ["pd"] = S(staff["tq_pd"]) });
        });
        Tp5("staff/getPromotersTel", r => T(S(st.Shop["tel"])));
        Tp5("Ad/getCashRegisterAdList", r => T(C(st.Seed["ads"])));
        Lor("Client/Pos/commitLog", r => { Log("crash", r); return L(null); });
        Tp5("shoppingCard/cashOperateLog", r => {
            foreach (var op in r.Json("data") as JsonArray ?? new JsonArray()) Log("cash_op", r, C(op));
            return T(true);
        });
        Lor("Audit/Log/batchCommitOpDetailLog", r => {
            Log("op_detail", r, r.Json("data"));
            return L(new JsonObject { ["task_id"] = r["task_id"] });
        });
        Lor("Audit/Log/reportTaskProgress", r => {
            // the first report of an upload (no task_id yet) opens a task: a new numeric id
            var id = r["task_id"] != "" ? r["task_id"] : (st.Logs.Count(l => S(l["kind"]) == "task_progress" && S(l["task_id"]) == "") + 1).ToString();
            Log("task_progress", r);
            return L(new JsonObject { ["task_id"] = id });
        });
        // the local flash-buy service is a paid service the stand-in never opens
        Wwj("getServiceSurplus", r => W(new JsonObject { ["open"] = false, ["surplus"] = "0" }));
        Wwj("activateServiceByCode", r => throw new ApiError("激活码无效"));
        Tp5("LorsaliaMall/getShopConfig", r => T(new JsonObject {
            ["id"] = S(st.Shop["id"]), ["shop_name"] = S(st.Shop["name"]), ["tel"] = S(st.Shop["shop_tel"]),
            ["delivery_range"] = new JsonArray() }));
        Tp5("LorsaliaMall/setShopConfig", r => throw new ApiError("闪购服务未开通"));
        Tp5("ThirdDelivery/getShopBindStatus", r => T(new JsonObject { ["shop_name"] = "", ["status"] = "未绑定" }));
        Tp5("ThirdDelivery/mtMapUrl", r => T("https://open.example/meituan/bind?shop_id=" + S(st.Shop["id"])));
        Tp5("ThirdDelivery/eleAuthUrl", r => T("https://open.example/eleme/bind?shop_id=" + S(st.Shop["id"])));
    }

    void Log(string kind, Req r, JsonNode data = null) {
        var entry = new JsonObject { ["kind"] = kind, ["time"] = Now(), ["data"] = data ?? new JsonObject() };
        foreach (var kv in r.F.Where(kv => kv.Key is "msg" or "task_id" or "type")) entry[kv.Key] = kv.Value;
        st.Logs.Add(entry);
    }

    // ---------------- products, categories, stock ----------------
    void MapGoods() {
        Tp5("Product/getCurrVersion", r =>
            T(new JsonObject { ["latest_version_id"] = st.ProVersion.ToString(), ["update_time"] = Now() }));
        Tp5("Product/getProductList", r => T(Page(st.Products, r)));
        Tp5("ProductV2/multiBarCodeProductRelationList", r => T(Page(st.A("multi_barcodes"), r)));
        Lor("Product/Product/fetchDiffProList", r => {
            CheckShop(r["shop_id"]);
            int from = r.Int("version_begin", 0), to = r.Int("version_end", st.ProVersion);
            // version_begin is the first version wanted (the till sends the version it holds plus one)
            var ids = st.ProChanges.Where(c => c.ver >= from && c.ver <= to).Select(c => c.proid).ToHashSet();
            return L(Arr(st.Products.OfType<JsonObject>().Where(p => ids.Contains(S(p["proid"])))));
        });
        Wwj("productUpdateVersion", r => {
            // pro_version_id is the next version the till wants (the one it holds plus one)
            var from = r.Int("pro_version_id", st.ProVersion + 1);
            var ids = st.ProChanges.Where(c => c.ver >= from).Select(c => c.proid).Distinct();
            return W(new JsonObject {
                ["latest_version_id"] = st.ProVersion.ToString(), ["promotion_version_id"] = st.PromotionVersion.ToString(),
                ["pro_update_time"] = Now(),
                ["prolist"] = Arr(ids.Select(st.Product).Where(p => p != null)
                    .Select(p => new JsonObject { ["proid"] = S(p["proid"]), ["bar_code"] = S(p["bar_code"]) }))
            });
        });
        Tp5("Product/getAllNonstandardProduct", r => T(C(st.NoCode)));
        Tp5("Product/getProductInfoByBarCode", r =>
            T(new JsonObject { ["pro"] = C(st.ProductByCode(r.Need("bar_code", "条码"))) }));
        Tp5("ProductCategory/getCateListV2", r => T(C(st.Categories)));
        Tp5("Product/getNonstandardGroupList", r => T(C(st.A("nonstandard_groups"))));
        Tp5("ProductCategory/saveCategory", r => {
            var name = r.Need("name", "分类名称");
            var id = r["cate_id"];
            JsonObject cate = id == "" ? null : AllCates().FirstOrDefault(c => S(c["id"]) == id) ?? throw new ApiError("分类不存在");
            if (cate == null) {
                cate = new JsonObject { ["id"] = NextCateId(), ["child"] = new JsonArray() };
                var parent = r["pid"] is "" or "0" ? null : st.Categories.OfType<JsonObject>().FirstOrDefault(c => S(c["id"]) == r["pid"]);
                if (r["pid"] is not ("" or "0") && parent == null) throw new ApiError("上级分类不存在");
                if (parent == null) st.Categories.Add(cate);
                else { cate.Remove("child"); ((JsonArray)(parent["child"] ??= new JsonArray())).Add(cate); }
            }
            cate["category_name"] = name;
            cate["code"] = r["code"] != "" ? r["code"] : S(cate["code"]) is { Length: > 0 } c ? c : S(cate["id"]);
            return W();
        });
        Tp5("ProductCategory/deleteCate", r => {
            foreach (var id in (r.Json("data") as JsonArray ?? new JsonArray()).Select(S)) {
                if (st.Products.Any(p => S(p["cate_id"]) == id)) throw new ApiError("分类下还有商品，不能删除");
                var top = st.Categories.OfType<JsonObject>().FirstOrDefault(c => S(c["id"]) == id);
                if (top != null) { st.Categories.Remove(top); continue; }
                foreach (var c in st.Categories.OfType<JsonObject>())
                    if (c["child"] is JsonArray ch && ch.OfType<JsonObject>().FirstOrDefault(x => S(x["id"]) == id) is { } hit) ch.Remove(hit);
            }
            return W();
        });
        Tp5("HeadQuarter/getAllCate", r => T(Arr(AllCates().Select(c => new JsonObject { ["id"] = S(c["id"]), ["code"] = S(c["code"]), ["category_name"] = S(c["category_name"]) }))));
        Tp5("HeadQuarter/getAllSupplier", r => T(C(st.A("suppliers"))));
        Tp5("Product/unitList", r => T(new JsonObject {
            ["data"] = Arr(st.A("units").Select((u, i) => new JsonObject { ["id"] = (i + 1).ToString(), ["name"] = S(u), ["shop_id"] = S(st.Shop["id"]), ["company_id"] = S(st.Shop["company_id"]) })) }));
        Tp5("Product/requireProductByBarCode", r =>
            T(C(Find(st.A("product_templates"), t => S(t["bar_code"]) == r["bar_code"]))));
        Tp5("Product/getProductPriceAnalysis", r => {
            var t = Find(st.A("product_templates"), x => S(x["bar_code"]) == r["bar_code"]);
            var p = st.ProductByCode(r["bar_code"]);
            if (t == null && p == null) return T(null);
            return T(new JsonObject {
                ["bar_code"] = r["bar_code"], ["name"] = S((t ?? p)["name"]), ["pic_url"] = "",
                ["suggest_price"] = S((t ?? p)[t != null ? "suggest_price" : "price"]),
                ["price_list"] = t != null ? C(t["price_list"]) : new JsonArray(new JsonObject { ["freq"] = "1", ["is_suggest_price"] = "是", ["price"] = S(p["price"]) })
            });
        });
        Tp5("ProductV2/initProductFromCashier", r => {
            var d = r.Json("data") as JsonObject ?? throw new ApiError("data 不能为空");
            SaveProduct(new JsonObject {
                ["bar_code"] = S(d["bar_code"]), ["name"] = S(d["name"]), ["supplier_id"] = S(d["supplier_id"]),
                ["cate_id"] = S(d["category_id"]), ["price"] = S(d["price"]), ["cost_price"] = S(d["cost_price"]),
                ["curr_stock"] = S(d["inventory_num"])
            }, true);
            return W();
        });
        Tp5("Product/minCreateEditProduct", r => {
            var d = r.Json("data") as JsonObject ?? throw new ApiError("data 不能为空");
            return T(C(SaveProduct(d, S(d["proid"]) == "")));
        });
        Tp5("Product/minProductdetail", r => {
            var p = st.Product(r.Need("proid", "商品id")) ?? throw new ApiError("商品不存在");
            return T(new JsonObject { ["plu"] = S(p["no"]) });
        });
        Tp5("Product/buildBarCode", r => {
            // an EAN-13 in the shop's internal range (20...), with its check digit, not yet in use
            for (var n = st.Products.Count + 1; ; n++) {
                var body = "20" + n.ToString("D10");
                var sum = body.Select((ch, i) => (ch - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
                var code = body + (10 - sum % 10) % 10;
                if (st.ProductByCode(code) == null) return T(code);
            }
        });
        Tp5("CashApi/editProduct", r => {
            var g = r.Json("goods") as JsonObject ?? throw new ApiError("goods 不能为空");
            var p = st.Product(S(g["proid"])) ?? throw new ApiError("商品不存在");
            p["price"] = M(D(g["price"]));
            st.ProductChanged(S(p["proid"]));
            return W();
        });
        Tp5("Product/updateProductProperty", r => {
            var p = st.Product(r.Need("proid", "商品id")) ?? throw new ApiError("商品不存在");
            var d = r.Json("data") as JsonObject ?? new JsonObject();
            if (S(d["price"]) != "") p["price"] = M(D(d["price"]));
            if (S(d["cost_price"]) != "") p["cost_price"] = M(D(d["cost_price"]));
            if (S(d["stock"]) != "") { p["curr_stock"] = S(d["stock"]); p["stock_sum"] = S(d["stock"]); }
            st.ProductChanged(S(p["proid"]));
            return W();
        });
        Tp5("Product/getBaiDuPicture", r => T(new JsonObject {
            ["data"] = new JsonArray(new JsonObject { ["middleURL"] = "https://img.example/search/" + Uri.EscapeDataString(r["searchVal"]) + ".jpg" }) }.ToJsonString()));
        Tp5("PssStock/stockList", r => T(Page(Search(st.Products.OfType<JsonObject>(), r), r)));
        // the warning list: products at or under the warning level they carry (stock_bottom), status 低库存
        Tp5("StockWarn/getStockWarnList", r => T(Page(Search(st.Products.OfType<JsonObject>()
            .Where(p => S(p["stock_bottom"]) != "" && D(p["curr_stock"]) <= D(p["stock_bottom"])).Select(p => {
                var o = (JsonObject)p.DeepClone();
                o["status"] = "低库存";
                return o;
            }), r), r)));
        Tp5("StockWarn/setProductStockWarn", r => {
            var p = st.Product(r.Need("proid", "商品id")) ?? throw new ApiError("商品不存在");
            p["stock_bottom"] = r.Need("stock_bottom", "预警库存");
            return W();
        });
        Tp5("StockWarn/setProductExpireWarn", r => {
            var p = st.Product(r.Need("proid", "商品id")) ?? throw new ApiError("商品不存在");
            // EarlyWarningDialog sends the shelf life (qgp, days), the days to warn before (warn_date, read back as
            // overdue_warn_days) and, when picked, the production date (yyyy-MM-dd)
            p["qgp"] = r.Need("qgp", "保质期");
            p["overdue_warn_days"] = r.Need("warn_date", "预警天数");
            if (r["produce_date"] != "") p["produce_date"] = r["produce_date"];
            return W();
        });
        // stock orders: made first, then audited, and only the audit changes the stock
        void StockOrder(string add, string audit, string kind) {
            Tp5(add, r => {
                var pros = (r.Json("prolist") as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                if (pros.Count == 0) throw new ApiError("商品不能为空");
                foreach (var p in pros) {
                    if (st.Product(S(p["proid"])) == null) throw new ApiError("商品不存在：" + S(p["proid"]));
                    if (D(p["num"]) < 0 || (D(p["num"]) == 0 && kind != "盘点")) throw new ApiError("数量不正确");
                }
                var id = st.NextNo("SO");
                st.StockOrders[id] = new JsonObject {
                    ["id"] = id, ["no"] = id, ["kind"] = kind, ["type"] = r["type"], ["status"] = "待审核", ["remark"] = r["remark"],
                    ["prolist"] = C(r.Json("prolist")), ["create_time"] = Now(), ["op_user_name"] = S(CurStaff(r)?["name"])
                };
                return T(new JsonObject { ["id"] = id });
            });
            Tp5(audit, r => {
                var o = st.StockOrders.GetValueOrDefault(r.Need("id", "单据id")) ?? throw new ApiError("单据不存在");
                if (S(o["kind"]) != kind) throw new ApiError("单据类型不符");
                if (S(o["status"]) != "待审核") throw new ApiError("单据已审核");
                foreach (var p in ((JsonArray)o["prolist"]).OfType<JsonObject>()) {
                    var pro = st.Product(S(p["proid"]));
                    var num = D(p["num"]);
                    var stock = kind switch {
                        "盘点" => num,
                        "调整" when S(o["type"]) == "2" => D(pro["curr_stock"]) - num,
                        _ => D(pro["curr_stock"]) + num
                    };
                    pro["curr_stock"] = stock.ToString("0.###");
                    pro["stock_sum"] = stock.ToString("0.###");
                    if (kind == "进货" && S(p["price"]) != "") pro["cost_price"] = M(D(p["price"]));
                    st.ProductChanged(S(pro["proid"]));
                }
                o["status"] = "已审核";
                o["check_time"] = Now();
                return W();
            });
        }
        StockOrder("HeadQuarter/addPurchaseOrder", "HeadQuarter/purchaseOrderAudit", "进货");
        StockOrder("PssStock/addStockEdit", "PssStock/auditStockEdit", "调整");
        StockOrder("HeadQuarter/addInventoryOrder", "HeadQuarter/inventoryOrderAudit", "盘点");
    }

    IEnumerable<JsonObject> AllCates() => st.Categories.OfType<JsonObject>()
        .SelectMany(c => new[] { c }.Concat((c["child"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()));
    string NextCateId() => (AllCates().Select(c => (int)D(c["id"])).DefaultIfEmpty(0).Max() + 1).ToString();

    /// <summary>Creates (bar code must be new) or updates a product from the fields sent, and bumps the product version.</summary>
    JsonObject SaveProduct(JsonObject d, bool create) {
        JsonObject p;
        if (create) {
            var code = S(d["bar_code"]);
            if (code != "" && st.ProductByCode(code) != null) throw new ApiError("条码已存在：" + code);
            if (S(d["name"]) == "") throw new ApiError("商品名称不能为空");
            var id = st.Products.Select(x => (int)D(x["id"])).DefaultIfEmpty(0).Max() + 1;
            p = new JsonObject {
                ["id"] = id, ["proid"] = (2000 + id).ToString(), ["no"] = (10000 + id).ToString(), ["type"] = "普通",
                ["sku_no"] = "0", ["allow_discount"] = "是", ["curr_stock"] = "0", ["stock_sum"] = "0", ["vip_price"] = new JsonArray(),
                ["create_time"] = Now()
            };
            st.Products.Add(p);
        } else {
            p = st.Product(S(d["proid"])) ?? throw new ApiError("商品不存在");
        }
        foreach (var k in new[] { "name", "bar_code", "price", "cost_price", "unit_name", "cate_id", "supplier_id", "spe", "type", "curr_stock", "stock_bottom", "pic_url", "allow_discount" })
            if (S(d[k]) != "") p[k] = S(d[k]);
        if (S(d["category_id"]) != "") p["cate_id"] = S(d["category_id"]);
        foreach (var k in new[] { "price", "cost_price" }) if (S(p[k]) != "") p[k] = M(D(p[k]));
        p["stock_sum"] = S(p["curr_stock"]);
        p["cn_py"] ??= "";
        p["cate_name"] = S(AllCates().FirstOrDefault(c => S(c["id"]) == S(p["cate_id"]))?["category_name"]);
        p["supplier_name"] = S(Find(st.A("suppliers"), s => S(s["id"]) == S(p["supplier_id"]))?["name"]);
        st.ProductChanged(S(p["proid"]));
        return p;
    }

    // ---------------- members ----------------
    JsonObject MemberOut(JsonObject m) {
        var o = (JsonObject)m.DeepClone();
        o["wallet"] = M(D(m["cash_balance"]) + D(m["present_wallet"]));
        o.Remove("sms_code");
        return o;
    }

    void MapMembers() {
        Tp5("CashApi/getVipDetail", r => {
            var m = st.Member(r["vip_no"]) ?? st.Member(r["phone"]) ?? throw new ApiError("会员不存在");
            m["login_times"] = (int)D(m["login_times"]) + 1;
            return T(MemberOut(m));
        });
        Tp5("Vip/getVipByPhoneLastNumber", r => {
            var s = r.Need("search", "手机号");
            return T(Arr(st.Members.OfType<JsonObject>()
                .Where(m => S(m["tel"]).EndsWith(s) || S(m["vip_no"]) == s || S(m["name"]).Contains(s)).Select(MemberOut)));
        });
        Tp5("Vip/editVipInfo", r => {
            var info = r.Json("vip_info") as JsonObject ?? throw new ApiError("会员信息不能为空");
            var tel = S(info["tel"]);
            if (tel.Length != 11 || !tel.All(char.IsDigit)) throw new ApiError("手机号格式不正确");
            if (r["op"] == "create") {
                if (st.Member(tel) != null) throw new ApiError("该手机号已注册会员");
                var n = st.Members.Count + 1;
                st.Members.Add(new JsonObject {
                    ["create_time"] = Now(), ["id"] = (3000 + n).ToString(), ["vip_no"] = "V" + n.ToString("D4"), ["card_no"] = "V" + n.ToString("D4"), ["name"] = S(info["name"]), ["tel"] = tel,
                    ["wallet"] = "0.00", ["cash_balance"] = "0.00", ["present_wallet"] = "0.00", ["bonus"] = 0, ["grade_id"] = "2",
                    ["grade_name"] = "普通会员", ["discount"] = "1", ["price_level"] = 0, ["login_times"] = 0, ["expire_time"] = "", ["debt"] = "0.00"
                });
            } else {
                var m = st.Member(r["vip_no"]) ?? st.Member(tel) ?? throw new ApiError("会员不存在");
                if (S(info["name"]) != "") m["name"] = S(info["name"]);
                m["tel"] = tel;
            }
            return W();
        });
        Wwj("getVipSmsCode", r => {
            var m = st.Member(r.Need("card_no", "会员卡号")) ?? throw new ApiError("会员不存在");
            var code = Random.Shared.Next(100000, 1000000).ToString();
            m["sms_code"] = code;
            return W(new JsonObject { ["code"] = code });
        });
        Lor("Vip/Vip/getBonusConversionRate", r => L(new JsonObject { ["rate"] = S(st.Seed["bonus_rate"]) }));
        Tp5("CashApi/bindCard", r => {
            var m = st.Member(r.Need("vip_no", "会员")) ?? throw new ApiError("会员不存在");
            var card = r.Need("card_id", "卡号");
            if (st.Members.Any(x => S(x["card_no"]) == card && x != m)) throw new ApiError("该卡已绑定其他会员");
            m["card_no"] = card;
            return W();
        });
    }
}
