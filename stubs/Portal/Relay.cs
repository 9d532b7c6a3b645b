// Stand-in for the portal's web relay under play/v1/: check, ticket, and the WebSocket streams
// login, zone and voice, bridged to the game server stand-in. A session (account + X-RF-Session)
// learns the zone endpoint from the world-select reply and the voice endpoint from the voice
// notice, and the next streams of that session go there; the bytes pass unchanged.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace Standin;

public sealed class Relay
{
    readonly Accounts _accounts;
    readonly GameServer _game;
    readonly bool _tickets;
    // ticket -> (account, issued, session it is bound to once used)
    readonly ConcurrentDictionary<string, (Account Account, DateTime Issued, string Session)> _issued = new();
    readonly ConcurrentDictionary<string, IPEndPoint[]> _sessions = new();   // [zone, voice]

    public Relay(Accounts accounts, GameServer game, bool tickets) { _accounts = accounts; _game = game; _tickets = tickets; }

    public void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.MapGet("/play/v1/check", ctx => Auth(ctx, null, out _) is { } refused ? refused : Program.Reply(ctx, 200, new { ok = true }));
        app.MapPost("/play/v1/ticket", ctx =>
        {
            if (Auth(ctx, null, out var a) is { } refused) return refused;
            if (!_tickets) return Program.Reply(ctx, 404, new { code = "no_ticket" });
            var t = "t1." + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _issued[t] = (a, DateTime.UtcNow, null);
            Program.Log("relay: ticket for " + a.Login);
            return Program.Reply(ctx, 200, new { ticket = t });
        });
        app.Map("/play/v1/{kind}", Stream);
    }

    // Null when the request may go on, else the refusal that was sent.
    Task Auth(HttpContext ctx, string session, out Account a)
    {
        a = null;
        if (ctx.Request.Headers["X-RF-Proto"] != "1") return Program.Reply(ctx, 400, new { code = "bad_proto" });
        var token = Regex.Match(ctx.Request.Headers.Authorization.ToString(), "^Bearer (.+)$").Groups[1].Value;
        a = _accounts.ByToken(token);
        if (a == null && session != null && _issued.TryGetValue(token, out var t)
            && (t.Session == session || (t.Session == null && DateTime.UtcNow - t.Issued < TimeSpan.FromSeconds(120))))
        {
            _issued[token] = (t.Account, t.Issued, session);
            a = t.Account;
        }
        if (a == null) return Program.Reply(ctx, 401, new { code = "bad_token" });
        if (a.State != "approved") return Program.Reply(ctx, 403, new { code = "not_approved" });
        return null;
    }

    async Task Stream(HttpContext ctx)
    {
        var kind = (string)ctx.Request.RouteValues["kind"];
        var session = ctx.Request.Headers["X-RF-Session"].ToString();
        if (!Regex.IsMatch(session, "^[0-9a-f]{32}$")) { await Program.Reply(ctx, 400, new { code = "bad_session" }); return; }
        if (kind is not ("login" or "zone" or "voice")) { await Program.Reply(ctx, 404, new { code = "not_found" }); return; }
        if (Auth(ctx, session, out var a) is { } refused) { await refused; return; }
        var learned = _sessions.GetOrAdd(a.Login + "/" + session, _ => new IPEndPoint[2]);
        var to = kind == "login" ? new IPEndPoint(IPAddress.Loopback, _game.LoginPort)
            : kind == "zone" ? learned[0] ?? new IPEndPoint(IPAddress.Loopback, _game.ZonePort)
            : learned[1] ?? new IPEndPoint(IPAddress.Loopback, _game.VoicePort);
        if (!IPAddress.IsLoopback(to.Address)) { await Program.Reply(ctx, 502, new { code = "game_unreachable" }); return; }
        if (kind == "voice") { await Voice(await ctx.WebSockets.AcceptWebSocketAsync(), to, a.Login); return; }
        var tcp = new TcpClient();
        try { using var cts = new CancellationTokenSource(5000); await tcp.ConnectAsync(to, cts.Token); }
        catch (Exception) { tcp.Dispose(); await Program.Reply(ctx, 502, new { code = "game_unreachable" }); return; }
        using (tcp)
        using (var ws = await ctx.WebSockets.AcceptWebSocketAsync())
        {
            Program.Log($"relay: {kind} stream of {a.Login} to {to}");
            var s = tcp.GetStream();
            var frames = new Frames();
            var up = Task.Run(async () =>
            {
                var buf = new byte[16384];
                for (WebSocketReceiveResult r; (r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), default)).MessageType != WebSocketMessageType.Close; )
                    await s.WriteAsync(buf.AsMemory(0, r.Count));
                tcp.Client.Shutdown(SocketShutdown.Send);
            });
            var down = Task.Run(async () =>
            {
                var buf = new byte[16384];
                for (int n; (n = await s.ReadAsync(buf)) > 0; )
                {
                    foreach (var f in frames.Feed(buf, 0, n))
                    {
                        if (kind == "login" && f.Item1 == 0x15 && f.Item2 == 0x08 && f.Item3.Length >= 7 && f.Item3[0] == 0) learned[0] = IPEndPoint.Parse(Frames.Endpoint(f.Item3, 1));
                        if (kind == "zone" && f.Item1 == 0x5A && f.Item2 == 0x01 && f.Item3.Length >= 30) learned[1] = IPEndPoint.Parse(Frames.Endpoint(f.Item3, 21));
                    }
                    await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, default);
                }
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
            });
            try { await Task.WhenAny(up, down); }
            catch (Exception e) { Program.Log("relay: " + kind + ": " + e.Message); }
            if (ws.State == WebSocketState.Open) try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch (Exception) { }
            Program.Log($"relay: {kind} stream of {a.Login} closed");
        }
    }

    static async Task Voice(WebSocket ws, IPEndPoint to, string login)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Program.Log($"relay: voice stream of {login} to {to}");
        var back = Task.Run(async () =>
        {
            while (true) { var d = await udp.ReceiveAsync(); await ws.SendAsync(d.Buffer.AsMemory(0, Math.Min(2048, d.Buffer.Length)), WebSocketMessageType.Binary, true, default); }
        });
        try
        {
            var buf = new byte[2048];
            for (WebSocketReceiveResult r; (r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), default)).MessageType != WebSocketMessageType.Close; )
                await udp.SendAsync(buf, r.Count, to);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch (Exception e) { Program.Log("relay: voice: " + e.Message); }
    }
}
