using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using lorverel.hardware.led;
using lorverel.hardware.scale;
using lorverel.hardware.scale.aiscale;
using lorverel.hardware.scale.aiscale.sfai;
using lorverel.hardware.scale.dj;
using lorverel.hardware.scangun;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lorverel.Tests;

/// <summary>Records what a scale driver reports, in order ("get:1244", "keep:1244", "floating").</summary>
sealed class ScaleEvents : ScaleWeighListener
{
    public readonly List<string> Seen = new();
    public void OnGet(float gWeight) => Seen.Add("get:" + Math.Round(gWeight, 1));
    public void OnKeep(float weight) => Seen.Add("keep:" + Math.Round(weight, 1));
    public void OnFloating() => Seen.Add("floating");
}

/// <summary>The scan-gun buffer as ScanGunHelper drives it, with its done action called on the pool thread
/// (the program hops to the UI thread there, which does not exist here).</summary>
sealed class ScanBuffer : LoopCheckTask
{
    public readonly BlockingCollection<TaskResult<string>> Done = new();
    public ScanBuffer()
    {
        mCallBackRunOnUIThread = false;
        SetDoneAction(r => Done.Add(r));
    }

    public TaskResult<string> Next(int timeoutMs = 5000) =>
        Done.TryTake(out var r, timeoutMs) ? r : throw new TimeoutException("scan buffer did not finish");
}

/// <summary>The Sfai AI recognition service stand-in on its fixed address 127.0.0.1:5566: every request is
/// "FEEE_" + json + "_EEEF" and gets a reply framed the same way.</summary>
sealed class SfaiService : IDisposable
{
    readonly TcpListener mListener = new(IPAddress.Loopback, 5566);
    readonly Func<JObject, JObject> mAnswer;
    public readonly ConcurrentQueue<string> Frames = new();

    public SfaiService(Func<JObject, JObject> answer)
    {
        mAnswer = answer;
        mListener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        try
        {
            while (true)
            {
                var client = await mListener.AcceptTcpClientAsync();
                _ = Task.Run(() =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var buf = new byte[4096];
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            var frame = Encoding.UTF8.GetString(buf, 0, n);
                            Frames.Enqueue(frame);
                            if (!frame.StartsWith("FEEE_") || !frame.EndsWith("_EEEF")) return;
                            var reply = mAnswer(JObject.Parse(frame[5..^5]));
                            var bytes = Encoding.UTF8.GetBytes("FEEE_" + reply.ToString(Newtonsoft.Json.Formatting.None) + "_EEEF");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                });
            }
        }
        catch (Exception) { }
    }

    public void Dispose() => mListener.Stop();
}

/// <summary>A pseudo terminal: the program opens the slave end as its serial port, the test reads the master end.</summary>
sealed class PseudoSerialPort : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int fd; public short events; public short revents; }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);

    readonly int mMaster;
    public readonly string SlaveName;

    public PseudoSerialPort()
    {
        mMaster = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
        if (mMaster < 0 || grantpt(mMaster) != 0 || unlockpt(mMaster) != 0) throw new IOException("no pty");
        SlaveName = Marshal.PtrToStringAnsi(ptsname(mMaster));
    }

    /// <summary>Runs write (which opens and closes the slave) and returns every byte it sent.</summary>
    public byte[] Capture(Action write)
    {
        var got = new List<byte>();
        var writer = Task.Run(write);
        var buf = new byte[256];
        var until = DateTime.Now.AddSeconds(5);
        while (DateTime.Now < until)
        {
            var fds = new[] { new PollFd { fd = mMaster, events = 1 } };
            var ready = poll(fds, 1, 100);
            if (ready > 0 && (fds[0].revents & 1) != 0)
            {
                var n = (int)read(mMaster, buf, buf.Length);
                if (n > 0) { got.AddRange(buf.Take(n)); continue; }
            }
            if (writer.IsCompleted) break;
        }
        writer.Wait();
        return got.ToArray();
    }

    public void Dispose() => close(mMaster);
}

[Collection("backend")]
public class HardwareTests : IClassFixture<TillLogin>
{
    // ---------------- weighed goods: 顶尖 (DJ) IS1 callback ----------------

    [Theory]
    [InlineData("S", "+", "1.244", "get:1244|keep:1244", true)]
    [InlineData("U", "-", "0.500", "get:-500|floating", false)]
    public void DjCallbackReportsGramsAndStability(string status, string sign, string kg, string expected, bool keep)
    {
        var scale = new DjScale();
        var events = new ScaleEvents();
        scale.setListener(events);

        scale.DisplayIS1Info(status, sign, kg, "kg", 0);

        Assert.Equal(expected, string.Join("|", events.Seen));
        Assert.Equal(keep, scale.isWeighKeep());
    }

    [Fact]
    public void DjCallbackHandlesOneReadingPerTimerTickAndNoneWhilePaused()
    {
        var scale = new DjScale();
        var events = new ScaleEvents();
        scale.setListener(events);

        scale.DisplayIS1Info("S", "+", "1.000", "kg", 0);
        scale.DisplayIS1Info("S", "+", "2.000", "kg", 0);   // same tick: dropped
        scale.canInvoke = false;                             // what the 200 ms timer does
        scale.pause();
        scale.DisplayIS1Info("S", "+", "3.000", "kg", 0);   // paused: dropped
        scale.canInvoke = false;
        scale.@continue();
        scale.DisplayIS1Info("U", "+", "4.000", "kg", 0);

        Assert.Equal("get:1000|keep:1000|get:4000|floating", string.Join("|", events.Seen));
    }

    // ---------------- scan gun: keystrokes gathered into whole codes ----------------

    [Fact]
    public void ScanBufferEndsACodeOnEnterAndStartsTheNextOneEmpty()
    {
        var scan = new ScanBuffer();
        scan.SetInterval(10000);   // only the Enter key can end the code within the wait below

        // ScanGunHelper.Analysis: an inactive buffer is reset, then each key's text is appended. The keys come
        // in one burst, as queued TextInput events do when the UI thread was busy during the scan.
        void Type(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (!scan.Active()) scan.Reset();
                scan.Append(key);
            }
        }
        Type("6901", "234", "567890", "\r");
        var first = scan.Next();
        Type("2001", "\r");
        var second = scan.Next();

        Assert.True(first.IsSucceed);
        Assert.Equal("6901234567890", first.Data);
        Assert.Equal("2001", second.Data);
    }

    [Fact]
    public void ScanBufferEndsACodeAfterTheQuietInterval()
    {
        var scan = new ScanBuffer();
        scan.SetInterval(300);
        scan.Reset();
        scan.Append("12");
        Thread.Sleep(100);
        scan.Append("34");   // within the interval: same code

        var res = scan.Next();

        Assert.True(res.IsSucceed);
        Assert.Equal("1234", res.Data);
        Assert.False(scan.Active());
    }

    [Fact]
    public void ScanBufferCancelledFailsSoTheListenerIsNotCalled()
    {
        var scan = new ScanBuffer();
        scan.SetInterval(5000);
        scan.Reset();
        scan.Append("69");
        scan.Canceled = true;

        var res = scan.Next();

        Assert.False(res.IsSucceed);
        Assert.Equal("键盘轮询已取消", res.ErrMsg);
    }

    // ---------------- customer LED pole display ----------------

    [Theory]
    // clear (0x0C + newline), ESC s <mode>, then ESC Q A <digits> CR
    [InlineData("12.50", ShowType.Total, "0C 0A 1B 73 02 1B 51 41 31 32 2E 35 30 0D")]
    [InlineData("3.00", ShowType.Change, "0C 0A 1B 73 04 1B 51 41 33 2E 30 30 0D")]
    [InlineData("", ShowType.Clear, "0C 0A 1B 73 00")]
    public void LedDisplaySendsClearModeAndValue(string data, ShowType type, string expectedHex)
    {
        using var pty = new PseudoSerialPort();
        var led = new Led(pty.SlaveName, 9600, "One", 8);

        var sent = pty.Capture(() => led.Display(data, type));

        Assert.Equal(expectedHex, BitConverter.ToString(sent).Replace("-", " "));
    }

    // ---------------- AI scale: Sfai over 127.0.0.1:5566, behind its licence ----------------

    // the stand-in refuses every licence: activation (202) fails and the licence query (203) says not activated
    static JObject Answer(JObject req) => (int)req["cmd"] switch
    {
        210 => new JObject { ["status"] = 0, ["message"] = "Success" },
        202 => new JObject { ["status"] = 1, ["message"] = "激活码无效" },
        203 => new JObject { ["status"] = 0, ["message"] = "unactivated" },
        _ => new JObject { ["status"] = 1, ["message"] = "unknown cmd" }
    };

    [Fact]
    public void AiScaleConnectsOpensCameraThenStopsAtTheLicenceGate()
    {
        using var service = new SfaiService(Answer);
        GlobalSetting.Get().DeviceSetting.ScaleBrand = "无";   // any brand but 佰伦斯 uses the Sfai service
        var ai = AiScaleManager.Get();

        // CashierFragment.LoadSetting with AI switched on: connect, then the licence gate, which stays shut
        ai.Init();
        Assert.False(ai.IsAIActive());
        Assert.True(service.Frames.TryDequeue(out var camera));
        Assert.Equal("FEEE_{\"cmd\":210,\"cameraId\":0}_EEEF", camera);
        Assert.True(service.Frames.TryDequeue(out var active));
        Assert.Equal("FEEE_{\"cmd\":203}_EEEF", active);
        Assert.True(service.Frames.IsEmpty);   // behind the shut gate no recognition is asked
    }

    [Fact]
    public void SfaiActivationSendsTheShopAndLicenceAndKeepsTheServicesRefusal()
    {
        const string license = "LIC-8888-0001";
        using var service = new SfaiService(Answer);
        var shop = lorverel.module.shop.ShopConfigUtils.Get().GetShop();

        var res = new Sfai().active("S1001", license);

        Assert.False(res.IsSuccess());
        Assert.Equal("激活码无效", res.message);
        Assert.True(service.Frames.TryDequeue(out var frame));
        var data = JObject.Parse(frame[5..^5]);
        Assert.Equal(202, (int)data["cmd"]);
        Assert.Equal(license, (string)data["data"]["license"]);
        Assert.Equal("S1001", (string)data["data"]["storeNo"]);
        Assert.Equal(shop.company_id, (string)data["data"]["merchant"]);
        Assert.Equal(shop.name, (string)data["data"]["shopName"]);
    }
}
