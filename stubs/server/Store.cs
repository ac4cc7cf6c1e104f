// Stand-in for lorverel's cloud backend: the in-memory store, seeded from data/seed.json at start.
// Orders, payments, recharges, refunds, hand-overs and logs the program posts are kept here too.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer;

public sealed class ApiError(string msg, string code = "1") : Exception(msg) {
    public string Code { get; } = code;
}

public sealed class Store {
    public readonly object Lock = new();
    public JsonObject Seed;
    public JsonObject Shop => (JsonObject)Seed["shop"];
    public JsonArray Staff => A("staff");
    public JsonArray Products => A("products");
    public JsonArray NoCode => A("nocode_products");
    public JsonArray Members => A("members");
    public JsonArray Cards => A("shopping_cards");
    public JsonArray Coupons => A("coupons");
    public JsonArray Categories => A("categories");

    public readonly List<JsonObject> Orders = new();          // synced sale orders (SyncOrderModel + status)
    public readonly Dictionary<string, JsonObject> Pays = new();      // pay_no -> payment
    public readonly Dictionary<string, JsonObject> Recharges = new(); // recharge no -> recharge order
    public readonly Dictionary<string, JsonObject> BonusOrders = new();
    public readonly List<JsonObject> Refunds = new();
    public readonly List<JsonObject> Handovers = new();
    public readonly List<JsonObject> Logs = new();             // op logs, crash logs, cash-operation logs
    public readonly List<JsonObject> ConfirmOrders = new();    // orders awaiting the cashier's confirmation
    public readonly List<JsonObject> Deliveries = new();       // online/takeout orders (seed "deliveries")
    public readonly List<JsonObject> IssuedCoupons = new();
    public readonly Dictionary<string, JsonObject> StockOrders = new(); // purchase / stock-edit / stock-check orders
    public readonly Dictionary<string, string> Sessions = new();       // token -> staff id
    public readonly Dictionary<string, JsonObject> QrCodes = new();    // gateway login codes
    public readonly List<(int ver, string proid)> ProChanges = new();
    public int ProVersion = 1, PromotionVersion = 1;
    public int HandoverSeq;                                    // the last hand-over report id given
    public event Action<string> Pushed;
    int _seq;

    public JsonArray A(string key) => (JsonArray)(Seed[key] ??= new JsonArray());

    public static Store Load(string dir) {
        var seed = new JsonObject();
        foreach (var f in Directory.GetFiles(dir, "*.json").OrderBy(f => f))
            foreach (var kv in JsonNode.Parse(File.ReadAllText(f)).AsObject().ToList())
                seed[kv.Key] = kv.Value?.DeepClone();
        var store = new Store { Seed = seed };
        store.Deliveries.AddRange(store.A("deliveries").OfType<JsonObject>());
        return store;
    }

    public string NextNo(string prefix) =>
        prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref _seq).ToString("D4");

    public void Push(string type, string title) {
        var msg = new JsonObject {
            ["push"] = "notify",
            ["msg"] = new JsonObject { ["title"] = title, ["type"] = type, ["subtitle"] = "", ["msgid"] = NextNo("M"), ["date"] = Now() }
        };
        Pushed?.Invoke(msg.ToJsonString());
    }

    /// <summary>Records a product change under a new product version and pushes proEditNotify.</summary>
    public void ProductChanged(string proid) {
        ProChanges.Add((++ProVersion, proid));
        Push("proEditNotify", "商品变更");
    }

    // ---- lookups ----
    public static JsonObject Find(JsonArray arr, Func<JsonObject, bool> pred) =>
        arr.OfType<JsonObject>().FirstOrDefault(pred);

    public JsonObject Product(string proid) => Find(Products, p => S(p["proid"]) == proid);
    public JsonObject ProductByCode(string code) {
        if (string.IsNullOrEmpty(code)) return null;
        var pro = Find(Products, p => S(p["bar_code"]) == code || S(p["no"]) == code);
        var multi = pro == null ? Find(A("multi_barcodes"), m => S(m["multi_bar_code"]) == code) : null;
        return pro ?? (multi == null ? null : Product(S(multi["proid"])));
    }
    public JsonObject Member(string key) => string.IsNullOrEmpty(key) ? null :
        Find(Members, m => S(m["vip_no"]) == key || S(m["card_no"]) == key || S(m["tel"]) == key || S(m["id"]) == key);
    public JsonObject Card(string key) => string.IsNullOrEmpty(key) ? null : Find(Cards, c => S(c["id"]) == key || S(c["no"]) == key);
    public JsonObject StaffBy(string key) => string.IsNullOrEmpty(key) ? null :
        Find(Staff, s => S(s["id"]) == key || S(s["no"]) == key || S(s["tel"]) == key);
    public JsonObject Order(string no) => Orders.FirstOrDefault(o => S(o["no"]) == no);

    // ---- value helpers ----
    public static string S(JsonNode n) => n switch {
        null => "",
        JsonValue v when v.TryGetValue(out string s) => s,
        JsonValue v => v.ToJsonString(),
        _ => n.ToJsonString()
    };
    public static decimal D(JsonNode n) => D(S(n));
    public static decimal D(string s) =>
        decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    public static string M(decimal d) => Math.Round(d, 2).ToString("0.00", CultureInfo.InvariantCulture);
    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public static string Md5(string s) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    public static JsonNode Parse(string s) {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return JsonNode.Parse(s); } catch (JsonException) { return null; }
    }
}
