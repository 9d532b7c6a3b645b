// Stand-in for the portal's API: proof-of-work challenges, the login check, applications,
// sign-in, status, access data (wg-quick profiles with real X25519 key pairs) and feedback, which
// is saved under <data>/feedback/<id>/. Accounts live in memory while it runs. In the real service
// the portal's staff decide applications; here POST /_standin/state stands in for them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AldaRio;
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace Standin;

public sealed class Account
{
    public string Login, Password, Email, Discord, Race, Heard, Lang, State = "pending", Note, StatusToken;
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime? DecidedAt;
    public readonly List<string> LauncherTokens = new();
    public byte[] Key;          // the access profile's private key, while approved
    public int Host;            // 10.9.0.<Host>
    public bool Active;         // the profile was handed out at least once
}

public sealed class Accounts
{
    readonly object _lk = new();
    readonly List<Account> _all = new();
    readonly Dictionary<string, (DateTime Issued, int Bits)> _challenges = new();
    readonly string _data;
    readonly int _bits, _minFill;
    readonly byte[] _serverKey = RandomNumberGenerator.GetBytes(32);

    public Accounts(string data, int bits, int minFill) { _data = data; _bits = bits; _minFill = minFill; }

    static (int, object) R(int status, object reply) => (status, reply);
    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Iso(DateTime? t) => t?.ToString("yyyy-MM-ddTHH:mm:ssZ");
    static string Public(byte[] priv) { var p = new byte[32]; X25519.ScalarMultBase(priv, 0, p, 0); return Convert.ToBase64String(p); }
    static string Str(JsonElement b, string k) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    Account ByStatus(string t) => _all.FirstOrDefault(a => t != null && a.StatusToken == t);
    Account ByLauncher(string t) => _all.FirstOrDefault(a => t != null && a.LauncherTokens.Contains(t));
    Account ByLogin(string l) => _all.FirstOrDefault(a => string.Equals(a.Login, l?.Trim(), StringComparison.OrdinalIgnoreCase));

    string Profile(Account a)
    {
        a.Active = true;
        return "[Interface]\r\nPrivateKey = " + Convert.ToBase64String(a.Key) + "\r\nAddress = 10.9.0." + a.Host + "/32\r\n[Peer]\r\nPublicKey = "
            + Public(_serverKey) + "\r\nEndpoint = 203.0.113.10:51821\r\nAllowedIPs = 10.9.0.0/24\r\nPersistentKeepalive = 25\r\n";
    }

    object Status(Account a, bool withKey) => new
    {
        state = a.State, login = a.Login, createdAt = Iso(a.CreatedAt), decidedAt = Iso(a.DecidedAt), note = a.Note,
        vpn = a.State == "approved" ? new { active = a.Active, key = withKey ? Public(a.Key) : null } : null
    };

    // The relay and feedback take either kind of token.
    public Account ByToken(string t) { lock (_lk) return ByLauncher(t) ?? ByStatus(t); }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/challenge", ctx =>
        {
            var ch = Token();
            lock (_lk) _challenges[ch] = (DateTime.UtcNow, _bits);
            return Program.Reply(ctx, 200, new { challenge = ch, bits = _bits, minFillSeconds = _minFill });
        });
        Post(app, "/api/login-check", (b, ctx) =>
        {
            var l = Str(b, "login");
            var code = ByLogin(l) != null ? "login_taken" : Rules.LoginError(l);
            return code == null ? R(200, new { ok = true }) : R(200, new { ok = false, code });
        });
        Post(app, "/api/apply", Apply);
        Post(app, "/api/status", (b, ctx) => ByStatus(Str(b, "token")) is { } a ? R(200, Status(a, false)) : R(401, new { code = "bad_token" }));
        Post(app, "/api/status/vpn", (b, ctx) => ByStatus(Str(b, "token")) is not { } a ? R(401, new { code = "bad_token" })
            : a.State != "approved" ? R(403, new { code = "no_vpn" }) : R(200, Profile(a)));
        Post(app, "/api/launcher/login", (b, ctx) =>
        {
            var a = ByLogin(Str(b, "login"));
            if (a == null || a.Password != Str(b, "password")) return R(401, new { code = "bad_login" });
            var t = Token();
            a.LauncherTokens.Add(t);
            Program.Log("portal: " + a.Login + " signed in (" + a.State + ")");
            return R(200, new { token = t, state = a.State, conf = a.State == "approved" ? Profile(a) : null });
        });
        Post(app, "/api/launcher/status", (b, ctx) => ByLauncher(Str(b, "token")) is { } a ? R(200, Status(a, true)) : R(401, new { code = "bad_token" }));
        Post(app, "/api/launcher/connect", (b, ctx) => ByLauncher(Str(b, "token")) is not { } a ? R(401, new { code = "bad_token" })
            : a.State != "approved" ? R(403, new { code = "no_vpn" }) : R(200, new { conf = Profile(a) }));
        Post(app, "/_standin/state", (b, ctx) =>
        {
            var a = ByLogin(Str(b, "login"));
            var st = Str(b, "state");
            if (a == null) return R(404, new { code = "no_account" });
            if (st is not ("pending" or "approved" or "rejected" or "revoked")) return R(400, new { code = "bad_state" });
            a.State = st;
            a.Note = Str(b, "note") ?? a.Note;
            a.DecidedAt = st == "pending" ? null : DateTime.UtcNow;
            if (st == "approved" && a.Key == null)
            {
                a.Key = RandomNumberGenerator.GetBytes(32);
                a.Host = Enumerable.Range(2, 253).First(h => _all.All(o => o.Key == null || o.Host != h));
                a.Active = false;
            }
            if (st is "rejected" or "revoked") a.Key = null;
            Program.Log("portal: " + a.Login + " is " + st);
            return R(200, new { ok = true, login = a.Login, state = st });
        });
        app.MapPost("/api/feedback", Feedback);
    }

    // A JSON request, handled under the lock; the handler's answer goes out whole.
    void Post(WebApplication app, string path, Func<JsonElement, HttpContext, (int, object)> f)
    {
        app.MapPost(path, async ctx =>
        {
            JsonElement body = default;
            try { body = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement; } catch (JsonException) { }
            (int status, object reply) r;
            lock (_lk) r = f(body, ctx);
            await Program.Reply(ctx, r.status, r.reply);
        });
    }

    (int, object) Apply(JsonElement b, HttpContext ctx)
    {
        string login = Str(b, "login") ?? "", pw = Str(b, "password") ?? "", race = Str(b, "race") ?? "", ch = Str(b, "challenge"), nonce = Str(b, "nonce") ?? "";
        if (b.ValueKind != JsonValueKind.Object || Str(b, "website") is not (null or "") || race is not ("" or "bellato" or "cora" or "accretia"))
            return R(400, new { code = "bad_request" });
        if (ch == null || !_challenges.TryGetValue(ch, out var issued) || DateTime.UtcNow - issued.Issued > TimeSpan.FromMinutes(10)
            || !Regex.IsMatch(nonce, "^(0|[1-9][0-9]{0,19})$") || ZeroBits(SHA256.HashData(Encoding.ASCII.GetBytes(ch + ":" + nonce))) < issued.Bits)
        {
            if (ch != null) _challenges.Remove(ch);
            return R(400, new { code = "challenge_invalid", field = "challenge" });
        }
        if (DateTime.UtcNow - issued.Issued < TimeSpan.FromSeconds(_minFill)) return R(429, new { code = "too_fast" });
        _challenges.Remove(ch);
        string email = (Str(b, "email") ?? "").Trim().ToLowerInvariant(), dc = (Str(b, "discord") ?? "").Trim().TrimStart('@').ToLowerInvariant();
        string heard = (Str(b, "heard") ?? "").Trim(), code, field = null;
        if ((code = Rules.LoginError(login)) != null) field = "login";
        else if ((code = Rules.PasswordError(pw, login)) != null) field = "password";
        else if (Str(b, "password2") != pw) (code, field) = ("pw_mismatch", "password2");
        else if (email.Length == 0 && dc.Length == 0) (code, field) = ("contact_required", "email");
        else if (email.Length > 0 && !Rules.EmailOk(email)) (code, field) = ("email_invalid", "email");
        else if (dc.Length > 0 && !Rules.DiscordOk(dc)) (code, field) = ("discord_invalid", "discord");
        else if (heard.Length > 120) (code, field) = ("heard_invalid", "heard");
        else if (!b.TryGetProperty("agree", out var agree) || agree.ValueKind != JsonValueKind.True) (code, field) = ("must_agree", "agree");
        else if (ByLogin(login) != null) return R(409, new { code = "login_taken", field = "login" });
        if (code != null) return R(400, new { code, field });
        var a = new Account { Login = login, Password = pw, Email = email, Discord = dc, Race = race, Heard = heard, Lang = Str(b, "lang"), StatusToken = Token() };
        _all.Add(a);
        Program.Log("portal: application from " + login);
        return R(200, new { token = a.StatusToken });
    }

    static int ZeroBits(byte[] h)
    {
        int bits = 0;
        foreach (var x in h) { if (x != 0) return bits + System.Numerics.BitOperations.LeadingZeroCount((uint)x) - 24; bits += 8; }
        return bits;
    }

    async Task Feedback(HttpContext ctx)
    {
        IFormCollection f;
        try { f = await ctx.Request.ReadFormAsync(); }
        catch (Exception e) when (e is InvalidDataException or BadHttpRequestException) { await Program.Reply(ctx, 413, new { code = "too_large" }); return; }
        var a = ByToken(f["token"]);
        string Field(string k) => f.TryGetValue(k, out var v) ? v.ToString() : null;
        var shots = f.Files.GetFiles("screenshot");
        var logs = f.Files.GetFiles("log");
        string bad = a == null || a.State != "approved" ? "unauthorized"
            : Field("category") is not ("bug" or "balance" or "idea" or "other") ? "category_invalid"
            : string.IsNullOrWhiteSpace(Field("title")) || Field("title").Length > 120 || Field("title").Contains('\n') ? "title_invalid"
            : string.IsNullOrWhiteSpace(Field("text")) || Field("text").Length > 4000 ? "text_invalid"
            : (Field("where") ?? "").Length > 200 ? "where_invalid"
            : shots.Count > 3 || shots.Any(s => s.Length > 5 << 20 || Kind(s) == null) ? "screenshot_invalid"
            : logs.Count > 1 || logs.Any(l => l.Length >= 2 << 20) ? "log_invalid" : null;
        if (bad != null) { await Program.Reply(ctx, bad == "unauthorized" ? 401 : 400, new { code = bad }); return; }
        string dir;
        int id;
        lock (_lk)
        {
            var root = Directory.CreateDirectory(Path.Combine(_data, "feedback")).FullName;
            id = 1 + Directory.GetDirectories(root).Select(d => int.TryParse(Path.GetFileName(d), out var n) ? n : 0).DefaultIfEmpty(0).Max();
            dir = Directory.CreateDirectory(Path.Combine(root, id.ToString())).FullName;
        }
        var fields = f.Keys.ToDictionary(k => k, k => k == "token" ? a.Login : Field(k));
        await File.WriteAllTextAsync(Path.Combine(dir, "fields.json"), JsonSerializer.Serialize(fields));
        for (int i = 0; i < shots.Count; i++)
            using (var s = File.Create(Path.Combine(dir, "screenshot-" + (i + 1) + "." + Kind(shots[i])))) await shots[i].CopyToAsync(s);
        foreach (var l in logs) using (var s = File.Create(Path.Combine(dir, "Player.log"))) await l.CopyToAsync(s);
        Program.Log($"portal: feedback #{id} from {a.Login}: {shots.Count} screenshot(s), {logs.Count} log(s)");
        await Program.Reply(ctx, 200, new { id });
    }

    // "png" or "jpg" by the file's signature, else null.
    static string Kind(IFormFile f)
    {
        var h = new byte[4];
        using (var s = f.OpenReadStream()) s.ReadAtLeast(h, 4, false);
        return h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47 ? "png" : h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF ? "jpg" : null;
    }
}
