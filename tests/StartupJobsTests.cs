/*
 * Tests of the till's login and background jobs, run against a stub server reached over HTTP. The
 * class fixture logs in online once, and each test then runs one task (offline login, product
 * load, promotion refresh, version poll, order sync, log commit) and compares its effects with
 * what the server reports through Stand and with what the DAOs hold. ProPool, LocalData, the DAOs
 * and Global.sOfflineMode are shared by every test, so a test that changes them puts them back in
 * finally, usually by reloading the full library with LoadOnline. Rows are written in the
 * background, so checks on them poll with WaitFor, and product loads go through Pace to stay
 * within the till's per-URL call limit.
 */
using System.Data.SQLite;
using System.Net.Http;
using System.Text.Json.Nodes;
using lorverel.@global;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.promotion.promotionplan;
using lorverel.module.runnable.task;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.websocket;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>Logs in online once for the class, as the till does before any of the jobs below.</summary>
public sealed class StartupJobsLogin
{
    /// <summary>
    /// xUnit builds this once for the whole class through IClassFixture, so every test starts with
    /// the token, staff and promotions of one online login.
    /// </summary>
    public StartupJobsLogin()
    {
        var result = new LoginTask("1001", "001", "123456").Exec();
        Assert.True(result.IsSucceed, result.ErrMsg);
        // Online mode is set after the login, so the tasks in the tests call the server and do not
        // fall back to local data.
        Global.sOfflineMode = false;
    }
}

/// <summary>
/// Login and background jobs: offline login, product library load and diff, promotions download, version poll on a push,
/// offline-order sync, operation-log commit and the Reporter timer, against the stand-in.
/// </summary>
[Collection("backend")]
public class StartupJobsTests : IClassFixture<StartupJobsLogin>
{
    /// <summary>
    /// LocalOnly is a barcode the server does not know; it only exists in the library that
    /// StoreLocalLibrary writes, which shows whether the pool came from ProductDao or from the
    /// server.
    /// </summary>
    const string Cola = "6901234567890", ColaAlias = "6901234567800", LocalOnly = "9901000000017";
    /// <summary>
    /// Holds the server fixture; its Host is the base URL that Stand posts to.
    /// </summary>
    readonly StubServerFixture mServer;

    public StartupJobsTests(StubServerFixture server, StartupJobsLogin login)
    {
        mServer = server;
        // xUnit makes a new instance for each test, so each test starts online whatever the
        // previous one left behind.
        Global.sOfflineMode = false;
    }

    // ---- offline login ----

    [Fact]
    public void OfflineLoginUsesTheStaffAndPromotionsStoredByTheOnlineLogin()
    {
        // The stored token is kept for comparison and then cleared, and the promotions are
        // emptied, so the offline login has to restore both from local storage.
        var token = LocalData.Get("TOKEN", "");
        LocalData.Put("TOKEN", "");
        PromotionManager.Get().Replace(null);

        var result = new OfflineLoginTask("1001", "001", "123456").Exec();

        Assert.True(result.IsSucceed, result.ErrMsg);
        // The offline login brings back the token that the online login stored.
        Assert.Equal(token, LocalData.Get("TOKEN", ""));
        Assert.Equal("1001", ShopConfigUtils.Get().GetShopId());
        // the activities come back from PromotionActivityDao, as the online login stored them
        var stored = JsonUtils.FromJson<List<PromotionActivity>>(Assert.Single(DaoManager.Get().PromotionActivityDao().Query()).content);
        Assert.NotEmpty(stored);
        // Only activities that have a condition_type are expected to be registered again in
        // PromotionManager.
        Assert.All(stored.Where(a => !string.IsNullOrEmpty(a.condition_type)), a => Assert.NotNull(PromotionManager.Get().getPromotionById(a.id)));
    }

    /// <summary>
    /// A wrong password and a staff number that no online login stored each give their own error
    /// message.
    /// </summary>
    [Theory]
    [InlineData("001", "654321", "密码错误")]
    [InlineData("009", "123456", "没有当前员工的离线数据")]
    public void OfflineLoginRefusesWhatNoOnlineLoginStored(string staffNo, string psw, string error)
    {
        var result = new OfflineLoginTask("1001", staffNo, psw).Exec();

        Assert.False(result.IsSucceed);
        Assert.Equal(error, result.ErrMsg);
    }

    [Fact]
    public void OfflineModeLoadsTheProductLibraryFromProductDao()
    {
        // The full online load comes first so the offline data is replaced afterwards; ProductDao
        // then holds only the local product and the pool is empty, which forces the load to read
        // from the DAO.
        LoadOnline();
        StoreLocalLibrary();
        ProPool.SetEmpty();
        Global.sOfflineMode = true;
        try
        {
            Pace();
            var result = new LoadProListTask().Exec();

            Assert.True(result.IsSucceed, result.ErrMsg);
            Assert.False(result.Data.is_incr_loaded);
            Assert.Equal("离线商品", ProPool.Get().GetProduct(LocalOnly)?.name);
            // Cola is missing, which shows the pool was filled from ProductDao and not from the
            // server.
            Assert.False(ProPool.Get().ContainsBarcode(Cola));
        }
        finally
        {
            Global.sOfflineMode = false;
            // Reloads the server's library so the tests that follow see the usual products.
            LoadOnline();
        }
    }

    // ---- log in, then the manual update: product library load, then only the diff ----

    [Fact]
    public void LoadProListFillsProPoolAndProductDaoFromTheStandIn()
    {
        var result = LoadOnline();

        // A page size of 2000 asks for the whole list in one page, so every product can be
        // checked.
        var products = Stand("api/Product/getProductList", ("_page_size", "2000"))["result"]["data"].AsArray();
        var pool = ProPool.Get();
        foreach (var p in products)
        {
            Assert.Equal((string)p["name"], pool.GetProByProId((string)p["proid"])?.name);
            Assert.True(pool.ContainsBarcode((string)p["bar_code"]));
        }
        Assert.Equal(products.Count(p => (string)p["cate_id"] == "111"), pool.GetProListByCateId("111").Count);
        // MapMultiCode maps an extra barcode to the list of main barcodes it stands for.
        Assert.Equal(new[] { Cola }, pool.MapMultiCode[ColaAlias]);
        var noCode = Stand("api/Product/getAllNonstandardProduct")["result"].AsArray();
        Assert.Equal(noCode.Count(p => (string)p["group_id"] == "1"), pool.GetProListByGroupId("1").Count);
        // Group "-1" collects the nonstandard products that have is_used_often set to 1.
        Assert.Equal(noCode.Count(p => (int?)p["is_used_often"] == 1), pool.GetProListByGroupId("-1").Count);
        Assert.Equal(result.latest_pro_ver_id, LocalData.Get("PRO_VER_ID_LOCAL", ""));
        // Ids sorts the server's proids and the saved ones are sorted too, so the order of rows
        // does not matter.
        Assert.Equal(Ids(products, "proid"), SavedProducts().Select(p => p.proid).OrderBy(i => i));
    }

    [Fact]
    public void LoadProListFetchesOnlyTheDiffWhenTheStoredLibraryIsBehind()
    {
        LoadOnline();
        var old = ProPool.Get().GetProByProId("2002").price;
        try
        {
            // Editing on the server raises its version, which leaves the stored library one diff
            // behind.
            EditPrice("2002", "3.70");
            Pace();

            var result = new LoadProListTask().Exec();

            Assert.True(result.IsSucceed, result.ErrMsg);
            Assert.True(result.Data.is_incr_loaded);
            Assert.Equal("3.70", ProPool.Get().GetProByProId("2002").price);
            Assert.Equal(LatestVersion(), LocalData.Get("PRO_VER_ID_LOCAL", ""));
            // the diff is stored behind the local rows, so the next load starts from it
            WaitFor(() => SavedProducts().Count(p => p.proid == "2002") == 2, 5, "差异商品没有存入 ProductDao");
            // Last picks the diff row, which carries the new price.
            Assert.Equal("3.70", SavedProducts().Last(p => p.proid == "2002").price);
        }
        finally
        {
            EditPrice("2002", old);
            LoadOnline();
        }
    }

    [Fact]
    public void LoadProListFallsBackToAFullLoadWhenTheDiffIsRefused()
    {
        LoadOnline();
        StoreLocalLibrary();
        // a stored version ahead of the server's: the diff task refuses the range
        LocalData.Put("PRO_VER_ID_LOCAL", (int.Parse(LatestVersion()) + 5).ToString());
        Pace();

        var result = new LoadProListTask().Exec();

        Assert.True(result.IsSucceed, result.ErrMsg);
        Assert.False(result.Data.is_incr_loaded);
        Assert.Equal(LatestVersion(), LocalData.Get("PRO_VER_ID_LOCAL", ""));
        Assert.True(ProPool.Get().ContainsBarcode(Cola));
        // The full load replaced the local library, so the local-only product is gone.
        Assert.False(ProPool.Get().ContainsBarcode(LocalOnly));
        WaitFor(() => SavedProducts().Count == ProPool.Get().MapProIdPro.Count, 5, "商品没有存入 ProductDao");
    }

    // ---- promotions download ----

    [Fact]
    public void RefreshPromotionStoresActivitiesAndPlansInTheirDaos()
    {
        // Both DAOs are emptied so that the single row asserted below can only come from this
        // refresh.
        DaoManager.Get().PromotionActivityDao().DeleteAll();
        DaoManager.Get().PromotionPlanDao().DeleteAll();

        var result = new RefreshPromotionTask().Exec();

        Assert.True(result.IsSucceed, result.ErrMsg);
        var activities = DaoManager.Get().PromotionActivityDao().Query();
        Assert.Equal(Ids(Stand("api/Marketing/getCurrentActivity")["result"]["activity"]),
            Ids(JsonNode.Parse(Assert.Single(activities).content)));
        var plans = Stand("FastApi/getSalePromotionList", ("page", "1"), ("page_size", "1000"))["list"];
        Assert.Equal(Ids(plans), Ids(JsonNode.Parse(Assert.Single(DaoManager.Get().PromotionPlanDao().Query()).content)));
        // The in-memory plan list matches the plans the server returns, compared as sorted ids.
        Assert.Equal(Ids(plans), PromotionUtils.get().getPromotionList().Select(p => p.id.ToString()).OrderBy(i => i));
    }

    // ---- websocket push and version poll: a push from the stand-in, then the version poll ----

    [Fact]
    public void ProductPushLeadsTheVersionPollToPatchTheProPool()
    {
        LoadOnline();
        // The watcher is registered before the connection wait so that it sees the push the price
        // edit triggers.
        var watcher = new PushWatcher();
        WebSocketManager.Get().RegisterWatcher(watcher);
        WaitFor(() => WebSocketManager.mCurrentStatus == WebSocketManager.STATUS_CONNECTED, 10, "推送未连接");
        // Clearing the promotion version and the activities makes the poll download promotions
        // again, which the single activity row below proves.
        LocalData.Put("PROMOTION_VER_ID", "");
        DaoManager.Get().PromotionActivityDao().DeleteAll();
        var old = ProPool.Get().GetProByProId("2001").price;
        try
        {
            EditPrice("2001", "3.30");
            // The poll only runs once the proEditNotify push has arrived, as the till does it.
            WaitFor(() => watcher.Types.Contains("proEditNotify"), 5, "没有收到 proEditNotify");

            var result = new QueryAndReportVerIdTask(true).Exec();

            Assert.True(result.IsSucceed, result.ErrMsg);
            Assert.Equal("3.30", ProPool.Get().GetProduct(Cola).price);
            Assert.Equal("3.30", ProPool.Get().GetProByProId("2001").price);
            Assert.Equal(LatestVersion(), LocalData.Get("PRO_VER_ID_TEMP", ""));
            Assert.Equal(result.Data.promotion_version_id, LocalData.Get("PROMOTION_VER_ID", ""));
            Assert.Single(DaoManager.Get().PromotionActivityDao().Query());
        }
        finally
        {
            EditPrice("2001", old);
            // Removes this test's watcher so later tests get no pushes through it.
            WebSocketManager.Get().UnRegisterAll();
            LoadOnline();
        }
    }

    // ---- offline-order sync ----

    [Fact]
    public void SyncOfflineOrderUploadsStoredOrdersAndKeepsTheFailedOne()
    {
        // The time stamp makes these order numbers unique to this run, so rows left by other runs
        // are ignored.
        var stamp = DateTime.Now.ToString("HHmmssfff");
        string confirm = "OFF" + stamp + "1", normal = "OFF" + stamp + "2", broken = "OFF" + stamp + "3";
        var dao = DaoManager.Get().OfflineOrderDao();
        dao.Insert(new OffLineOrder(OrderJson(confirm), confirm, true));
        dao.Insert(new OffLineOrder(OrderJson(normal), normal, false));
        // The content of this row has an empty order no while the row's own no is "broken", so its
        // upload fails.
        dao.Insert(new OffLineOrder(OrderJson(""), broken, false));
        try
        {
            var mine = dao.QueryAll().Where(o => o.no.StartsWith("OFF" + stamp)).ToList();

            var result = new SyncOfflineOrderTask(mine).Exec();

            Assert.True(result.IsSucceed, result.ErrMsg);
            // The expected data is {2, 1}, in line with two orders reaching the server and one
            // staying stored.
            Assert.Equal(new[] { 2, 1 }, result.Data);
            Assert.Equal(new[] { broken }, dao.QueryAll().Select(o => o.no).Where(no => no.StartsWith("OFF" + stamp)));
            Assert.Equal(confirm, (string)Stand("FastApi/historyOrderDetail", ("no", confirm))["order"]["no"]);
            Assert.Equal(normal, (string)Stand("FastApi/historyOrderDetail", ("no", normal))["order"]["no"]);
            // only the order confirmed by hand waits for the cashier's confirmation
            var waiting = Stand("FastApi/getConfirmOrderList")["data"].AsArray().Select(c => (string)c["order_no"]).ToList();
            Assert.Contains(confirm, waiting);
            Assert.DoesNotContain(normal, waiting);
        }
        finally
        {
            // Only the broken row needs removing; the task already deleted the two uploaded ones.
            dao.DeleteByNo(broken);
        }
    }

    [Fact]
    public void OfflineOrderStoredBeforeTheConfirmColumnIsStillFound()
    {
        var no = "OFF" + DateTime.Now.ToString("HHmmssfff") + "4";
        var dao = DaoManager.Get().OfflineOrderDao();
        // a row written before isManuallyAffirm was added holds NULL there
        using (var conn = new SQLiteConnection(BaseDBHelper<OffLineOrder>.DATA_SOURCE + "/1001_" + BaseDBHelper<OffLineOrder>.DB_NAME))
        {
            conn.Open();
            var cmd = new SQLiteCommand("INSERT INTO offline_order (no,content,order_type) VALUES(@no,@content,0)", conn);
            cmd.Parameters.AddWithValue("@no", no);
            cmd.Parameters.AddWithValue("@content", Base64Utils.encode(OrderJson(no)));
            cmd.ExecuteNonQuery();
        }
        try
        {
            // The NULL column is read back as false and the row is still returned.
            Assert.Contains(dao.QueryAll(), o => o.no == no && !o.isManuallyAffirm);
        }
        finally
        {
            dao.DeleteByNo(no);
        }
    }

    // ---- exception orders (scan payments of unclear result) checked on the version poll ----

    [Fact]
    public void ExceptionOrderIsUploadedWithThePaymentTheQueryFindsPaid()
    {
        // Both payments stay pending on the server; the second is then closed with cancelOrder, so
        // the check finds one paid and one closed.
        var paid = new Order();
        var dropped = new Order();
        var payNo = ScanPay(paid.getNo());
        var closedNo = ScanPay(dropped.getNo());
        Stand("FastApi/cancelOrder", ("pay_no", closedNo));
        ExceptionOrdersUtils.SaveExceptionOrder(paid, payNo);
        ExceptionOrdersUtils.SaveExceptionOrder(dropped, closedNo);

        // The check finishes in the background, so the result is awaited by polling until both
        // rows have left the exception DAO.
        ExceptionOrdersUtils.CheckExceptionOrderDao();

        var dao = DaoManager.Get().exceptionOrdersDao();
        WaitFor(() => !dao.QueryAll().Any(o => o.no == paid.getNo() || o.no == dropped.getNo()), 10, "异常订单没有处理");
        var order = Stand("FastApi/historyOrderDetail", ("no", paid.getNo()))["order"];
        Assert.Contains(order["paymethod_list"].AsArray(), p => (string)p["pay_no"] == payNo);
        // a payment the query finds closed is dropped, its order is not uploaded
        Assert.NotEqual("0", (string)Stand("FastApi/historyOrderDetail", ("no", dropped.getNo()))["errcode"]);
    }

    // ---- commit operation logs of a day on the FetchOpLog push ----

    [Theory]
    [InlineData(0, 3)]
    [InlineData(-3, 501)] // two pages of 500
    public void CommitOpLogSendsTheDayAndMarksItsRowsSynced(int days, int count)
    {
        // days is 0 for today, or -3 for a day three days back.
        var date = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd");
        var dao = DaoManager.Get().OpDetailLogDao();
        var logs = Enumerable.Range(0, count).Select(i =>
            new OpLogModel("其他", ShopConfigUtils.Get().GetCurStaff(), "提交测试" + i) { date = date, flag_id = Guid.NewGuid().ToString("N") }).ToList();
        dao.Insert(logs);

        var result = new CommitOpLogTask(date).Exec();

        Assert.True(result.IsSucceed, result.ErrMsg);
        Assert.Equal(3, result.Data.status);
        // The offset reaches at least the number sent; with 501 logs this takes a second page
        // after the first 500.
        Assert.True(result.Data.offset >= count);
        var ids = logs.Select(l => l.flag_id).ToHashSet();
        // Every one of this test's rows must now be flagged as synced.
        Assert.Equal(count, dao.Query(1000, 0, "sync_flag = 1").Count(l => ids.Contains(l.flag_id)));
        // only an earlier day is reported as a fetch task with its progress
        Assert.Equal(days != 0, result.Data.taskId > 0);
    }

    // ---- the Reporter timer uploads the cash-operation log ----

    [Fact]
    public void ReporterUploadsQueuedOpLogsOnItsTimerAndDropsThem()
    {
        var detail = "上报测试" + Guid.NewGuid().ToString("N");
        Reporter.Get().put(Reporter.TYPE_SCAN_OTHER, detail);
        var dao = DaoManager.Get().OpLogDao();
        bool Queued() => dao.Query(500, 0, null).Any(m => m.operate_detail == detail);

        WaitFor(Queued, 5, "操作日志没有存入 OpLogDao");
        // The timer has up to 40 s to upload the queued log and remove it from OpLogDao.
        WaitFor(() => !Queued(), 40, "操作日志没有上报");
        // Once uploaded, the log is found in OpDetailLogDao.
        Assert.Contains(DaoManager.Get().OpDetailLogDao().Query(5000, 0, null), m => m.operate_detail == detail);
    }

    // ---- helpers ----

    sealed class PushWatcher : WebSocketWatcher
    {
        /// <summary>
        /// Filled from OnMessage under a lock on the list itself; tests read it while pushes keep
        /// arriving.
        /// </summary>
        public readonly List<string> Types = new();
        public void OnOpen() { }
        public void OnError(Exception exception) { }
        public void OnClose() { }

        // the till reads a push as MainWindow.OnMessage does: an envelope whose msg is a PushData
        public void OnMessage(string msg)
        {
            var model = JsonUtils.FromJson<WebSocketDataModel>(msg, true);
            // The envelope's msg is itself JSON and is parsed a second time as PushData; a missing
            // msg or a failed parse adds nothing.
            var data = model?.msg == null ? null : JsonUtils.FromJson<PushData>(model.msg.ToString(), true);
            lock (Types) if (data != null) Types.Add(data.type);
        }
    }

    /// <summary>
    /// A JSON array holding one cash order of 3.00; passing an empty no gives an order that cannot
    /// be uploaded.
    /// </summary>
    static string OrderJson(string no) =>
        "[{\"no\":\"" + no + "\",\"price\":\"3.00\",\"original_price\":\"3.00\",\"finish_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
        "\",\"pay_list\":[{\"name\":\"现金支付\",\"type\":\"支付\",\"price\":\"3.00\"}]}]";

    /// <summary>A full online load, and the wait for its rows in ProductDao (stored in the background).</summary>
    static lorverel.module.runnable.task.result.LoadProTaskResult LoadOnline()
    {
        // Forced online, so the load ignores whatever version is stored locally.
        Pace();
        var result = new LoadProListTask().setForceOnlineLoad(true).Exec();
        Assert.True(result.IsSucceed, result.ErrMsg);
        var count = ProPool.Get().MapProIdPro.Count;
        // ProductDao is written in the background; the wait ends when the saved products match the
        // pool's count.
        WaitFor(() => SavedProducts().Count == count, 5, "商品没有存入 ProductDao");
        return result.Data;
    }

    /// <summary>Puts a library into ProductDao that only one product, unknown to the stand-in, is in.</summary>
    static void StoreLocalLibrary()
    {
        var product = new Product { proid = "9901", no = "99010", name = "离线商品", bar_code = LocalOnly, price = "1.00", cate_id = "111" };
        // Identical string literals are interned in C#, so this lock and the one in SavedProducts
        // share one object and do not interleave.
        lock ("Save2db")
        {
            DaoManager.Get().ProductDao().DeleteAll();
            DaoManager.Get().ProductDao().Insert(new List<string> { JsonUtils.ToJson(new List<Product> { product }) });
        }
    }

    static List<Product> SavedProducts()
    {
        lock ("Save2db")
            return DaoManager.Get().ProductDao().QueryAll().SelectMany(json => JsonUtils.FromJson<List<Product>>(json, true) ?? new()).ToList();
    }

    // the till allows 6 calls of one URL in 5 s: the product loads here keep under that
    static readonly Queue<DateTime> sLoads = new();
    /// <summary>
    /// Keeps the times of recent loads; the loop drops those older than 5.5 s. With four still
    /// inside the window, it sleeps until the oldest one is 5.5 s old. Example: loads at 0, 1, 2
    /// and 3 s and a call at 4 s give a sleep of 5.5 − 4 = 1.5 s.
    /// </summary>
    static void Pace()
    {
        while (sLoads.Count > 0 && DateTime.Now - sLoads.Peek() > TimeSpan.FromSeconds(5.5)) sLoads.Dequeue();
        if (sLoads.Count >= 4) Thread.Sleep(TimeSpan.FromSeconds(5.5) - (DateTime.Now - sLoads.Dequeue()));
        sLoads.Enqueue(DateTime.Now);
    }

    /// <summary>A scan payment the stand-in keeps pending until it is queried (a WeChat payment code).</summary>
    string ScanPay(string orderNo) =>
        (string)Stand("FastApi/offlinePay", ("auth_code", "13" + Random.Shared.NextInt64(1000_0000_0000_0000, 9999_9999_9999_9999)),
            ("no", orderNo), ("price", "3.00"))["pay_no"];

    /// <summary>
    /// The server's current product version, compared with the version the tasks store.
    /// </summary>
    string LatestVersion() => (string)Stand("api/Product/getCurrVersion")["result"]["latest_version_id"];

    /// <summary>
    /// Fails the test at once if the server refuses the edit.
    /// </summary>
    void EditPrice(string proid, string price) =>
        Assert.Equal("0", (string)Stand("api/CashApi/editProduct", ("goods", "{\"proid\":\"" + proid + "\",\"price\":\"" + price + "\"}"))["errcode"]);

    /// <summary>Asks the stand-in directly (setup and checks only).</summary>
    JsonNode Stand(string path, params (string, string)[] form)
    {
        // Posts the pairs as a form and blocks on the result; the body is parsed as JSON without
        // checking the status code.
        using var http = new HttpClient();
        var body = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        var res = http.PostAsync(mServer.Host + "/" + path, body).GetAwaiter().GetResult();
        return JsonNode.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Returns the ids as sorted strings so that lists from different sources can be compared
    /// whatever their order.
    /// </summary>
    static IEnumerable<string> Ids(JsonNode list, string key = "id") =>
        list.AsArray().Select(n => n[key].ToString()).OrderBy(i => i).ToList();

    /// <summary>
    /// Polls every 100 ms; once the deadline has passed while done is still false, the assert fails
    /// with the given message.
    /// </summary>
    static void WaitFor(Func<bool> done, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, what);
            Thread.Sleep(100);
        }
    }
}
