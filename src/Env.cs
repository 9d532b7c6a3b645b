/*
 * Builds the launcher's runtime settings once at start-up from command-line options,
 * `launcher.ini` next to the executable and `state.ini` in the per-user state folder, and records
 * where logs, shortcuts and the game install live. After `Create`, callers can run `ChooseRegion`
 * to time the regional portals and switch to one. `SetState` and `SaveGameDir` write choices back
 * to `state.ini`. `Log` and `SetState` share one lock, so file writes from different threads are
 * serialized. `Request` builds web requests that must stay under the current portal root, and
 * `GameServer` and `Reachable` together test whether the game server accepts TCP connections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AldaRio
{
    public class Env
    {
        public const string DefaultPortal = "https://portal.example/";
        // optional group: only wanted when hd_textures = 1 in state.ini
        public const string HdGroup = "hd_chars";

        public string ExePath;      // own full path
        public string ExeDir;       // next to the launcher: launcher.ini, RFClient*, manifest.json
        public string StateDir;     // %LOCALAPPDATA%\RF Unity\
        public string GameDir;      // default destination for a fresh install
        public string LogPath;      // launcher.log in StateDir
        public string ExtraLog;     // --rfu-log (test runs)
        // folders where shortcuts are put
        public string DesktopDir;
        public string StartMenuDir;
        public string CommonDesktopDir;
        public string CommonStartMenuDir;

        /// <summary>
        /// Set only through `SetPortal`, so `Dist` and `Request`'s prefix check always agree with
        /// it.
        /// </summary>
        public Uri Portal;          // portal root, always ends with '/'
        public Uri Dist;            // dist/ under the portal root
        public bool ServerFixed;    // --portal/portal_url given: no region choice
        public string Region;       // region currently in use
        public Version Own;         // launcher version
        // "auto" = probe the portals; eu is preferred when it answers quickly.
        public string Server = "auto"; // current: eu | kz | auto (+region from the state.ini)
        public int Connections = 6;       // parallel downloads, 1..8
        public string Transport = "auto"; // https | auto | wireguard
        /// <summary>
        /// `Create` sets this to true whatever transport was chosen.
        /// </summary>
        public bool TransportFixed;
        public string RelayUrl;           // --rfu-relay / relay_url
        public string HashCacheDir;      // hash cache folder (--rfu-hashcache-dir)
        public bool ScanReal = true;     // scan the real game copies on the PC
        public List<string> ScanRoots = new List<string>();   // explicit ';'-separated roots
        public List<string> ScanStates = new List<string>();  // explicit ';'-separated state folders
        /// <summary>
        /// The default is 256 MiB (256 × 2^20 bytes). `--rfu-reuse-min-mb` replaces it; for
        /// example, 100 gives 104857600 bytes.
        /// </summary>
        public long ReuseMinBytes = 256L << 20;
        /// <summary>
        /// Keys are case-insensitive, and `SetState` replaces this dictionary with a merged copy on
        /// every write.
        /// </summary>
        public Dictionary<string, string> State = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Env Create(string[] args)
        {
            var env = new Env();
            env.ExePath = Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
            env.ExeDir = Path.GetDirectoryName(env.ExePath);
            env.Own = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // `StateDir` and `LogPath` are set before anything that can call `Log`, such as
            // `SetPortal`, so messages about an invalid portal already reach the log file.
            env.StateDir = Program.Opt(args, "--rfu-state")
                ?? Path.Combine(LocalAppData(), "RF Unity");
            env.StateDir = Path.GetFullPath(env.StateDir);
            Directory.CreateDirectory(env.StateDir);
            env.LogPath = Path.Combine(env.StateDir, "launcher.log");
            string extraLog = Program.Opt(args, "--rfu-log");
            if (extraLog != null) env.ExtraLog = Path.GetFullPath(extraLog);
            // An extra log pointing at the main log file is dropped, so each line is not written
            // twice to the same file.
            if (extraLog != null && string.Equals(env.ExtraLog, env.LogPath, StringComparison.OrdinalIgnoreCase))
                env.ExtraLog = null;

            var ini = Ini.Read(Path.Combine(env.ExeDir, "launcher.ini"));
            env.State = Ini.Read(Path.Combine(env.StateDir, "state.ini"));
            // with --rfu-state (test runs) the desktop and Start menu are left alone unless given explicitly,
            // and real copies are not scanned by default
            bool devMode = Program.Opt(args, "--rfu-state") != null;
            env.DesktopDir = Program.Opt(args, "--rfu-desktop") ?? (devMode ? null : KnownDir(Environment.SpecialFolder.DesktopDirectory));
            env.StartMenuDir = Program.Opt(args, "--rfu-startmenu") ?? (devMode ? null : KnownDir(Environment.SpecialFolder.Programs));
            // The all-users folders are filled whenever no explicit per-user folder was given,
            // even in test mode.
            if (Program.Opt(args, "--rfu-desktop") == null)
                env.CommonDesktopDir = KnownDir(Environment.SpecialFolder.CommonDesktopDirectory);
            if (Program.Opt(args, "--rfu-startmenu") == null)
                env.CommonStartMenuDir = KnownDir(Environment.SpecialFolder.CommonPrograms);

            // A fixed portal from the command line or `launcher.ini` overrides the region
            // mechanism entirely. Otherwise, an unknown server value falls back to "auto", and
            // "auto" starts from the region remembered in `server_auto` (default "eu") until
            // `ChooseRegion` probes.
            string fixedPortal = Program.Opt(args, "--portal") ?? Ini.Get(ini, "portal_url", null);
            if (fixedPortal != null) { env.ServerFixed = true; env.SetPortal(fixedPortal); }
            else
            {
                string s = (Program.Opt(args, "--rfu-server") ?? Ini.Get(env.State, "server", "auto")).Trim().ToLowerInvariant();
                env.Server = Array.IndexOf(RegionIds, s) >= 0 ? s : "auto";
                env.UseRegion(env.Server != "auto" ? env.Server : Ini.Get(env.State, "server_auto", "eu"));
            }

            string transport = (Program.Opt(args, "--rfu-transport") ?? Ini.Get(ini, "transport", "https")).Trim().ToLowerInvariant();
            // Any value other than "auto" or "wireguard", including typos, becomes "https".
            env.Transport = transport == "auto" || transport == "wireguard" ? transport : "https";
            env.TransportFixed = true;
            env.RelayUrl = Program.Opt(args, "--rfu-relay") ?? Ini.Get(ini, "relay_url", null);
            int conns;
            // Values that parse are clamped to 1..8; for example, 12 becomes 8 and 0 becomes 1.
            // Unparsable values keep the default of 6.
            if (int.TryParse(Program.Opt(args, "--rfu-connections") ?? Ini.Get(ini, "connections", ""), out conns))
                env.Connections = Math.Max(1, Math.Min(8, conns));
            // Scanning real copies of the game on the PC:
            //  • without --rfu-state: on;
            //  • with --rfu-state: off unless --rfu-scan-roots auto;
            //  • --rfu-scan-roots=paths: ';'-separated extra roots;
            //  • --rfu-scan-states=paths: ';'-separated state folders.
            string scanRoots = Program.Opt(args, "--rfu-scan-roots");
            env.ScanReal = !devMode || scanRoots == "auto";
            if (scanRoots != null && scanRoots != "auto")
                env.ScanRoots.AddRange(scanRoots.Split(';').Where(s => s.Trim().Length > 0).Select(s => Path.GetFullPath(s.Trim())));
            string scanStates = Program.Opt(args, "--rfu-scan-states");
            if (scanStates != null)
                env.ScanStates.AddRange(scanStates.Split(';').Where(s => s.Trim().Length > 0).Select(s => Path.GetFullPath(s.Trim())));

            long reuseMb;
            if (long.TryParse(Program.Opt(args, "--rfu-reuse-min-mb") ?? "", out reuseMb))
                env.ReuseMinBytes = Math.Max(0, reuseMb) << 20;

            // hash cache folder: explicit, or under %LOCALAPPDATA% when real copies are scanned
            env.HashCacheDir = Program.Opt(args, "--rfu-hashcache-dir") ?? (env.ScanReal ? Path.Combine(LocalAppData(), "RF port") : null);

            string dir = Program.Opt(args, "--rfu-dir");
            // Install folder priority: `--rfu-dir`, then the launcher's own folder if it holds the
            // game executable or a manifest, then `launcher.ini`, then `state.ini`, then the
            // default under the user profile.
            if (dir == null && (File.Exists(Path.Combine(env.ExeDir, "RFClient.exe")) || File.Exists(Path.Combine(env.ExeDir, "manifest.json"))))
                dir = env.ExeDir; // the launcher sits in a game folder - treat it as the installation
            if (dir == null) dir = Ini.Get(ini, "install_dir", null);
            if (dir == null) dir = Ini.Get(env.State, "install_dir", null);
            if (dir == null) dir = DefaultGameDir();
            // Environment variables in the stored path are expanded first, so a value such as
            // `%USERPROFILE%\Games` resolves to the current user's folder.
            env.GameDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir));
            return env;
        }

        /// <summary>%LOCALAPPDATA% as a rooted path; the temp folder if it cannot be found.</summary>
        public static string LocalAppDataDir() { return LocalAppData(); }

        /// <summary>
        /// Tries the candidates in order and takes the first non-empty rooted path. The
        /// `DoNotVerify` variant returns a path even when the folder does not exist yet.
        /// </summary>
        static string LocalAppData()
        {
            string[] candidates =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local")
            };
            foreach (string c in candidates)
                if (!string.IsNullOrEmpty(c) && Path.IsPathRooted(c)) return c;
            return Path.GetTempPath();
        }

        /// <summary>
        /// Returns null rather than throwing when the folder lookup fails or yields an empty or
        /// relative path.
        /// </summary>
        static string KnownDir(Environment.SpecialFolder f)
        {
            try
            {
                string d = Environment.GetFolderPath(f);
                return string.IsNullOrEmpty(d) || !Path.IsPathRooted(d) ? null : d;
            }
            catch (Exception) { return null; }
        }

        public static string DefaultGameDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "RF Unity");
        }

        public void SetPortal(string url)
        {
            if (!url.EndsWith("/")) url += "/";
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) ||
                !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query))
            {
                Log("portal_url invalid (" + url + "), using " + DefaultPortal);
                u = new Uri(DefaultPortal);
            }
            Portal = u;
            Dist = new Uri(u, "dist/");
        }

        /// <summary>
        /// An unknown id gives an index of -1, which is clamped to 0, so it selects the first
        /// region ("eu").
        /// </summary>
        public void UseRegion(string id)
        {
            int idx = Math.Max(0, Array.IndexOf(RegionIds, id));
            Region = RegionIds[idx];
            SetPortal(RegionUrls[idx]);
        }

        // ---- choice of region (a new region goes into RegionIds and RegionUrls) ----
        public static readonly string[] RegionIds = { "eu", "kz" };
        /// <summary>
        /// Must stay index-aligned with `RegionIds`; `ChooseRegion` also treats index 0 as the
        /// preferred region.
        /// </summary>
        public static readonly string[] RegionUrls = { "https://eu.portal.example/", "https://kz.portal.example/" };
        /// <summary>Time in ms to read the first bytes of the portal's manifest; -1 on failure or timeout.</summary>
        public long ProbeRegion(string url, int bytes, int timeoutMs)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(new Uri(url), "dist/manifest.json.gz"));
                req.AllowAutoRedirect = false;
                req.UserAgent = "AldaRio-launcher/" + Own;
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                // Requests only the first `bytes` bytes. A shorter file still counts as success
                // once all of it arrives; for example, with a 100000-byte manifest and 262144
                // requested, `got` reaches `ContentLength` and the elapsed time is returned.
                req.AddRange(0, bytes - 1);
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var rs = resp.GetResponseStream())
                {
                    byte[] b = new byte[16384]; int got = 0, n;
                    while (got < bytes && (n = rs.Read(b, 0, b.Length)) > 0)
                    {
                        got += n;
                        // The overall deadline is checked between reads, because
                        // `ReadWriteTimeout` limits only each single read.
                        if (sw.ElapsedMilliseconds > timeoutMs) return -1;
                    }
                    long cl = resp.ContentLength;
                    return got >= bytes || (cl > 0 && got >= cl) ? sw.ElapsedMilliseconds : -1;
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>When server=auto: probe all portals in parallel; eu if it answers within 3 s, else the first that answers; on failure the current region is kept.</summary>
        public void ChooseRegion()
        {
            if (ServerFixed || Server != "auto") return;
            int n = RegionIds.Length;
            long[] times = new long[n];
            var done = new System.Threading.ManualResetEvent[n];
            for (int i = 0; i < n; i++)
            {
                // In `times`, `long.MaxValue` means the probe has not finished yet and -1 means it
                // failed. Any other value is the probe's duration in milliseconds.
                int k = i; times[k] = long.MaxValue; done[k] = new System.Threading.ManualResetEvent(false);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    long t = ProbeRegion(RegionUrls[k], 262144, 8000);
                    System.Threading.Interlocked.Exchange(ref times[k], t < 0 ? -1 : t);
                    done[k].Set();
                });
            }
            string region = null;
            System.Diagnostics.Stopwatch pickWatch = System.Diagnostics.Stopwatch.StartNew();
            // Waits at most 3 s for the first region alone. It is chosen if its probe succeeded
            // within that window, even when another region would have been faster.
            done[0].WaitOne(3000); // eu (index 0 in RegionIds) is preferred
            long t0 = System.Threading.Interlocked.Read(ref times[0]);
            if (t0 >= 0 && t0 != long.MaxValue && t0 <= 3000) region = RegionIds[0];
            // Otherwise it polls every 50 ms for up to 8.5 s and takes the first region in array
            // order that has succeeded so far, not necessarily the fastest one.
            while (region == null && pickWatch.ElapsedMilliseconds < 8500)
            {
                for (int i = 0; i < n && region == null; i++)
                {
                    long t = System.Threading.Interlocked.Read(ref times[i]);
                    if (t >= 0 && t != long.MaxValue) region = RegionIds[i];
                }
                // Stops early once every probe has finished and none succeeded. If the time runs
                // out first, `region` stays null and the current region is kept.
                if (region == null && done.All(d => d.WaitOne(0))) break; // everyone answered, all failed
                if (region == null) System.Threading.Thread.Sleep(50);
            }
            // In the log line, "-" marks a probe still running when the choice was made.
            Log("server auto: " + string.Join(", ", RegionIds.Select((id, i) => id + " " +
                (System.Threading.Interlocked.Read(ref times[i]) == long.MaxValue ? "-" :
                 System.Threading.Interlocked.Read(ref times[i]) < 0 ? "fail" : System.Threading.Interlocked.Read(ref times[i]) + " ms"))) +
                " -> " + (region ?? Region + " (kept)"));
            if (region == null) return;
            UseRegion(region);
            if (Ini.Get(State, "server_auto", "") != region) SetState("server_auto", region); // remembered for the next start
        }

        /// <summary>
        /// `Installed` is read before `GameDir` changes, because it checks the folder in `GameDir`.
        /// </summary>
        public void SaveGameDir(string dir)
        {
            string prev = GameDir;
            bool prevInstalled = Installed;
            GameDir = Path.GetFullPath(dir);
            // `known_dirs` is a '|'-separated list with the newest entry first, de-duplicated
            // case-insensitively and capped at 10. For example, with stored "C:\A|C:\B", previous
            // install C:\B and new folder C:\C, the list [C:\C, C:\B, C:\A, C:\B] becomes
            // "C:\C|C:\B|C:\A".
            var dirs = (Ini.Get(State, "known_dirs", "") ?? "").Split('|').ToList();
            var list = dirs.Where(s => s.Length > 0).ToList();
            if (prevInstalled && prev != null) list.Insert(0, prev);
            list.Insert(0, GameDir);
            var uniq = list.Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
            if (string.Join("|", uniq) != Ini.Get(State, "known_dirs", "")) SetState("known_dirs", string.Join("|", uniq));
            SetState("install_dir", GameDir);
        }

        /// <summary>
        /// Holds `_lk` for the whole read-merge-write. `Log` takes the same lock, which is
        /// re-entrant for the same thread, so the catch below can log without deadlocking.
        /// </summary>
        public void SetState(string key, string value)
        {
            lock (_lk)
            {
                string statePath = Path.Combine(StateDir, "state.ini");
                var merged = Ini.Read(statePath); // read-modify-write: keys written by another process are not lost
                // Values already on disk win over in-memory ones for other keys; only keys missing
                // from the file are carried over from memory, and the key being set always takes
                // the new value.
                foreach (var kv in State) if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
                merged[key] = value;
                State = merged;
                var sb = new System.Text.StringBuilder("; RF Unity launcher: the chosen game folder, what was set up once\r\n");
                // `install_dir` is written first and the rest in ordinal key order. Line breaks
                // inside values become spaces, so each key stays on one line.
                foreach (var kv in merged.OrderBy(k => k.Key == "install_dir" ? 0 : 1).ThenBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append(kv.Key).Append(" = ").Append((kv.Value ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                try
                {
                    // Writing to a temporary file and then swapping it in with `File.Replace` or
                    // `File.Move` keeps a complete `state.ini` on disk while the new one is
                    // written.
                    string tmp = statePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
                    if (File.Exists(statePath)) File.Replace(tmp, statePath, null, true);
                    else File.Move(tmp, statePath);
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(statePath, sb.ToString(), System.Text.Encoding.UTF8); } // fallback if the Replace failed
                    catch (Exception ex2) { Log("state.ini: " + ex.Message + " / " + ex2.Message); }
                }
            }
        }

        public bool WantGroup(string id)
        {
            // Only the HD group is optional. For every other id, this returns false, and it
            // returns true only when `hd_textures` is exactly "1".
            return string.Equals(id, HdGroup, StringComparison.OrdinalIgnoreCase) && Ini.Get(State, "hd_textures", "0") == "1";
        }

        // ---- launcher state ----
        public string GameExe { get { return Path.Combine(GameDir, "RFClient.exe"); } }
        public bool Installed
        {
            // A marker file under `_update` makes the install count as not installed while an
            // update is being applied.
            get { return File.Exists(Path.Combine(GameDir, "manifest.json")) && File.Exists(GameExe) && !File.Exists(Path.Combine(GameDir, "_update", "applying")); }
        }

        readonly object _lk = new object();
        public void Log(string s)
        {
            lock (_lk)
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                              + " [" + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + s + "\r\n";
                try
                {
                    // 4L << 20 is 4 MiB. Failures writing the main log are swallowed, so logging
                    // never throws to the caller.
                    if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 4L << 20) File.Delete(LogPath); // crude size cap, no rotation
                    File.AppendAllText(LogPath, line, System.Text.Encoding.UTF8);
                }
                catch (Exception) { }
                if (ExtraLog != null) { try { File.AppendAllText(ExtraLog, line, System.Text.Encoding.UTF8); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// The resolved URL must start with the portal root. For example, a relative path of "../x"
        /// resolves above the root and throws `InvalidOperationException` instead of returning a
        /// request.
        /// </summary>
        public System.Net.HttpWebRequest Request(Uri baseUri, string rel, string method)
        {
            var u = new Uri(baseUri, rel);
            if (!u.AbsoluteUri.StartsWith(Portal.AbsoluteUri, StringComparison.Ordinal))
                throw new InvalidOperationException("URL outside portal_url: " + rel);
            var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(u);
            r.Method = method;
            r.AllowAutoRedirect = false; // redirects are not followed
            r.UserAgent = "AldaRio-launcher/" + Own;
            // Up to 20 s for the response, and up to 60 s for each read or write on the stream.
            r.Timeout = 20000; r.ReadWriteTimeout = 60000; r.KeepAlive = true;
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        /// <summary>Game server address from the installed client's rfclient.ini.</summary>
        public void GameServer(out string host, out int port)
        {
            var ini = Ini.Read(Path.Combine(GameDir, "rfclient.ini"));
            host = Ini.Get(ini, "host", "10.9.0.1");
            if (!int.TryParse(Ini.Get(ini, "port", "10001"), out port)) port = 10001;
        }

        /// <summary>
        /// Returns false on timeout or on any connection error. Returning inside `using` disposes
        /// the client, which also abandons a pending connect.
        /// </summary>
        public static bool Reachable(string host, int port, int timeoutMs)
        {
            try
            {
                using (var c = new System.Net.Sockets.TcpClient())
                {
                    var ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    c.EndConnect(ar);
                    return c.Connected;
                }
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Holds a state, a message and whether play is allowed. The constructor leaves the byte counts
    /// at zero and `LocalFrom` null.
    /// </summary>
    public class Result
    {
        public State State;
        public string Message;
        public bool CanPlay;
        public long Download, Disk, Local; // bytes to download, on disk, reusable from local copies
        public string LocalFrom;
        public Result(State s, string msg, bool canPlay) { State = s; Message = msg; CanPlay = canPlay; }
    }

    class CacheEntry
    {
        public long Size, Ticks;
        public string Sha;
    }

    /// <summary>
    /// Carries only a message; the type itself distinguishes this failure from other exceptions in
    /// catch clauses.
    /// </summary>
    class BlobMissingException : Exception
    {
        public BlobMissingException(string m) : base(m) { }
    }
}
