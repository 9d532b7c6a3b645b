// Stand-in for the portal's dist/ download area: at start it computes the manifest and the blobs
// from a release folder (version.txt, files/ for the game tree, groups/<id>/ for optional groups),
// adds a once-only rfclient.ini pointing at the game server stand-in when the release has none,
// and an optional launcher entry. It serves manifest.json(.gz) and blobs/<ab>/<sha256>, with
// ranges for resumed downloads. Raw blobs are read from the release at each request.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Standin;

public record Entry(string path, long size, string sha256, long mtime, bool? gz = null, long? csize = null, bool? once = null);
public record Group(string id, int file_count, long total_size, long stored_size, List<Entry> files);
public record LauncherEntry(string path, long size, string sha256, string version);

public sealed class Dist
{
    byte[] _manifest, _manifestGz;
    string _etag;
    DateTime _built = DateTime.UtcNow;
    // sha256 -> the stored form: gzip bytes, or the file they are read from.
    readonly Dictionary<string, byte[]> _packed = new();
    readonly Dictionary<string, string> _raw = new();

    public static Dist Build(string release, string data, string version, string launcherExe, string launcherVersion, int loginPort)
    {
        var d = new Dist();
        version ??= File.ReadAllText(Path.Combine(release, "version.txt")).Trim();
        LauncherEntry launcher = null;
        if (launcherExe != null)
        {
            var b = File.ReadAllBytes(launcherExe);
            launcher = new LauncherEntry("AldaRio.exe", b.Length, Hex(SHA256.HashData(b)), launcherVersion);
            d._raw[launcher.sha256] = Path.GetFullPath(launcherExe);
        }
        var files = d.Entries(Path.Combine(release, "files"), launcher?.sha256);
        if (!files.Any(e => e.path == "rfclient.ini"))
        {
            var ini = Path.Combine(data, "rfclient.ini");
            File.WriteAllText(ini, "host = 127.0.0.1\r\nport = " + loginPort + "\r\n");
            files.Add(d.Add("rfclient.ini", ini, null) with { once = true });
        }
        var groups = Directory.Exists(Path.Combine(release, "groups"))
            ? Directory.GetDirectories(Path.Combine(release, "groups")).OrderBy(g => g, StringComparer.Ordinal).Select(g =>
              {
                  var list = d.Entries(g, launcher?.sha256);
                  return new Group(Path.GetFileName(g), list.Count, list.Sum(e => e.size), list.Sum(e => e.csize ?? e.size), list);
              }).ToList()
            : null;
        var m = new { version, format = 2, exe = "RFClient.exe", blobs = "blobs", launcher, groups = groups?.Count > 0 ? groups : null, files };
        d._manifest = JsonSerializer.SerializeToUtf8Bytes(m, Program.Js);
        d._manifestGz = Gzip(d._manifest);
        d._etag = "\"" + Hex(SHA256.HashData(d._manifest)) + "\"";
        Program.Log($"dist: release {version}, {files.Count} files, {groups?.Count ?? 0} groups, launcher {launcher?.version ?? "-"}");
        return d;
    }

    List<Entry> Entries(string root, string launcherSha)
    {
        if (!Directory.Exists(root)) return new List<Entry>();
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => Add(p, Path.Combine(root, p), launcherSha) with { once = p == "rfclient.ini" ? true : null }).ToList();
    }

    Entry Add(string rel, string file, string launcherSha)
    {
        var b = File.ReadAllBytes(file);
        var sha = Hex(SHA256.HashData(b));
        var e = new Entry(rel, b.Length, sha, new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds());
        if (_packed.TryGetValue(sha, out var had)) return e with { gz = true, csize = had.Length };
        if (_raw.ContainsKey(sha)) return e;
        // gzip when it saves at least a tenth of a file of 1 KiB or more; the launcher's own blob stays raw.
        var gz = b.Length >= 1024 && sha != launcherSha ? Gzip(b) : null;
        if (gz != null && gz.Length <= b.Length * 0.9) { _packed[sha] = gz; return e with { gz = true, csize = gz.Length }; }
        _raw[sha] = Path.GetFullPath(file);
        return e;
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/dist/manifest.json.gz", ctx => Manifest(ctx, _manifestGz));
        app.MapGet("/dist/manifest.json", ctx => Manifest(ctx, _manifest));
        app.MapGet("/dist/blobs/{p}/{sha}", async ctx =>
        {
            var sha = (string)ctx.Request.RouteValues["sha"];
            byte[] b = _packed.TryGetValue(sha, out var gz) ? gz : _raw.TryGetValue(sha, out var f) ? await File.ReadAllBytesAsync(f) : null;
            if (b == null || (string)ctx.Request.RouteValues["p"] != sha[..2]) { await Program.Reply(ctx, 404, new { code = "not_found" }); return; }
            var range = System.Text.RegularExpressions.Regex.Match(ctx.Request.Headers.Range.ToString(), @"^bytes=(\d+)-$");
            if (!range.Success) { await Program.Reply(ctx, 200, b); return; }
            long from = long.Parse(range.Groups[1].Value);
            Program.Log($"dist: blob {sha[..12]} from byte {from} of {b.Length}");
            if (from >= b.Length) { ctx.Response.Headers.ContentRange = $"bytes */{b.Length}"; await Program.Reply(ctx, 416, Array.Empty<byte>()); return; }
            ctx.Response.Headers.ContentRange = $"bytes {from}-{b.Length - 1}/{b.Length}";
            await Program.Reply(ctx, 206, b[(int)from..]);
        });
        app.MapGet("/dist/{*rest}", ctx => Program.Reply(ctx, 404, new { code = "not_found" }));
    }

    Task Manifest(HttpContext ctx, byte[] body)
    {
        ctx.Response.Headers.ETag = _etag;
        ctx.Response.Headers.LastModified = _built.ToString("r");
        if (ctx.Request.Headers.IfNoneMatch.ToString() == _etag) { ctx.Response.StatusCode = 304; return Task.CompletedTask; }
        return Program.Reply(ctx, 200, body);
    }

    static byte[] Gzip(byte[] b)
    {
        var ms = new MemoryStream();
        using (var z = new GZipStream(ms, CompressionLevel.Optimal)) z.Write(b);
        return ms.ToArray();
    }

    public static string Hex(byte[] h) => Convert.ToHexStringLower(h);
}
