/*
 * Exercises the program's core from outside: how its HTTP requester signs requests and limits them
 * per address, the success code of each answer envelope, expiring local values, the task stacks
 * and how a task's failure becomes its result. A class fixture logs in once, so requests carry the
 * session, shop and token. Requests go to a local HttpListener peer that records each POST and
 * returns one fixed answer, and they are sent through the program's internal PostSync, reached by
 * reflection. Each TaskManager test uses a fresh tag, so its stack is its own, and waits have
 * timeouts, so a stalled stack fails the test instead of hanging it.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.net.payresult;
using lorverel.net.RestCsharp;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.net.result.syvirio;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>Logs in online once for the class: requests then carry the session, shop and token as the till's do.</summary>
public sealed class CoreLogin
{
    public CoreLogin()
    {
        // Every test in the class needs this login to succeed first; shop "1001" is what
        // pos_shop_id and LocalData.Init("1001") rely on below.
        var result = new LoginTask("1001", "001", "123456").Exec();
        Assert.True(result.IsSucceed, result.ErrMsg);
    }
}

/// <summary>
/// The core every job rests on: HttpRequester's signing and client-side rate limit, the success rules of the
/// answer envelopes, LocalData's expiring values, TaskManager's stacks and BaseTask's error flow.
/// </summary>
[Collection("backend")]
public class CoreTests : IClassFixture<CoreLogin>
{
    /// <summary>
    /// Only the backend's host is read from it, to show that the peer lies elsewhere.
    /// </summary>
    readonly StubServerFixture mServer;

    /// <summary>
    /// The login parameter is unused, but asking for it makes xUnit build the fixture, and so log
    /// in, before the tests run.
    /// </summary>
    public CoreTests(StubServerFixture server, CoreLogin login) => mServer = server;

    // ---- HttpRequester: every request is signed ----

    [Theory]
    [InlineData("", "YOUR_SIGN_KEY")]
    [InlineData("WWJ", "YOUR_WWJ_SIGN_KEY")]
    public void RequestIsSignedOverItsSortedFieldsWithTheSecret(string requestType, string secret)
    {
        using var peer = new FormPeer();
        // Because the peer's address is not the backend's, the signing key can depend on
        // requestType alone: an empty type takes one secret and "WWJ" the other.
        Assert.DoesNotContain(mServer.Host, peer.Url); // not a wwj address: the key follows requestType alone

        // The value "九 & 十" holds a space and an '&', so it must be encoded on the way out to
        // arrive whole, as checked below.
        var res = PostSync<BaseResult>(peer.Url + "sign", requestType, ("zeta", "九 & 十"), ("alpha", "1"), ("empty", ""));

        Assert.True(res.IsSucceed(), res.getErrMsg());
        // Exactly one request may reach the peer, and its token header must be the TOKEN that
        // LocalData holds.
        var (form, token, _) = Assert.Single(peer.Requests);
        foreach (var k in new[] { "ver_no", "timestamp", "nonce_str", "appid", "sn", "sessionid", "pos_shop_id", "device_flag", "fromv2" })
            Assert.False(string.IsNullOrEmpty(form.GetValueOrDefault(k)), k);
        Assert.Equal("1001", form["pos_shop_id"]);
        Assert.Equal("九 & 十", form["zeta"]);
        Assert.Equal(("retail", "retail"), (form["app"], form["from"]));
        // The expected sign covers every received field but sign, sorted by ordinal key, each
        // written as key=value&, with key=secret added last. For example
        // "alpha=1&app=retail&…&zeta=九 & 十&key=secret" is hashed with MD5 and compared as
        // uppercase hex.
        var text = string.Concat(form.Where(kv => kv.Key != "sign").OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value + "&")) + "key=" + secret;
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))), form["sign"]);
        Assert.Equal(LocalData.Get("TOKEN"), token);
        Assert.NotEmpty(token);
    }

    // ---- HttpRequester: client-side rate limit, per address ----

    [Fact]
    public void SeventhCallToAnAddressWithinFiveSecondsIsRefusedUntilTheWindowPasses()
    {
        using var peer = new FormPeer();
        var url = peer.Url + "limit";

        // Six calls to the same URL pass; the seventh throws before anything is sent.
        for (var i = 0; i < 6; i++) Assert.True(PostSync<BaseResult>(url).IsSucceed(), "call " + (i + 1));
        var refused = Assert.ThrowsAny<Exception>(() => PostSync<BaseResult>(url));

        Assert.Contains("请求次数太过频繁", refused.Message);
        Assert.Equal(6, peer.Requests.Count); // the refused call sends nothing
        Assert.True(PostSync<BaseResult>(peer.Url + "other").IsSucceed()); // another address has its own count
        // Requests ends at 8: the six passing calls, the one to "other" and this last call once
        // the window has passed.
        Thread.Sleep(5300); // the refusal restarted the window
        Assert.True(PostSync<BaseResult>(url).IsSucceed());
        Assert.Equal(8, peer.Requests.Count);
    }

    // ---- payment gateway: JSON body signed with the terminal key (the sign-in itself with the fixed key) ----

    [Theory]
    [InlineData(false, "0000", null)]
    [InlineData(true, "0000", null)]
    [InlineData(false, "1001", "商户不存在")]
    public void GatewayRequestIsSignedWithTheTerminalKey(bool signIn, string code, string refusal)
    {
        // The pay channel is shared by the whole program, so its device id, terminal key and
        // serial are set to known values and restored in finally.
        var channel = DirectPayChannelUtils.Get();
        var (device, key, serial) = (channel.deviceId, channel._BusinessSignIn, channel._ChannelInfo.serialNo);
        using var peer = new FormPeer("{\"code\":\"" + code + "\",\"msg\":\"" + (refusal ?? "成功") + "\",\"respData\":{\"bizCode\":\"0000\",\"tranSts\":\"SUCCESS\"}}");
        try
        {
            (channel.deviceId, channel._BusinessSignIn, channel._ChannelInfo.serialNo) = ("DEV-CORE", "TERMINAL-KEY", "SN-CORE");
            var args = new Map<string, string>();
            args.Put("mno", "M1001");
            args.Put("amt", "12.5");

            GetPayResult res = null;
            // Record.Exception keeps a refusal as a value, not a failure; res then stays null.
            var error = Record.Exception(() => res = RequesterPostUtils.PostSync<GetPayResult>(peer.Url + "order/reverseScan", args, signIn));

            var body = JsonNode.Parse(Assert.Single(peer.Requests).Body).AsObject();
            // reqData arrives as a JSON string inside the body, so it is parsed a second time.
            Assert.Equal(("M1001", "12.5"), ((string)JsonNode.Parse((string)body["reqData"])["mno"], (string)JsonNode.Parse((string)body["reqData"])["amt"]));
            // A sign-in sends version "0.0" with the serial as deviceId; other calls send "1.0"
            // with the device id.
            Assert.Equal((signIn ? "0.0" : "1.0", signIn ? "SN-CORE" : "DEV-CORE"), ((string)body["version"], (string)body["deviceId"]));
            var text = string.Concat(body.Where(kv => kv.Key != "sign").OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + (string)kv.Value + "&")) + "key=" + (signIn ? "YOUR_SIGN_KEY" : "TERMINAL-KEY");
            // Unlike the form check above, the case of the hex digits is not fixed here.
            Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))), (string)body["sign"], ignoreCase: true);
            if (refusal == null)
            {
                Assert.Null(error);
                Assert.True(res.IsSucceed());
                Assert.Equal("SUCCESS", res.respData.tranSts);
            }
            else Assert.Contains(refusal, error?.Message);
        }
        finally
        {
            (channel.deviceId, channel._BusinessSignIn, channel._ChannelInfo.serialNo) = (device, key, serial);
        }
    }

    // ---- success rule of each answer envelope, as the program parses the answers ----

    [Theory]
    [InlineData("W", "{\"errcode\":\"0\",\"errmsg\":\"ok\"}", true, false)]
    [InlineData("W", "{\"errcode\":\"00\",\"errmsg\":\"错\"}", false, false)]
    [InlineData("W", "{\"errcode\":\"NEED_QUERY\"}", false, true)]
    [InlineData("L", "{\"code\":\"0\",\"msg\":\"ok\",\"data\":{}}", true, false)]
    [InlineData("L", "{\"errcode\":\"0\",\"code\":\"1\",\"msg\":\"错\"}", false, false)]
    [InlineData("Tq", "{\"code\":\"200\",\"msg\":\"ok\"}", true, false)]
    [InlineData("Tq", "{\"code\":\"0\"}", false, false)]
    [InlineData("Pay", "{\"code\":\"0000\",\"respData\":{}}", true, false)]
    [InlineData("Pay", "{\"code\":\"0\"}", false, false)]
    public void EachEnvelopeSucceedsOnlyOnItsOwnCode(string envelope, string json, bool succeed, bool needQuery)
    {
        // Each envelope has its own success rule: W succeeds only on errcode "0" ("00" fails) and
        // flags NEED_QUERY; L checks code, not errcode; Tq needs code "200"; Pay needs "0000".
        switch (envelope)
        {
            case "W":
                var w = JsonUtils.FromJson<BaseResult>(json);
                Assert.Equal((succeed, needQuery), (w.IsSucceed(), w.NeedQuery()));
                break;
            case "L":
                // On failure, LorsaliaResult takes its error message from msg.
                var l = JsonUtils.FromJson<LorsaliaResult<Dictionary<string, string>>>(json);
                Assert.Equal(succeed, l.IsSucceed());
                if (!succeed) Assert.Equal("错", l.getErrMsg());
                break;
            case "Tq":
                Assert.Equal(succeed, JsonUtils.FromJson<TqBaseResult>(json).IsSucceed());
                break;
            default:
                Assert.Equal(succeed, JsonUtils.FromJson<GetPayResult>(json).IsSucceed());
                break;
        }
    }

    // ---- LocalData: values with an expiry are dropped once it has passed ----

    [Fact]
    public void ExpiredLocalValueIsGoneAfterReloadWhileOthersStay()
    {
        // The GUID suffixes keep values left over from earlier runs from touching this test.
        var (expiring, lasting, dayLong) = ("CORE_EXP_" + Guid.NewGuid().ToString("N"), "CORE_KEEP_" + Guid.NewGuid().ToString("N"), "CORE_DAY_" + Guid.NewGuid().ToString("N"));
        // The lifetime is given in days, so 1/86400 of a day is one second.
        LocalData.Put(expiring, "过期", 1f / 86400); // one second
        LocalData.Put(lasting, "一直");
        LocalData.PutObj(dayLong, new List<string> { "a", "b" });
        Assert.Equal("过期", LocalData.Get(expiring));

        Thread.Sleep(2100);
        // Reloading after 2.1 s shows that expiry is applied when values are loaded: the expired
        // key then reads as "".
        LocalData.Init("1001");

        Assert.Equal("", LocalData.Get(expiring));
        Assert.Equal("一直", LocalData.Get(lasting));
        Assert.Equal(new List<string> { "a", "b" }, LocalData.Get<List<string>>(dayLong));
    }

    // ---- TaskManager: a stack runs what it is given, one at a time, in order ----

    [Fact]
    public void StackedTasksRunOneAtATimeInOrderEvenPastAFailure()
    {
        // A fresh tag gives this test a stack of its own.
        var tag = "CORE_" + Guid.NewGuid().ToString("N");
        var ran = new List<int>();
        var running = 0;
        var overlapped = false;
        using var done = new CountdownEvent(5);
        for (var i = 0; i < 5; i++)
        {
            var n = i;
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                if (Interlocked.Increment(ref running) > 1) overlapped = true;
                // Tasks sleep 40, 32, 24, 16 and 8 ms, so tasks run side by side would finish out
                // of order and fail the order check.
                Thread.Sleep(40 - n * 8); // earlier tasks take longer
                lock (ran) ran.Add(n);
                Interlocked.Decrement(ref running);
                done.Signal();
                // Task 1 throws after it has signalled, so the tasks after it must still run.
                if (n == 1) throw new InvalidOperationException("任务失败");
            }), tag, 50);
        }

        // The cap of 50 is above five, so no task is dropped.
        Assert.True(done.Wait(10000), "栈里的任务没有全部执行");
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, ran);
        Assert.False(overlapped);
    }

    /// <summary>Tasks added one by one while the stack keeps emptying (voice, prints, logs): each runs exactly once.</summary>
    [Fact]
    public void TaskAddedWhileTheLastOneFinishesRunsOnce()
    {
        var tag = "CORE_" + Guid.NewGuid().ToString("N");
        // The cap equals n, so nothing is dropped; the random spins, seeded for repeatability, add
        // tasks just as the stack empties.
        const int n = 3000;
        var runs = new int[n];
        using var done = new CountdownEvent(n);
        var rnd = new Random(7);
        for (var i = 0; i < n; i++)
        {
            var k = i;
            // Only a task's first run signals, so a second run shows up in the final count instead
            // of upsetting the countdown.
            TaskManager.Get().Add2Stack(new SimpleTask(() => { if (Interlocked.Increment(ref runs[k]) == 1) done.Signal(); }), tag, n);
            Thread.SpinWait(rnd.Next(0, 20000));
        }
        Assert.True(done.Wait(10000), "栈停住了：有任务没有执行");
        // The pause gives any late second run time to happen before runs are counted.
        Thread.Sleep(300);
        Assert.Equal(0, runs.Count(r => r != 1));
    }

    /// <summary>Over the cap the oldest waiting tasks go; the running one finishes and the newest follow it.</summary>
    [Fact]
    public void AStackOverItsCapDropsTheOldestWaitingTasks()
    {
        var tag = "CORE_" + Guid.NewGuid().ToString("N");
        var ran = new List<int>();
        using var gate = new ManualResetEventSlim();
        using var done = new CountdownEvent(3);
        // Five tasks go into a stack capped at 4; the result 0, 3, 4 shows that tasks 1 and 2 were
        // dropped while task 0 ran.
        for (var i = 0; i < 5; i++)
        {
            var n = i;
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                // Task 0 holds the stack until the gate opens, so the others queue behind it; the
                // timeout keeps a failure from hanging.
                if (n == 0) gate.Wait(5000);
                lock (ran) ran.Add(n);
                done.Signal();
            }), tag, 4);
        }
        gate.Set();
        Assert.True(done.Wait(10000), "栈停住了：有任务没有执行");
        Thread.Sleep(300);
        Assert.Equal(new[] { 0, 3, 4 }, ran);
    }

    // ---- BaseTask: how a task's failure becomes its result ----

    [Theory]
    [InlineData("ok", true, "0", null)]
    [InlineData("error", false, "-3", "余额不足")]   // Error(msg, code) keeps its code
    [InlineData("throw", false, "1", "坏了")]         // any other exception is code "1"
    [InlineData("null", false, "1", "网络不给力")]     // CheckResult of no answer
    [InlineData("refused", false, "1", "密码错误")]    // CheckResult of an answer that did not succeed
    public void TaskFailuresBecomeItsResult(string how, bool succeed, string code, string msg)
    {
        // ProbeTask fails in the way named by how; the code and message each way must give are in
        // the InlineData.
        var result = new ProbeTask(how).Exec();

        Assert.Equal((succeed, code), (result.IsSucceed, result.ErrCode));
        if (succeed) Assert.Equal("done", result.Data);
        else Assert.Equal(msg, result.ErrMsg);
    }

    // ---- helpers ----

    sealed class ProbeTask : BaseTask<string>
    {
        readonly string mHow;
        /// <summary>
        /// The callback must not go to a UI thread, because the test host has none.
        /// </summary>
        public ProbeTask(string how) { mHow = how; mCallBackRunOnUIThread = false; }

        protected override string Go()
        {
            switch (mHow)
            {
                case "error": Error("余额不足", "-3"); break;
                case "throw": throw new InvalidOperationException("坏了");
                case "null": CheckResult((BaseResult)null); break;
                case "refused": CheckResult(JsonUtils.FromJson<BaseResult>("{\"errcode\":\"40001\",\"errmsg\":\"密码错误\"}")); break;
            }
            // Reached when none of the cases above stopped Go.
            return "done";
        }
    }

    /// <summary>The program's HttpRequester.PostSync (internal) with its own parameter map.</summary>
    static T PostSync<T>(string url, string requestType = "", params (string Key, string Value)[] args) where T : new()
    {
        var map = new Map<string, string>();
        foreach (var (k, v) in args) map.Put(k, v);
        // It picks the PostSync overload whose second parameter is a Map<string, string> and
        // passes 10 and requestType after the map.
        var post = typeof(LocalData).Assembly.GetType("lorverel.net.HttpRequester.HttpRequester").GetMethods()
            .First(m => m.Name == "PostSync" && m.GetParameters()[1].ParameterType == typeof(Map<string, string>));
        try
        {
            return (T)post.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { url, map, 10, requestType });
        }
        catch (TargetInvocationException e)
        {
            // Unwrapping the reflection wrapper lets tests read the program's own exception
            // message.
            throw e.InnerException!;
        }
    }

    /// <summary>
    /// For calls with no fields and the default request type.
    /// </summary>
    static T PostSync<T>(string url) where T : new() => PostSync<T>(url, "");

    /// <summary>A peer on 127.0.0.1 that records each POST (form fields, token header, raw body) and gives one answer.</summary>
    sealed class FormPeer : IDisposable
    {
        readonly HttpListener mListener = new();
        readonly byte[] mAnswer;
        public readonly string Url;
        public readonly List<(Dictionary<string, string> Form, string Token, string Body)> Requests = new();

        public FormPeer(string answer = "{\"errcode\":\"0\",\"errmsg\":\"ok\"}")
        {
            mAnswer = Encoding.UTF8.GetBytes(answer);
            // Port 0 makes the OS choose a free port, which is released again before HttpListener
            // takes it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            mListener.Prefixes.Add(Url);
            mListener.Start();
            // Serve runs on the thread pool until the listener is closed.
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { c = await mListener.GetContextAsync(); }
                catch { return; }
                var body = await new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                // A JSON body, as the gateway sends, gives an empty form. Otherwise pairs split on
                // '&' and on the first '=', both parts are URL-decoded, and a pair without '='
                // gets an empty value.
                var form = body.StartsWith("{") ? new Dictionary<string, string>() : body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
                // Serve adds on a pool thread while the test thread reads the list.
                lock (Requests) Requests.Add((form, c.Request.Headers["token"], body));
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(mAnswer);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener also stops Serve.
        /// </summary>
        public void Dispose() => mListener.Close();
    }
}
