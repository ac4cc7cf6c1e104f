// Stand-in for lorverel's cloud backend (wwj /FastApi and /FastOrderApi, tp5 /api, lorsalia /v2), the payment
// gateway (/order, /query, /api/ttSaas) and the websocket push (/ws), on one port, for tests and
// local runs. Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:PORT
// The program reaches it through the ini key api_host (see README). Answers come from Store (seeded from data/).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using StubServer;

StubHost.Create(args).Run();

/// <summary>Builds the stand-in (tests start it in-process with StartAsync on a free port).</summary>
public static class StubHost {
    public static WebApplication Create(string[] args) {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "data"));
        var api = new Api(store);
        var sockets = new List<WebSocket>();
        store.Pushed += msg => {
            WebSocket[] all;
            lock (sockets) all = sockets.ToArray();
            // one send at a time on a socket: pushes are sent in turn (a till that stalls is skipped after 1 s)
            foreach (var ws in all.Where(w => w.State == WebSocketState.Open)) {
                try { ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, CancellationToken.None).Wait(1000); }
                catch (Exception) { /* the till went away */ }
            }
        };

        app.UseWebSockets();
        app.Map("/ws", async ctx => {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            // the push channel of one till: ws?sn=..&shop_id=..; only the stand-in's shop is served
            if (ctx.Request.Query["shop_id"] != Store.S(store.Shop["id"])) { ctx.Response.StatusCode = 403; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (sockets) sockets.Add(ws);
            var buf = new byte[4096];
            try {
                while (ws.State == WebSocketState.Open) {
                    var r = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                }
            } catch (Exception) { /* the till went away */ }
            lock (sockets) sockets.Remove(ws);
        });
        // the page a phone opens when it scans the gateway's login QR code: confirms the login for the staff with that phone
        app.MapGet("/qr/{id}", (string id, string phone) => {
            lock (store.Lock) {
                if (!store.QrCodes.TryGetValue(id, out var qr)) return Results.NotFound();
                var staff = store.StaffBy(phone ?? "");
                if (staff == null) return Results.NotFound();
                qr["status"] = "00";
                qr["phone"] = Store.S(staff["tel"]);
                return Results.Text("已确认登录");
            }
        });
        app.MapMethods("/{**path}", new[] { "GET", "POST" }, api.Handle);
        return app;
    }
}
