// Stand-in for the RF Unity portal, its relay and the game server, which cannot be had here: one
// web application bound to 127.0.0.1 only that serves the portal's API (Accounts.cs), its dist/
// download area (Dist.cs) and its relay (Relay.cs), and hosts the game server (GameServer.cs).
// Options: --port (0 picks a free one), --release <folder>, --version, --data <folder>,
// --launcher-exe and --launcher-version (a self-update offer), --game-login-port, --game-zone-port,
// --game-voice-port (0 picks free ones), --pow-bits, --min-fill, --tickets on|off. Once it listens
// it prints one line "ready portal=http://127.0.0.1:<port>/ login=<p> zone=<p> voice=<p>".
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Standin;

public static class Program
{
    public static readonly JsonSerializerOptions Js = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static async Task Main(string[] args)
    {
        string Opt(string name, string def) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
        var release = Opt("--release", null) ?? throw new ArgumentException("--release <folder> is required");
        var data = Path.GetFullPath(Opt("--data", "standin-data"));
        Directory.CreateDirectory(data);
        var game = new GameServer(int.Parse(Opt("--game-login-port", "10001")), int.Parse(Opt("--game-zone-port", "10002")), int.Parse(Opt("--game-voice-port", "10003")));
        var dist = Dist.Build(release, data, Opt("--version", null), Opt("--launcher-exe", null), Opt("--launcher-version", null), game.LoginPort);
        var portal = new Accounts(data, int.Parse(Opt("--pow-bits", "18")), int.Parse(Opt("--min-fill", "8")));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, int.Parse(Opt("--port", "8080"))); k.Limits.MaxRequestBodySize = 20 << 20; });
        var app = builder.Build();
        dist.Map(app);
        portal.Map(app);
        new Relay(portal, game, Opt("--tickets", "on") == "on").Map(app);
        app.MapFallback(ctx => Reply(ctx, 404, new { code = "not_found" }));
        await app.StartAsync();
        var port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
        Console.WriteLine($"ready portal=http://127.0.0.1:{port}/ login={game.LoginPort} zone={game.ZonePort} voice={game.VoicePort}");
        await app.WaitForShutdownAsync();
    }

    public static void Log(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + s);

    /// <summary>A whole reply with its length: JSON for objects, UTF-8 text for strings, bytes as given.</summary>
    public static Task Reply(HttpContext ctx, int status, object body, string type = null)
    {
        byte[] b = body as byte[] ?? (body is string s ? System.Text.Encoding.UTF8.GetBytes(s) : JsonSerializer.SerializeToUtf8Bytes(body, Js));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type ?? (body is string ? "text/plain; charset=utf-8" : body is byte[] ? "application/octet-stream" : "application/json; charset=utf-8");
        ctx.Response.ContentLength = b.Length;
        return ctx.Response.Body.WriteAsync(b).AsTask();
    }
}
