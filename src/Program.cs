/*
 * Provides the launcher's shared plumbing. L picks a UI language and looks up translated strings
 * with English as the fallback, and Ini reads flat key/value files. Env gathers paths, portal URL,
 * connection count and game folder from Program.Opt options, launcher.ini and state.ini, in that
 * order of priority. It then serves logging, HTTP request construction restricted to the portal
 * and a TCP reachability probe. Env.Create sets LogPath before calling SetPortal, which may log,
 * and the string tables load lazily on the first lookup if L.Set was not called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AldaRio
{
    // ---------------------------------------------------------------- i18n
    public static class L
    {
        /// <summary>
        /// Active language code. IsRtl and Set read it, and Get calls Set(Lang) the first time a
        /// string is needed.
        /// </summary>
        public static string Lang = "en";
        // RTL locales; everything else (ltr/auto/unknown) is LTR.
        private static readonly HashSet<string> Rtl = new HashSet<string> { "ar", "he", "fa", "ur" };
        /// <summary>
        /// _cur is the active table and _en the English fallback for keys missing or empty in _cur.
        /// When Lang is "en" both point to the same dictionary.
        /// </summary>
        private static Dictionary<string, string> _cur;
        private static Dictionary<string, string> _en;

        public static bool IsRtl { get { return Rtl.Contains(Lang); } }

        // lang/<code>.json beside the exe wins over the embedded resource
        private static Dictionary<string, string> Load(string code)
        {
            string json = null;
            // File access errors are swallowed, so a missing or unreadable lang folder falls
            // through to the embedded resource.
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lang", code + ".json");
                if (File.Exists(p)) json = File.ReadAllText(p, Encoding.UTF8);
            }
            catch (Exception) { }
            if (json == null)
            {
                // GetManifestResourceStream returns null when no resource has that name, so a null
                // json here means neither source exists.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AldaRio.lang." + code + ".json"))
                {
                    if (s != null)
                        using (var r = new StreamReader(s, Encoding.UTF8)) json = r.ReadToEnd();
                }
            }
            if (json == null) return null;
            try
            {
                // MaxJsonLength is 4 << 20 = 4,194,304 characters. Invalid JSON or non-string
                // values throw, and the whole table then becomes null so callers fall back to
                // English. The copy makes key lookups ordinal and case-sensitive.
                var d = new JavaScriptSerializer { MaxJsonLength = 4 << 20 }.Deserialize<Dictionary<string, string>>(json);
                return d == null ? null : new Dictionary<string, string>(d, StringComparer.Ordinal);
            }
            catch (Exception) { return null; }
        }

        public static bool Available(string code)
        {
            // The code later becomes part of a resource name and a file path, so it is limited to
            // 8 letters, digits or hyphens. For example, "pt-BR" passes and "../x" fails.
            if (String.IsNullOrEmpty(code) || code.Length > 8) return false;
            foreach (char ch in code)
                if (!Char.IsLetterOrDigit(ch) && ch != '-') return false;
            if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("AldaRio.lang." + code + ".json") != null) return true;
            try
            {
                return File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lang", code + ".json"));
            }
            catch (Exception) { return false; }
        }

        public static void Set(string code)
        {
            // An unavailable code falls back to "en". English is always loaded as the fallback
            // table, or an empty one if even that fails.
            Lang = Available(code) ? code : "en";
            _en = Load("en") ?? new Dictionary<string, string>();
            // If the chosen language exists but fails to parse, _cur shares the English table.
            _cur = Lang != "en" ? (Load(Lang) ?? _en) : _en;
        }

        private static string Get(string key)
        {
            if (_cur == null) Set(Lang);
            string v;
            // An empty translation counts as missing, so the English text is used instead.
            if (_cur.TryGetValue(key, out v) && !String.IsNullOrEmpty(v)) return v;
            return _en.TryGetValue(key, out v) ? v : null;
        }

        // positional {0} arguments
        public static string S(string key, params object[] args)
        {
            string f = Get(key);
            // A key absent from both tables is returned as-is, so the UI shows the key name rather
            // than a blank.
            if (f == null) return key;
            // With no arguments the template is returned untouched, including literal braces. A
            // FormatException, such as {1} with one argument, also returns the raw template.
            try { return args.Length == 0 ? f : String.Format(CultureInfo.InvariantCulture, f, args); }
            catch (FormatException) { return f; }
        }

        // named {name} placeholders as name/value pairs
        public static string P(string key, params string[] kv)
        {
            string s = Get(key);
            if (s == null) return key;
            // Arguments are read as name/value pairs, and a trailing unpaired name is ignored. For
            // example, P(k, "n", "5") turns "{n} files" into "5 files".
            for (int i = 0; i + 1 < kv.Length; i += 2)
                s = s.Replace("{" + kv[i] + "}", kv[i + 1]);
            return s;
        }

        /// <summary>
        /// True when the key exists in either table, even if its value is empty.
        /// </summary>
        public static bool HasP(string key) { return Get(key) != null; }

        public static string Size(long b)
        {
            // The threshold is 1 << 30 bytes. For example, 1,610,612,736 gives "1.50" plus the gb
            // string, and 5,242,880 gives "5.0" plus the mb string.
            if (b >= 1L << 30)
                return (b / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " " + S("gb");
            return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " " + S("mb");
        }

        public static string Eta(double seconds)
        {
            // Negative, NaN or infinite input shows "--:--". Input is capped at 359,999 s
            // (99:59:59), so 3725 gives "1:02:05" and 125 gives "2:05".
            if (Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds < 0) return "--:--";
            var t = TimeSpan.FromSeconds(Math.Min(seconds, 359999d));
            if (t.TotalHours >= 1)
                return String.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return String.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        // forced code, else the game client's saved language, else the UI culture
        public static string Detect(string forced)
        {
            string c = Norm(forced);
            if (c != null) return c;
            try
            {
                // Only binary values whose names start with "rf.lang_h" are considered. Other
                // value types cast to null and are skipped, and trailing NULs are trimmed before
                // normalising. The first value naming an available language wins, and registry
                // errors are ignored.
                using (var k = Registry.CurrentUser.OpenSubKey("Software\\RF port\\RFClient"))
                {
                    if (k != null)
                    {
                        foreach (string name in k.GetValueNames())
                        {
                            if (!name.StartsWith("rf.lang_h", StringComparison.Ordinal)) continue;
                            var raw = k.GetValue(name) as byte[];
                            c = raw != null ? Norm(Encoding.UTF8.GetString(raw).TrimEnd('\0')) : null;
                            if (c != null) return c;
                        }
                    }
                }
            }
            catch (Exception) { }
            // The last resort is the OS UI language, then "en" if that is not available either.
            return Norm(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
        }

        private static string Norm(string c)
        {
            if (String.IsNullOrEmpty(c)) return null;
            c = c.Trim().ToLowerInvariant();
            // Maps "be" onto the Russian table and the old ISO code "iw" onto "he". The result is
            // null unless that language can actually be loaded.
            if (c == "be") c = "ru";
            if (c == "iw") c = "he";
            return Available(c) ? c : null;
        }
    }

    public static class Ini
    {
        // flat KEY = VALUE, [sections] skipped, ';'/'#' comments
        public static Dictionary<string, string> Read(string path)
        {
            // Keys are case-insensitive, a later duplicate overwrites an earlier one, and keys
            // from all sections merge because headers are only skipped. Any I/O error returns the
            // dictionary as filled so far.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines starting with '='. The value is trimmed
                    // and then loses its surrounding quotes, so `name = "a b"` becomes `a b`.
                    if (eq <= 0) continue;
                    d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
                }
            }
            catch (Exception) { }
            return d;
        }
        public static string Get(Dictionary<string, string> d, string k, string def)
        { string v; return d.TryGetValue(k, out v) && v.Length > 0 ? v : def; }
    }

    public class Env
    {
        public const string DefaultPortal = "https://portal.example/";
        public string ExePath, ExeDir, StateDir, GameDir, LogPath, ExtraLog;
        public Uri Portal, Dist;
        public Version Own;

        public static Env Create(string[] args)
        {
            var e = new Env();
            e.ExePath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            e.ExeDir = Path.GetDirectoryName(e.ExePath);
            e.Own = Assembly.GetExecutingAssembly().GetName().Version;
            // state dir = --rfu-state if given, else per-user
            e.StateDir = Program.Opt(args, "--rfu-state") ??
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RF Unity");
            // GetFullPath resolves a relative --rfu-state against the current directory.
            // CreateDirectory must succeed before LogPath can be written.
            e.StateDir = Path.GetFullPath(e.StateDir);
            Directory.CreateDirectory(e.StateDir);
            e.LogPath = Path.Combine(e.StateDir, "launcher.log");
            var lg = Program.Opt(args, "--rfu-log");
            if (lg != null) e.ExtraLog = Path.GetFullPath(lg);
            // config: portal_url + game dir + connections (args override launcher.ini)
            var lini = Ini.Read(Path.Combine(e.ExeDir, "launcher.ini"));
            var sini = Ini.Read(Path.Combine(e.StateDir, "state.ini"));
            // Priority is --portal, then launcher.ini portal_url, then DefaultPortal. This must
            // follow the LogPath assignment because SetPortal may log.
            string baseUrl = Program.Opt(args, "--portal") ?? Ini.Get(lini, "portal_url", DefaultPortal);
            e.SetPortal(baseUrl);
            int cx;
            // The value is clamped to 1..8, so 12 becomes 8 and 0 becomes 1. A missing or
            // unparsable value keeps the default of 6.
            if (Int32.TryParse(Program.Opt(args, "--rfu-connections") ?? Ini.Get(lini, "connections", ""), out cx))
                e.Connections = Math.Max(1, Math.Min(8, cx));
            string dir = Program.Opt(args, "--rfu-dir");
            // Game folder priority is --rfu-dir, then the exe's own folder if it holds
            // RFClient.exe or manifest.json, then launcher.ini, then state.ini, then the per-user
            // default. Environment variables such as %USERPROFILE% are expanded.
            if (dir == null && (File.Exists(Path.Combine(e.ExeDir, "RFClient.exe")) ||
                                File.Exists(Path.Combine(e.ExeDir, "manifest.json"))))
                dir = e.ExeDir;                        // installed beside the exe
            if (dir == null) dir = Ini.Get(lini, "install_dir", null);
            if (dir == null) dir = Ini.Get(sini, "install_dir", null);
            if (dir == null) dir = DefaultGameDir();
            e.GameDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir));
            return e;
        }

        public static string DefaultGameDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "RF Unity");
        }

        public void SetPortal(string url)
        {
            if (!url.EndsWith("/")) url += "/";
            Uri u;
            // Rejects non-absolute URLs, schemes other than http and https, embedded user info and
            // query strings, then falls back to DefaultPortal.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) ||  // http allowed for LAN test servers
                !String.IsNullOrEmpty(u.UserInfo) || !String.IsNullOrEmpty(u.Query))
            {
                Log("portal_url invalid (" + url + "), using " + DefaultPortal);
                u = new Uri(DefaultPortal);
            }
            Portal = u; Dist = new Uri(u, "dist/");
        }

        public void SaveGameDir(string dir)
        {
            GameDir = Path.GetFullPath(dir);
            try
            {
                // Overwrites state.ini with a single install_dir line. Create reads it back only
                // after the args, the exe folder and launcher.ini have been checked, and a write
                // failure is just logged.
                File.WriteAllText(Path.Combine(StateDir, "state.ini"),
                    "; RF Unity launcher: the chosen game folder\r\ninstall_dir = " + GameDir + "\r\n", Encoding.UTF8);
            }
            catch (Exception ex) { Log("state.ini: " + ex.Message); }
        }

        public string GameExe { get { return Path.Combine(GameDir, "RFClient.exe"); } }

        public bool Installed
        {
            get
            {
                // The game counts as installed only with both manifest.json and the exe present
                // and no _update/applying marker left behind.
                return File.Exists(Path.Combine(GameDir, "manifest.json")) && File.Exists(GameExe) &&
                       !File.Exists(Path.Combine(GameDir, "_update", "applying"));   // interrupted apply
            }
        }

        public void Log(string s)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" +
                          Process.GetCurrentProcess().Id + "] " + s + "\r\n";
            lock (_lk)
            {
                try
                {
                    // Once the log exceeds 4 << 20 bytes (4 MiB), it is deleted and restarted with
                    // this line. The lock serialises writers within this Env instance.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 4 << 20)
                        File.Delete(LogPath);
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
                catch (Exception) { }
                if (ExtraLog != null)
                    try { File.AppendAllText(ExtraLog, line, Encoding.UTF8); } catch (Exception) { }
            }
        }
        private readonly object _lk = new object();

        /// <summary>
        /// This is the default when neither --rfu-connections nor launcher.ini gives a parsable
        /// value.
        /// </summary>
        public int Connections = 6;

        // every request through here: per-request timeouts + portal-only paths
        public HttpWebRequest Request(Uri baseUri, string rel, string method)
        {
            Uri u = new Uri(baseUri, rel);
            // The resolved URI must start with the portal URL, which always ends in "/". This
            // rejects absolute URLs, "../" escapes and sibling paths such as "/ab" when the portal
            // is "/a/".
            if (!u.AbsoluteUri.StartsWith(Portal.AbsoluteUri, StringComparison.Ordinal))
                throw new InvalidOperationException("URL outside portal_url: " + rel);
            var r = (HttpWebRequest)WebRequest.Create(u);
            r.Method = method;
            // Redirects are disabled, so a response cannot move the request outside the portal
            // prefix checked above.
            r.AllowAutoRedirect = false;
            r.UserAgent = "AldaRio-launcher/" + Own;
            r.Timeout = 20000;          // connect
            r.ReadWriteTimeout = 60000; // per read op
            r.KeepAlive = true;
            // NoCacheNoStore bypasses the local HTTP cache in both directions, so each fetch
            // reaches the server.
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        public void GameServer(out string host, out int port)
        {
            var ini = Ini.Read(Path.Combine(GameDir, "rfclient.ini"));
            host = Ini.Get(ini, "host", "10.9.0.1");
            // Defaults apply when rfclient.ini is missing, lacks a key or has an empty or
            // unparsable port.
            if (!Int32.TryParse(Ini.Get(ini, "port", "10001"), out port)) port = 10001;
        }

        public static bool Reachable(string host, int port, int timeoutMs)
        {
            try
            {
                using (var t = new TcpClient())
                {
                    var ar = t.BeginConnect(host, port, null, null);
                    // If the wait times out, this returns false and disposing the client abandons
                    // the pending connect. DNS or refused-connection errors raised by EndConnect
                    // also yield false.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    t.EndConnect(ar);
                    return t.Connected;
                }
            }
            catch (Exception) { return false; }
        }
    }

    // ---------------------------------------------------------------- state engine

    public class Result { public State State; public string Message; public bool CanPlay; public long Download, Disk; public Result(State s, string msg, bool canPlay) { State = s; Message = msg; CanPlay = canPlay; } }

    internal class CacheEntry { public long Size, Ticks; public string Sha; }

    internal class BlobMissingException : Exception { public BlobMissingException(string m) : base(m) { } }
}
