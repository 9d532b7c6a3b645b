/*
 * Keeps a game folder in line with the release the server publishes. Run fetches and validates the
 * server manifest, may swap in a newer launcher, and then calls Apply, once for the release and
 * once more for optional groups the user asked for. Apply hashes the installed files through Scan,
 * using the files.tsv hash cache, and works out which content blobs are missing. It copies those
 * blobs from other local installations or downloads them into the tmp folder, each checked by
 * SHA-256, and only then moves them over the game files while an applying marker exists. Validate
 * must run before any download, because it sets the blob URL prefix and lowercases every hash that
 * later comparisons rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AldaRio {
    /// <summary>
    /// One instance serves one game folder. Its fields carry state from one call to the next: the
    /// installed and server versions, the last validated manifest, the hash cache and the blob
    /// prefix that Validate sets.
    /// </summary>
    public class Updater {
        private readonly Env _env;
        /// <summary>
        /// The characters Path.GetInvalidFileNameChars returns; SafePath rejects any path segment
        /// that contains one of them.
        /// </summary>
        private static readonly char[] Bad = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Read once when the type is initialised. The value "quarantine" makes FetchComponentFile
        /// delete a component right after placing it, so the check that follows reports the file as
        /// removed.
        /// </summary>
        public static readonly string TestFault = Environment.GetEnvironmentVariable("RFU_TEST_FAULT");

        public readonly string Dir;          // the game directory
        public readonly string UpdDir;       // Dir\_update
        public readonly string TmpDir;       // Dir\_update\tmp  (blobs being verified, partial downloads)
        public readonly string CachePath;    // Dir\_update\files.tsv

        /// <summary>
        /// Set from manifest.json at construction and updated by FinishRelease after it writes the
        /// new manifest. Stays null when the file is missing, unreadable or has no version key in
        /// its first 4096 characters.
        /// </summary>
        public string InstalledVersion;
        public string ServerVersion;
        /// <summary>
        /// Volatile so that worker threads and Parallel.ForEach bodies see a flag set on another
        /// thread. It is polled between blocks of work, and a set flag ends the operation with
        /// OperationCanceledException.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// True from the moment the applying marker is written until the apply loop finishes or
        /// fails.
        /// </summary>
        public volatile bool Applying;       // copying verified files into place
        /// <summary>
        /// When positive, Download exits the process with code 42 once _downloaded reaches this
        /// many bytes, either in the middle of a stream or right after a blob is placed.
        /// </summary>
        public long TestAbortBytes;

        /// <summary>
        /// Keyed by release path, case-insensitive. LoadCache rebuilds it for every Apply, and
        /// Remember writes to it under _lk from the hashing threads.
        /// </summary>
        private Dictionary<string, CacheEntry> _cache;
        /// <summary>
        /// The manifest.json that was on disk when this Apply began. Scan uses it to seed hashes
        /// and DeleteRemoved uses it to find files the new release dropped.
        /// </summary>
        private Manifest _installed;
        /// <summary>
        /// The Environment.TickCount of the last progress callback, used by Report to throttle
        /// callbacks.
        /// </summary>
        private int _lastReport;
        /// <summary>
        /// The running byte total of the current DownloadAll, changed only through Interlocked. It
        /// can go down when a failed attempt takes back the bytes it had counted.
        /// </summary>
        private long _downloaded;
        /// <summary>
        /// Defaults to an empty delegate, so Report can call it without a null check.
        /// </summary>
        public ProgressFn Progress = delegate { };
        /// <summary>
        /// The URL prefix for blob downloads. Validate replaces it with the manifest's Blobs value
        /// and adds a trailing slash if one is missing.
        /// </summary>
        private string _blobs = "blobs/";
        /// <summary>
        /// Guards _lastReport and the cache writes made by Remember from parallel threads.
        /// </summary>
        private readonly object _lk = new object();

        public string ShortcutNote;          // set when Shortcuts.Ensure reports a change
        // the release the server offers now - null when no check has run
        public Manifest LastManifest;

        /// <summary>
        /// Only derives paths and reads the installed version; nothing is created on disk until
        /// Apply or SaveCache runs.
        /// </summary>
        public Updater(Env env) {
            _env = env;
            Dir = env.GameDir;
            UpdDir = Path.Combine(Dir, "_update");
            TmpDir = Path.Combine(UpdDir, "tmp");
            CachePath = Path.Combine(UpdDir, "files.tsv");
            InstalledVersion = ReadLocalVersion();
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        private void Log(string s) { _env.Log(s); }

        /// <summary>
        /// Passes at most one callback per 100 ms unless force is set. The check and the update of
        /// _lastReport happen together under the lock, so two threads cannot both pass in the same
        /// window. Progress is called outside the lock on the calling thread, which may be a worker
        /// thread.
        /// </summary>
        private void Report(string status, long done, long total, string detail, bool force) {
            int now = Environment.TickCount;
            lock (_lk) {
                // For example, with the last report at tick 1000, a call at 1050 is dropped and a
                // call at 1100 goes through.
                if (!force && now - _lastReport < 100) return;
                _lastReport = now;
            }
            Progress(status, done, total, detail);
        }

        private string ReadLocalVersion() {
            return ReadVersion(Dir);
        }

        // The version the manifest.json in a game folder says.
        public static string ReadVersion(string dir) {
            try {
                string p = Path.Combine(dir, "manifest.json");
                if (!File.Exists(p)) return null;
                using (var s = new StreamReader(p, Encoding.UTF8)) {
                    var buf = new char[4096];
                    int n = s.Read(buf, 0, buf.Length);
                    // Takes the first "version" key in the text, whatever object it belongs to.
                    var m = Regex.Match(new string(buf, 0, n), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    return m.Success ? m.Groups[1].Value : null;
                }
            } catch (Exception) { return null; }
        }

        // A manifest path must be a plain relative path that stays inside the game folder.
        // A protected name is refused, except rfclient.ini as a once entry.
        public bool SafePath(string rel, bool once) {
            if (string.IsNullOrEmpty(rel) || rel.Length > 400) return false;
            if (rel[0] == '/' || rel.IndexOf('\\') >= 0 || rel.IndexOf(':') >= 0) return false;
            foreach (var part in rel.Split('/')) {
                if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Bad) >= 0) return false;
                if (part.EndsWith(" ") || part.EndsWith(".")) return false;
            }
            // rfclient.ini passes only as a once entry, so the release can create the client
            // config when it is missing but a regular entry can never overwrite it.
            if (Protected(rel) && !(once && rel.Equals("rfclient.ini", StringComparison.OrdinalIgnoreCase)))
                return false;
            // Last check: the resolved full path must start with Dir plus a separator, so a path
            // that resolves to Dir itself or to a sibling folder fails.
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(Dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares in lowercase. The list covers fixed names at the root, whole folders by prefix,
        /// and any path ending in .log at any depth.
        /// </summary>
        public static bool Protected(string rel) {
            string n = rel.ToLowerInvariant();
            if (n == "rfclient.ini" || n == "manifest.json" || n == "manifest.json.gz" || n == "aldario.exe" || n == "launcher.ini")
                return true;
            if (n.StartsWith("aldario.exe.") || n.StartsWith("_update/") || n.StartsWith("screenshots/") || n.StartsWith("logs/"))
                return true;
            return n.EndsWith(".log");
        }

        /// <summary>
        /// Does no checking of its own; callers rely on Validate having passed every manifest path
        /// through SafePath.
        /// </summary>
        private string Full(string rel) {
            return Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        // ------------------------------------------------------------------
        // network
        // ------------------------------------------------------------------

        // The server's manifest, the compressed one first. It is a conditional fetch: the saved copy's
        // ETag and Last-Modified are sent back, and a 304 means the saved copy is used as is.
        private byte[] FetchManifest() {
            var cached = System.IO.Path.Combine(_env.StateDir, "server_manifest.json");
            var meta = System.IO.Path.Combine(_env.StateDir, "server_manifest.meta");
            foreach (string rel in new[] { "manifest.json.gz", "manifest.json" }) {
                var req = _env.Request(_env.Dist, rel, "GET");
                // With no saved copy, or one saved under the other name, the request goes out
                // unconditional.
                if (File.Exists(cached) && File.Exists(meta)) {
                    var m = File.ReadAllLines(meta);                    // rel, etag, last-modified (the two headers may be empty)
                    if (m.Length >= 3 && m[0] == rel) {
                        if (m[1].Length > 0) req.Headers[HttpRequestHeader.IfNoneMatch] = m[1];
                        // "r" is the RFC 1123 date format that HTTP uses for Last-Modified.
                        if (m[2].Length > 0 && DateTime.TryParseExact(m[2], "r", CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lm))
                            req.IfModifiedSince = lm;
                    }
                }
                try {
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        // A 304 normally surfaces as a WebException and is handled in the catch;
                        // this branch covers a 304 that arrives as a plain response.
                        if (resp.StatusCode == HttpStatusCode.NotModified && File.Exists(cached)) {
                            Log(rel + ": not modified");        // the saved copy is still current
                            return File.ReadAllBytes(cached);
                        }
                        if (resp.StatusCode != HttpStatusCode.OK)
                            throw new InvalidDataException("HTTP " + (int)resp.StatusCode);
                        var ms = new MemoryStream();
                        using (var raw = resp.GetResponseStream()) {
                            // A gzip response is decompressed as it streams in, so the size limit
                            // applies to the decompressed bytes.
                            Stream s = rel.EndsWith(".gz") ? new GZipStream(raw, CompressionMode.Decompress) : raw;
                            // Caps the decompressed manifest at 512 MiB; a larger body throws
                            // instead of filling memory.
                            CopyLimited(s, ms, 536870912L);
                        }
                        var data = ms.ToArray();
                        try {
                            File.WriteAllBytes(cached, data);
                            File.WriteAllLines(meta, new[] { rel, resp.Headers[HttpResponseHeader.ETag] ?? "",
                                resp.Headers[HttpResponseHeader.LastModified] ?? "" });
                        } catch (Exception) { }                 // a cache that cannot be written only costs the next fetch
                        Log(rel + ": " + data.Length + " bytes");
                        return data;
                    }
                } catch (WebException we) {
                    var r = we.Response as HttpWebResponse;
                    // The 304 reply to the conditional request arrives here as a WebException that
                    // carries the response.
                    if (r != null && r.StatusCode == HttpStatusCode.NotModified && File.Exists(cached)) {
                        r.Close();                                      // the conditional fetch hit - not a failure to report
                        Log(rel + ": not modified");
                        return File.ReadAllBytes(cached);
                    }
                    // A 404 for the gzip name moves on to the plain name; a 404 for the plain
                    // name, or any other error, is rethrown to Run.
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound && rel.EndsWith(".gz")) {
                        r.Close();
                        continue;           // this server does not have it - fall back to the plain one
                    }
                    throw;
                }
            }
            throw new InvalidDataException("no manifest");
        }

        /// <summary>
        /// The count is checked before each write, so the chunk that crosses the limit is never
        /// written. The limit counts bytes read from s, which for a GZipStream are the decompressed
        /// ones.
        /// </summary>
        private static void CopyLimited(Stream s, Stream d, long limit) {
            var buf = new byte[65536];
            long total = 0;
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                total += n;
                if (total > limit) throw new InvalidDataException("response too large");
                d.Write(buf, 0, n);
            }
        }

        // ------------------------------------------------------------------
        // blobs: download, verify, apply
        // ------------------------------------------------------------------

        public static string Hex(byte[] h) {
            var sb = new StringBuilder(h.Length * 2);
            foreach (var b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Opens the file sharing read and delete, so other readers are not blocked. It reads in 1
        /// MiB chunks, reports each chunk's length to onBytes, and closes the hash with an empty
        /// final block.
        /// </summary>
        private static string HashFile(string path, Action<long> onBytes) {
            using (var sha = new SHA256Cng())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, FileOptions.SequentialScan)) {
                var buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (onBytes != null) onBytes(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Each line holds path, size, write ticks and hash, separated by tabs. Malformed lines are
        /// skipped. An error while reading clears the whole cache, so Scan hashes everything
        /// instead of trusting a partial cache.
        /// </summary>
        private void LoadCache() {
            _cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(CachePath)) return;
                foreach (var line in File.ReadAllLines(CachePath, Encoding.UTF8)) {
                    var p = line.Split('\t');
                    // Only the hash's length is checked here, not that it is hex.
                    if (p.Length == 4 && long.TryParse(p[1], out var size)
                        && long.TryParse(p[2], out var ticks) && p[3].Length == 64)
                        _cache[p[0]] = new CacheEntry { Size = size, Ticks = ticks, Sha = p[3] };
                }
            } catch (Exception ex) { Log("cache: " + ex.Message); _cache.Clear(); }
        }

        /// <summary>
        /// Writes one LF-terminated line per entry through ReplaceWith, so files.tsv is swapped
        /// only after the new content is fully written. A failure is logged and the old file is
        /// kept.
        /// </summary>
        private void SaveCache() {
            try {
                Directory.CreateDirectory(UpdDir);
                // Reserves about 110 characters per entry, roughly one path, two numbers and a
                // 64-character hash.
                var sb = new StringBuilder(_cache.Count * 110);
                foreach (var kv in _cache)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t')
                      .Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Sha).Append('\n');
                ReplaceWith(CachePath, Encoding.UTF8.GetBytes(sb.ToString()));
            } catch (Exception ex) { Log("cache save: " + ex.Message); }
        }

        // Writes the data beside the file and then swaps it into place.
        private static void ReplaceWith(string path, byte[] data) {
            // The temporary name is always path plus ".tmp"; a leftover from an earlier run is
            // overwritten.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // File.Replace needs an existing target and is told to ignore metadata errors; when
            // there is no target, a plain move is used.
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Stores the file's current size and write time next to its hash, so the entry is trusted
        /// only until the file changes. It is called from the parallel hashing threads, hence the
        /// lock.
        /// </summary>
        private void Remember(string rel, string full, string sha) {
            var fi = new FileInfo(full);
            lock (_lk) _cache[rel] = new CacheEntry { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks,
                                                      Sha = sha };
        }

        // The SHA-256 of every release path that is not a once entry, null where the file is missing or
        // has the wrong size. A cached hash is reused while size and LastWriteTimeUtc still match; with no
        // cache at all, the installed manifest stands in for files not written since it was. Everything
        // else is hashed, up to four files at a time. Repair ignores both shortcuts.
        private Dictionary<string, string> Scan(Manifest m, bool verify) {
            var local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var shipped = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            DateTime manifestTime = DateTime.MinValue;
            // Seeding from the installed manifest only happens when the cache is empty, this is
            // not a repair, and manifest.json parsed.
            if (_cache.Count == 0 && !verify && _installed != null && _installed.Files != null) {
                // Allows two seconds after the manifest was written. With manifest.json written at
                // 12:00:00, a file last written at 12:00:01.5 is seeded, while one written at
                // 12:00:03 is hashed.
                manifestTime = File.GetLastWriteTimeUtc(Path.Combine(Dir, "manifest.json")).AddSeconds(2);
                foreach (var entry in _installed.Files)
                    if (entry.Path != null) shipped[entry.Path] = entry;
            }

            var todo = new List<FileEntry>();
            long todoBytes = 0;
            int seeded = 0, hit = 0, missing = 0;
            foreach (var entry in m.Files) {
                if (entry.IsOnce) continue;
                var fi = new FileInfo(Full(entry.Path));
                // A missing file or one of the wrong size is marked null without reading it.
                if (!fi.Exists || fi.Length != entry.Size) {
                    local[entry.Path] = null;
                    missing++;
                    continue;
                }
                long ticks = fi.LastWriteTimeUtc.Ticks;
                // A cache hit needs both the size and the write ticks to match exactly; any touch
                // of the file forces a new hash.
                if (!verify && _cache.TryGetValue(entry.Path, out var c) && c.Size == fi.Length && c.Ticks == ticks) {
                    local[entry.Path] = c.Sha;
                    hit++;
                } else if (!verify && shipped.TryGetValue(entry.Path, out var p) && p.Size == fi.Length
                           && fi.LastWriteTimeUtc <= manifestTime && p.Sha256 != null && p.Sha256.Length == 64) {
                    local[entry.Path] = p.Sha256.ToLowerInvariant();
                    _cache[entry.Path] = new CacheEntry { Size = fi.Length, Ticks = ticks, Sha = local[entry.Path] };
                    seeded++;
                } else {
                    todo.Add(entry);
                    todoBytes += fi.Length;
                }
            }
            Log(string.Format("scan: {0} files, {1} cached, {2} from the package manifest, {3} missing, {4} to hash ({5:0.00} GB){6}",
                m.Files.Count, hit, seeded, missing, todo.Count, todoBytes / 1e9, verify ? " [repair]" : ""));

            if (todo.Count > 0) {
                long done = 0;
                var hashed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Report(L.S("scanning", L.Size(0), L.Size(todoBytes)), 0, todoBytes, "", true);
                // At most four hashing threads, fewer on smaller machines: two cores give two
                // threads, and never fewer than one.
                var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)) };
                Parallel.ForEach(todo, opts, (e, loop) => {
                    // A set Cancel stops the loop. The throw after the loop discards the partial
                    // results, and SaveCache is not reached, so hashes remembered so far stay in
                    // memory only.
                    if (Cancel) { loop.Stop(); return; }
                    string full = Full(e.Path);
                    string sha = null;
                    try {
                        sha = HashFile(full, n => {
                            long d = Interlocked.Add(ref done, n);
                            Report(L.S("scanning", L.Size(d), L.Size(todoBytes)), d, todoBytes, "", false);
                        });
                    } catch (Exception ex) { Log("hash " + e.Path + ": " + ex.Message); }
                    // local is a plain Dictionary, so the parallel results go into a separate
                    // locked dictionary that is merged after the loop.
                    lock (hashed) hashed[e.Path] = sha;
                    if (sha != null) Remember(e.Path, full, sha);
                });
                if (Cancel) throw new OperationCanceledException();
                foreach (var kv in hashed) local[kv.Key] = kv.Value;
            }

            // Drops cache entries for paths not in m before saving, so files.tsv only lists paths
            // of the current effective release.
            var known = new HashSet<string>(m.Files.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var k in _cache.Keys.Where(x => !known.Contains(x)).ToList())
                _cache.Remove(k);
            SaveCache();
            return local;
        }

        /// <summary>
        /// Blobs are grouped on the server by the first two hex characters: a hash starting "ab"
        /// maps to "&lt;prefix&gt;ab/&lt;hash&gt;".
        /// </summary>
        private string BlobRel(string sha) {
            return _blobs + sha.Substring(0, 2) + "/" + sha;
        }

        // Downloads one blob into dir under its SHA-256, resuming a .part file where the server allows it,
        // unpacking it when it is gzipped and checking size and hash before it is kept. Five attempts.
        private string Download(FileEntry e, string dir, Action<long> onBytes) {
            string sha = e.Sha256;
            string dest = Path.Combine(dir, sha);
            // An already staged blob of the right size is reported as fully transferred and
            // returned without hashing it again.
            if (File.Exists(dest) && new FileInfo(dest).Length == e.Size) {
                onBytes(e.Stored);
                return dest;
            }
            string part = dest + ".part";
            string unpack = dest + ".unpack";
            long stored = e.Stored;
            Exception last = null;
            // Waits 500 << attempt ms between attempts, capped at 8000: 1, 2, 4 and 8 seconds
            // after attempts 1 to 4, with no wait after the fifth.
            for (int attempt = 1; attempt <= 5; attempt++) {
                if (Cancel) throw new OperationCanceledException();
                long counted = 0;
                try {
                    // A .part larger than the expected transfer size cannot be resumed and is
                    // deleted. One of exactly that size skips the request and goes straight to the
                    // check.
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (have > stored) {
                        File.Delete(part);
                        have = 0;
                    }
                    // Bytes already in the .part count as progress at the start of every attempt.
                    // counted records everything this attempt added, so a failure can take it all
                    // back.
                    onBytes(have);
                    counted = have;
                    if (have < stored) {
                        var req = _env.Request(_env.Dist, BlobRel(sha), "GET");
                        // Asks for the bytes from have to the end of the blob.
                        if (have > 0) req.AddRange(have);
                        using (var resp = (HttpWebResponse)req.GetResponse()) {
                            bool append = false;
                            if (have > 0 && resp.StatusCode == HttpStatusCode.PartialContent) {
                                string range = resp.Headers[HttpResponseHeader.ContentRange] ?? "";
                                // The range must begin exactly where the .part ends; with have =
                                // 1000 it has to start "bytes 1000-".
                                if (!range.StartsWith("bytes " + have + "-", StringComparison.Ordinal))
                                    throw new InvalidDataException("unexpected Content-Range " + range);
                                append = true;
                                Log(string.Format("download {0}: resuming at {1} of {2} bytes", sha.Substring(0, 12), have, stored));
                            } else {
                                if (resp.StatusCode != HttpStatusCode.OK)
                                    throw new InvalidDataException("HTTP " + (int)resp.StatusCode);
                                // The server answered a Range request with the whole body. The
                                // .part is rewritten from the start through FileMode.Create, and
                                // the progress of the old part is taken back.
                                if (have > 0) {
                                    Log(string.Format("download {0}: the server ignored the Range request, starting over", sha.Substring(0, 12)));
                                    onBytes(-have);
                                    counted = 0;
                                    have = 0;
                                }
                            }
                            using (var body = resp.GetResponseStream())
                            using (var outFile = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                                var buf = new byte[262144];
                                int n;
                                while ((n = body.Read(buf, 0, buf.Length)) > 0) {
                                    if (Cancel) throw new OperationCanceledException();
                                    have += n;
                                    // A body longer than the manifest says ends the attempt before
                                    // the extra bytes are written.
                                    if (have > stored) throw new InvalidDataException("blob larger than the manifest says");
                                    outFile.Write(buf, 0, n);
                                    onBytes(n);
                                    counted += n;
                                    if (TestAbortBytes > 0 && _downloaded >= TestAbortBytes) {
                                        outFile.Flush();
                                        Log("TEST: killing the process after " + _downloaded + " bytes (mid-download)");
                                        Environment.Exit(42);
                                    }
                                }
                            }
                        }
                    }
                    // A body that ended early leaves the .part in place, so the next attempt
                    // resumes from its end.
                    if (have != stored)
                        throw new IOException(string.Format("blob {0}: {1} of {2} bytes", sha.Substring(0, 12), have, stored));

                    string got;
                    long size = 0;
                    // Reads the whole .part, unpacks it when the entry is gzipped, and writes the
                    // result to .unpack while hashing. Reading stops as soon as more than e.Size
                    // bytes arrive, which makes the size check below fail.
                    using (var hash = new SHA256Cng()) {
                        using (var blob = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                        using (Stream input = e.Gz == true ? new GZipStream(blob, CompressionMode.Decompress) : (Stream)blob)
                        using (var unpacked = new FileStream(unpack, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                            var buf = new byte[262144];
                            int n;
                            while ((n = input.Read(buf, 0, buf.Length)) > 0) {
                                size += n;
                                if (size > e.Size) break;
                                unpacked.Write(buf, 0, n);
                                hash.TransformBlock(buf, 0, n, null, 0);
                            }
                            hash.TransformFinalBlock(buf, 0, 0);
                        }
                        got = Hex(hash.Hash);
                    }
                    // On a mismatch both the .part and the .unpack are deleted, so the next
                    // attempt downloads from zero instead of resuming bytes that are known bad.
                    if (size != e.Size || got != sha) {
                        File.Delete(part);
                        File.Delete(unpack);
                        throw new InvalidDataException(string.Format("blob {0}: content does not match (sha256 {1}, {2} bytes)",
                            sha.Substring(0, 12), got.Substring(0, 12), size));
                    }
                    // The checked content replaces any file already at dest; only then is the
                    // .part removed.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(unpack, dest);
                    File.Delete(part);
                    if (TestAbortBytes > 0 && _downloaded >= TestAbortBytes) {
                        Log("TEST: aborting the process after " + _downloaded + " bytes");
                        Environment.Exit(42);
                    }
                    return dest;
                } catch (OperationCanceledException) {
                    throw;
                } catch (WebException we) {
                    var r = we.Response as HttpWebResponse;
                    // A missing blob is not retried: BlobMissingException leaves the method at
                    // once and fails the whole download.
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                        throw new BlobMissingException("blob " + sha + " (" + e.Path + ") is not on the server");
                    // 416 means the saved .part no longer fits the server's blob, so it is deleted
                    // and the next attempt starts from zero.
                    if (r != null && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
                        try { File.Delete(part); } catch (Exception) { }
                    }
                    // The error reply is closed, so its connection goes back for the next attempt.
                    if (r != null) r.Close();
                    last = we;
                } catch (Exception ex) {
                    last = ex;
                }
                // Takes back what this attempt counted, so the shared byte total only holds bytes
                // that belong to kept or resumable data.
                onBytes(-counted);
                Log(string.Format("download {0} attempt {1}: {2}", sha.Substring(0, 12), attempt, last.Message));
                if (attempt < 5) Thread.Sleep(Math.Min(8000, 500 << attempt));
            }
            // Every pass that reaches the end of the loop body has set last, so this rethrows the
            // error of the fifth attempt.
            throw last;
        }

        /// <summary>
        /// Returns a map from hash to staged path for every blob that finished. After the first
        /// failure no worker takes a new blob, but downloads already running finish. The first
        /// error message comes back through error, and cancellation throws once all threads have
        /// stopped.
        /// </summary>
        private Dictionary<string, string> DownloadAll(List<FileEntry> blobs, string version, out string error) {
            error = null;
            var staged = new Dictionary<string, string>();
            long total = blobs.Sum(b => b.Stored);
            _downloaded = 0;
            // Largest first, so big blobs start early and do not leave one connection working
            // alone at the end.
            var queue = new Queue<FileEntry>(blobs.OrderByDescending(b => b.Stored));
            var samples = new Queue<KeyValuePair<double, long>>();
            var sw = Stopwatch.StartNew();
            string firstError = null;
            // Speed is measured over a sliding window of about six seconds that always keeps at
            // least two samples. For example, 40 MB at 10 s and 100 MB at 16 s give 10 MB/s, and
            // the ETA is the remaining bytes divided by that speed. Speed stays 0 until the window
            // spans more than half a second.
            Action<long> onBytes = n => {
                long done = Interlocked.Add(ref _downloaded, n);
                double now = sw.Elapsed.TotalSeconds;
                double speed;
                lock (samples) {
                    samples.Enqueue(new KeyValuePair<double, long>(now, done));
                    while (samples.Count > 2 && now - samples.Peek().Key > 6) samples.Dequeue();
                    var first = samples.Peek();
                    speed = now - first.Key > 0.5 ? (done - first.Value) / (now - first.Key) : 0;
                }
                string detail = speed > 0 ? L.S("speed", L.Size((long)speed), L.Eta((total - done) / speed)) : "";
                Report(L.S("downloading", version, L.Size(done), L.Size(total)), done, total, detail, false);
            };

            var threads = new List<Thread>();
            // As many threads as configured connections but no more than there are blobs, and at
            // least one; with an empty list that single thread exits at once.
            int count = Math.Max(1, Math.Min(_env.Connections, queue.Count));
            ThreadStart worker = () => {
                while (true) {
                    FileEntry next;
                    lock (queue) {
                        // firstError is read under the same lock it is written under, so a failure
                        // stops the other workers before they take their next blob.
                        if (queue.Count == 0 || firstError != null || Cancel) break;
                        next = queue.Dequeue();
                    }
                    try {
                        string path = Download(next, TmpDir, onBytes);
                        lock (staged) staged[next.Sha256] = path;
                    } catch (OperationCanceledException) {
                        break;
                    } catch (Exception ex) {
                        lock (queue) {
                            if (firstError == null) firstError = ex.Message;
                        }
                        Log("download failed: " + ex.Message);
                        break;
                    }
                }
            };
            for (int i = 0; i < count; i++) {
                // Background threads do not keep the process alive if it exits while they are
                // still running.
                var t = new Thread(worker) { IsBackground = true };
                t.Start();
                threads.Add(t);
            }
            foreach (var t in threads) t.Join();
            if (Cancel) throw new OperationCanceledException();
            error = firstError;
            Log(string.Format("downloaded {0:0.0} MB in {1:0.0} s with {2} connections{3}",
                _downloaded / 1e6, sw.Elapsed.TotalSeconds, count, error != null ? " (failed)" : ""));
            return staged;
        }

        // ------------------------------------------------------------------
        // release check
        // ------------------------------------------------------------------

        public Result Run(Mode mode, bool allowSelfUpdate) {
            bool installed = _env.Installed;
            Log("launcher " + _env.Own + ", game " + Dir + " (" + (installed ? "installed " + (InstalledVersion ?? "?") : "not installed")
                + "), dist " + _env.Dist + ", mode " + mode);
            Report(L.S("checking"), 0, 0, "", true);
            byte[] data;
            Manifest m;
            try {
                data = FetchManifest();
            } catch (WebException we) {
                var r = we.Response as HttpWebResponse;
                if (r != null) {
                    Log("manifest: HTTP " + (int)r.StatusCode);
                    return new Result(State.ServerError, L.S("servererror", "HTTP " + (int)r.StatusCode), installed);
                }
                Log("manifest: " + we.Status + " " + we.Message);
                return new Result(State.Offline, L.S(installed ? "offline" : "offline_new"), installed);
            } catch (Exception ex) {
                Log("manifest: " + ex.Message);
                return new Result(State.ServerError, L.S("servererror", ex.Message), installed);
            }
            try {
                m = Manifest.Parse(data);
                Validate(m);
            } catch (Exception ex) {
                Log("manifest invalid: " + ex.Message);
                return new Result(State.ServerError, L.S("servererror", "manifest: " + ex.Message), installed);
            }
            ServerVersion = m.Version;
            LastManifest = m;
            Log("server release " + m.Version + ": " + m.Files.Count + " files, launcher " + (m.Launcher != null ? m.Launcher.Version : "-"));

            // Self-update runs only when allowed, when the offered version parses, and when it is
            // newer than the running launcher. A failure is logged and the run goes on with the
            // current launcher.
            if (allowSelfUpdate && m.Launcher != null && Version.TryParse(m.Launcher.Version, out var offered) && offered > _env.Own) {
                try {
                    Report(L.S("selfupdate"), 0, 0, "", true);
                    SelfUpdate(m.Launcher);
                    // Returns right after the launcher is swapped; no game file is touched in this
                    // run.
                    return new Result(State.SelfUpdated, L.S("selfupdate"), false);
                } catch (Exception ex) {
                    Log("self-update failed: " + ex.Message + " (continuing with " + _env.Own + ")");
                }
            }

            Result res = Apply(mode, m, data, installed, false);
            if (res.State != State.UpToDate && res.State != State.Updated) return res;
            var wanted = MissingWanted(m);
            if (wanted.Count == 0) return res;
            Log(string.Format("optional groups: {0} files ({1:0.0} MB) asked for and not on disk", wanted.Count, wanted.Sum(e => e.Stored) / 1e6));
            // The second pass runs in Check mode with installed set to true, which skips the
            // not-installed offer, and with withWanted set, which adds the wanted groups to the
            // effective manifest.
            Result extra = Apply(Mode.Check, m, data, true, true);
            bool ok = extra.State == State.UpToDate || extra.State == State.Updated;
            // On success the two messages are joined. On failure the second pass's state and
            // message, with the hd prefix, become the result.
            return new Result(ok ? State.Updated : extra.State,
                ok ? res.Message + "\n" + L.S("hd_installed") : L.S("hd_prefix") + " " + extra.Message,
                extra.State != State.GameRunning && File.Exists(_env.GameExe));
        }

        // Files of the optional groups the user asked for that are not on disk in the right size.
        public List<FileEntry> MissingWanted(Manifest m) {
            var list = new List<FileEntry>();
            if (m.Groups == null) return list;
            foreach (var g in m.Groups) {
                if (g == null || g.Files == null || !_env.WantGroup(g.Id)) continue;
                foreach (var e in g.Files) {
                    var fi = new FileInfo(Full(e.Path));
                    if (!fi.Exists || fi.Length != e.Size) list.Add(e);
                }
            }
            return list;
        }

        // The release's own files plus the optional group files on disk (or asked for, with withWanted).
        private Manifest Effective(Manifest full, bool withWanted) {
            var files = new List<FileEntry>(full.Files);
            var paths = new HashSet<string>(full.Files.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            if (full.Groups != null) {
                foreach (var g in full.Groups) {
                    if (g == null || g.Files == null) continue;
                    bool want = withWanted && _env.WantGroup(g.Id);
                    foreach (var e in g.Files) {
                        if ((want || File.Exists(Full(e.Path))) && paths.Add(e.Path)) {
                            files.Add(e);
                            added++;
                        }
                    }
                }
            }
            if (added > 0)
                Log(string.Format("optional group files in this pass: {0}{1}", added, withWanted ? " (with the groups asked for)" : " (on disk)"));
            return new Manifest { Format = full.Format, Version = full.Version, Exe = full.Exe, Blobs = full.Blobs,
                                  Launcher = full.Launcher, Wireguard = full.Wireguard, Files = files };
        }

        /// <summary>
        /// First decides whether this is only an offer for a fresh install. Then it scans, works
        /// out the needed files, checks disk space, stages blobs by local reuse, download and
        /// same-disk copy, and finally moves them into place. Any failure before the apply loop
        /// leaves the game files untouched.
        /// </summary>
        private Result Apply(Mode mode, Manifest full, byte[] data, bool installed, bool withWanted) {
            Manifest m = Effective(full, withWanted);
            string label = withWanted ? m.Version + " (" + L.S("hd_short") + ")" : m.Version;

            // Without an install request and without a TmpDir from an earlier pass, a fresh folder
            // only gets an offer: download and disk sizes and what other installations could
            // supply. Nothing is written. An existing TmpDir lets the pass continue.
            if (!installed && mode != Mode.Install && !Directory.Exists(TmpDir)) {
                Manifest all = Effective(full, true);
                // download counts each hash once while disk counts each path: two paths sharing a
                // 10 MB blob give 10 MB to download and 20 MB on disk.
                var unique = all.Files.GroupBy(e => e.Sha256).Select(g => g.First()).ToList();
                long download = unique.Sum(e => e.Stored);
                long disk = all.Files.Sum(e => e.Size);
                var offer = new Result(State.NotInstalled, L.S("notinstalled", m.Version, L.Size(download), L.Size(disk)), false);
                offer.Download = download;
                offer.Disk = disk;
                try {
                    // Once entries are left out of the reuse plan. A failing plan is only logged,
                    // because the offer stands without it.
                    var plan = PlanReuse(unique.Where(e => !e.IsOnce).ToList(), all);
                    if (plan != null && plan.Bytes > 0) {
                        offer.Local = plan.Bytes;
                        offer.LocalFrom = plan.MainSource;
                        offer.Message = offer.Message + "\n" + L.S("local_found", L.Size(plan.Bytes), plan.MainSource);
                    }
                } catch (Exception ex) {
                    Log("reuse plan: " + ex.Message);
                }
                return offer;
            }

            if (!installed && mode == Mode.Install) {
                // Only a fresh install checks the target folder.
                string bad = CheckFolder(Dir);
                if (bad != null) return new Result(State.BadFolder, bad, false);
            }

            Directory.CreateDirectory(TmpDir);
            // The installed manifest is parsed again on every pass, because the first pass may
            // have just replaced it.
            _installed = null;
            try {
                string mp = Path.Combine(Dir, "manifest.json");
                if (File.Exists(mp)) _installed = Manifest.Parse(File.ReadAllBytes(mp));
            } catch (Exception ex) {
                Log("installed manifest.json: " + ex.Message);
            }
            LoadCache();
            // Repair mode makes Scan ignore both the cache and the manifest seed, so every present
            // file is hashed.
            var local = Scan(m, mode == Mode.Repair);
            // Once entries are needed only when missing. Every other entry is needed when its
            // scanned hash differs, null included; indexing local is safe because Scan covered
            // every non-once path of m.
            var need = m.Files.Where(e => e.IsOnce ? !File.Exists(Full(e.Path)) : local[e.Path] != e.Sha256).ToList();
            // Maps each correct hash to the first path that already holds it, so content that is
            // only misplaced can be copied on this disk instead of downloaded.
            var goodBySha = new Dictionary<string, string>();
            foreach (var entry in m.Files)
                if (!entry.IsOnce && local[entry.Path] == entry.Sha256 && !goodBySha.ContainsKey(entry.Sha256))
                    goodBySha[entry.Sha256] = entry.Path;
            Log(string.Format("need {0} files", need.Count));
            // Even with nothing to fetch, dropped files are removed and the release is finished,
            // which writes manifest.json if the version changed.
            if (need.Count == 0) {
                DeleteRemoved(full);
                FinishRelease(m, data, KeepStaged(full, withWanted));
                return new Result(State.UpToDate, L.S("uptodate", m.Version), File.Exists(_env.GameExe));
            }
            if (GameRunning()) return new Result(State.GameRunning, L.S("gamerunning"), false);

            // One entry per hash that is needed and not already correct somewhere on disk.
            var toGet = need.Where(e => !goodBySha.ContainsKey(e.Sha256)).GroupBy(e => e.Sha256).Select(g => g.First()).ToList();
            long alreadyStaged = toGet.Where(e => File.Exists(Path.Combine(TmpDir, e.Sha256))
                                                  && new FileInfo(Path.Combine(TmpDir, e.Sha256)).Length == e.Size).Sum(e => e.Size);
            // Needs the unpacked size of all new blobs minus what is already staged, plus the
            // largest transfer size times the connection count for .part files next to their
            // .unpack, plus 256 MiB. For example, 1000 MB unpacked with 200 MB staged, a 50 MB
            // largest blob and 4 connections: 800 + 200 + 256 = 1256 MB.
            long needed = toGet.Sum(e => e.Size) - alreadyStaged
                          + toGet.Select(e => e.Stored).DefaultIfEmpty(0L).Max() * _env.Connections + 268435456L;
            long free = new DriveInfo(Path.GetPathRoot(Dir)).AvailableFreeSpace;
            Log(string.Format("to download: {0} blobs, {1:0.0} MB; disk needed {2:0.0} MB, free {3:0.0} MB",
                toGet.Count, toGet.Sum(e => e.Stored) / 1e6, needed / 1e6, free / 1e6));
            if (needed > free) return new Result(State.DiskFull, L.S("diskfull", L.Size(needed), L.Size(free)), installed);

            Dictionary<string, string> copied = null;
            long toFetch = toGet.Sum(e => e.Stored);
            if (toGet.Count > 0) {
                // Other installations are always searched for a fresh install; for an update, only
                // when the download is at least ReuseMinBytes.
                if (!installed || toFetch >= _env.ReuseMinBytes) {
                    copied = ReuseLocal(toGet, m);
                    if (copied.Count > 0) {
                        toGet = toGet.Where(e => !copied.ContainsKey(e.Sha256)).ToList();
                        Log(string.Format("to download after the local copy: {0} blobs, {1:0.0} MB", toGet.Count, toGet.Sum(e => e.Stored) / 1e6));
                    }
                }
            }
            // Called even when every blob was copied; with an empty list it returns at once.
            var files = DownloadAll(toGet, label, out string error);
            if (copied != null)
                foreach (var kv in copied) files[kv.Key] = kv.Value;
            // A failed download returns before any game file is touched. Blobs already staged stay
            // in TmpDir for the next try, because FinishRelease is not reached.
            if (error != null)
                return new Result(State.DownloadFailed, L.S(installed ? "dlfailed" : "dlfailed_new", error), installed);

            // content that is already right on disk under another path is copied from there and checked again
            try {
                // Each copy is hashed again, because the source file may have changed since it was
                // scanned. A mismatch fails the pass before anything is applied.
                foreach (var entry in need) {
                    if (files.ContainsKey(entry.Sha256) || !goodBySha.ContainsKey(entry.Sha256)) continue;
                    string copy = Path.Combine(TmpDir, entry.Sha256 + ".local");
                    File.Copy(Full(goodBySha[entry.Sha256]), copy, true);
                    if (HashFile(copy, null) != entry.Sha256)
                        throw new InvalidDataException("local copy of " + goodBySha[entry.Sha256] + " changed");
                    files[entry.Sha256] = copy;
                }
            } catch (Exception ex) {
                return new Result(State.DownloadFailed, L.S("dlfailed", ex.Message), installed);
            }
            // Checked again because downloading may take long enough for the game to be started
            // meanwhile.
            if (GameRunning()) return new Result(State.GameRunning, L.S("gamerunning"), false);

            Report(L.S("applying"), 0, need.Count, "", true);
            // Counts how many needed paths share each blob. Every use but the last gets its own
            // copy, and the last moves the staged blob itself. With three paths sharing a blob,
            // the first two get copies named with the applied counter and the third takes the
            // original.
            var uses = need.GroupBy(e => e.Sha256).ToDictionary(g => g.Key, g => g.Count());
            int applied = 0;
            // The marker holds the version being applied. FinishRelease deletes it, so it stays
            // behind only when an apply failed or was interrupted.
            string marker = Path.Combine(UpdDir, "applying");
            try {
                Applying = true;
                File.WriteAllText(marker, m.Version);
                // Applying in path order makes the sequence the same on every run.
                foreach (var entry in need.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)) {
                    string path = Full(entry.Path);
                    if (entry.IsOnce && File.Exists(path)) {
                        // The once file has appeared since need was built. It is left alone, but
                        // its use is still counted so that the last real use of the blob still
                        // moves it.
                        uses[entry.Sha256]--;
                        continue;
                    }
                    string src = files[entry.Sha256];
                    if (--uses[entry.Sha256] > 0) {
                        string dup = src + "." + applied;       // the blob is still needed for another path
                        File.Copy(src, dup, true);
                        src = dup;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path)) {
                        var attr = File.GetAttributes(path);
                        // The read-only flag is cleared first, because File.Replace fails on a
                        // read-only target.
                        if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                        File.Replace(src, path, null, true);
                    } else {
                        File.Move(src, path);
                    }
                    // MTime is seconds since 1970 UTC. It is set before Remember, so the cache
                    // records the final write time.
                    if (entry.MTime.HasValue)
                        File.SetLastWriteTimeUtc(path, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(entry.MTime.Value));
                    // Once entries are never cached, because Scan never looks at them.
                    if (!entry.IsOnce) Remember(entry.Path, path, entry.Sha256);
                    applied++;
                    Report(L.S("applying"), applied, need.Count, "", false);
                }
                DeleteRemoved(full);
            } catch (Exception ex) {
                Log("apply failed after " + applied + " files: " + ex.Message);
                SaveCache();
                Applying = false;
                return new Result(State.ApplyFailed, L.S("applyfailed", ex.Message), false);
            }
            SaveCache();
            FinishRelease(m, data, KeepStaged(full, withWanted));
            Applying = false;
            Log((installed ? "updated to " : "installed ") + label + ": " + need.Count + " files");
            return new Result(State.Updated, L.S(installed ? "updated" : "installed", m.Version), File.Exists(_env.GameExe));
        }

        // Why a folder cannot take a new installation, or null when it can.
        public static string CheckFolder(string dir) {
            try {
                string full = Path.GetFullPath(dir);
                var system = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                };
                foreach (var sys in system) {
                    if (string.IsNullOrEmpty(sys)) continue;
                    // Both sides end in a separator, so "C:\Program Files" matches itself and its
                    // subfolders but not "C:\Program Files2".
                    if ((full + Path.DirectorySeparatorChar).StartsWith(sys.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return L.S("folder_protected");
                }
                // A drive root such as "D:\" is refused.
                if (Path.GetPathRoot(full).TrimEnd('\\').Equals(full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return L.S("folder_root");
                if (!Directory.Exists(full)) return null;
                // A folder that already looks like a game folder is accepted whatever else it
                // contains.
                if (File.Exists(Path.Combine(full, "RFClient.exe")) || File.Exists(Path.Combine(full, "manifest.json"))
                    || Directory.Exists(Path.Combine(full, "_update")))
                    return null;
                // Otherwise only the launcher and its launcher.ini may be present; Take(1) stops
                // at the first other entry.
                bool other = Directory.EnumerateFileSystemEntries(full)
                    .Where(x => !Path.GetFileName(x).Equals("AldaRio.exe", StringComparison.OrdinalIgnoreCase)
                             && !Path.GetFileName(x).Equals("launcher.ini", StringComparison.OrdinalIgnoreCase))
                    .Take(1).Any();
                return other ? L.S("folder_notempty") : null;
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// Besides rejecting a bad manifest it changes state: it sets _blobs and lowercases every
        /// entry and launcher hash. Hex produces lowercase, so later hash comparisons depend on
        /// this.
        /// </summary>
        private void Validate(Manifest m) {
            if (m == null || m.Format < 2)
                throw new InvalidDataException("format " + (m == null ? 0 : m.Format));
            if (string.IsNullOrEmpty(m.Version) || m.Files == null || m.Files.Count == 0)
                throw new InvalidDataException("empty");
            if (m.Blobs != null) {
                if (!SafeUrlPath(m.Blobs)) throw new InvalidDataException("blobs " + m.Blobs);
                _blobs = m.Blobs.EndsWith("/") ? m.Blobs : m.Blobs + "/";
            }
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (m.Groups != null) {
                foreach (var g in m.Groups) {
                    if (g == null || string.IsNullOrEmpty(g.Id) || g.Id.Length > 32
                        || !g.Id.All(c => char.IsLetterOrDigit(c) || c == '_') || g.Files == null)
                        throw new InvalidDataException("group");
                    // Group files can neither be once entries nor replace the client executable.
                    if (g.Files.Any(e => e.IsOnce || e.Path.Equals("RFClient.exe", StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("group " + g.Id + " entry");
                }
            }
            // Paths must be unique over every entry m.All yields, compared case-insensitively.
            foreach (var entry in m.All()) {
                if (entry == null || !SafePath(entry.Path, entry.IsOnce))
                    throw new InvalidDataException("path " + (entry == null ? "-" : entry.Path));
                if (!paths.Add(entry.Path))
                    throw new InvalidDataException("duplicate " + entry.Path);
                // A gzipped entry needs a positive CSize.
                if (!IsSha(entry.Sha256) || entry.Size < 0
                    || (entry.Gz == true && !(entry.CSize.HasValue && entry.CSize.Value > 0)))
                    throw new InvalidDataException("entry " + entry.Path);
                entry.Sha256 = entry.Sha256.ToLowerInvariant();
            }
            // A launcher entry needs a valid hash and a size from 1 byte to 64 MiB.
            if (m.Launcher != null && (!IsSha(m.Launcher.Sha256) || m.Launcher.Size <= 0 || m.Launcher.Size > 67108864L))
                throw new InvalidDataException("launcher entry");
            if (m.Launcher != null)
                m.Launcher.Sha256 = m.Launcher.Sha256.ToLowerInvariant();
        }

        /// <summary>
        /// Exactly 64 hex digits, either case.
        /// </summary>
        private static bool IsSha(string s) {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Letters, digits, '/', '_' and '-' only, at most 100 characters, and no leading slash. A
        /// segment such as ".." already fails the character check, since a dot is not allowed.
        /// </summary>
        private static bool SafeUrlPath(string p) {
            if (p.Length == 0 || p.Length > 100 || p[0] == '/') return false;
            foreach (char c in p)
                if (!char.IsLetterOrDigit(c) && c != '/' && c != '_' && c != '-') return false;
            return p.Split('/').All(s => s != "." && s != "..");
        }

        // Deletes what the installed release had and the new one no longer ships.
        private void DeleteRemoved(Manifest m) {
            if (_installed == null || _installed.Files == null) return;
            // The new release's paths, group files included, so installed optional content is not
            // deleted.
            var keep = new HashSet<string>(m.All().Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _installed.All()) {
                if (entry == null || entry.Path == null || keep.Contains(entry.Path) || !SafePath(entry.Path, false)) continue;
                string path = Full(entry.Path);
                try {
                    if (!File.Exists(path)) continue;
                    var attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                    File.Delete(path);
                    if (_cache != null) _cache.Remove(entry.Path);
                    Log("removed " + entry.Path);
                } catch (Exception ex) {
                    Log("remove " + entry.Path + ": " + ex.Message);
                }
            }
        }

        // The staged blobs of wanted optional groups that are kept for the pass that installs them.
        private HashSet<string> KeepStaged(Manifest full, bool withWanted) {
            if (withWanted) return null;
            var keep = new HashSet<string>(MissingWanted(full).Select(e => e.Sha256), StringComparer.OrdinalIgnoreCase);
            return keep.Count > 0 ? keep : null;
        }

        /// <summary>
        /// manifest.json is written only when the version changed or the file is missing, from the
        /// exact bytes fetched. InstalledVersion moves only when that write succeeds. Then TmpDir
        /// is cleared except for kept blobs, the marker is deleted, and the cache, launcher copy
        /// and shortcuts are refreshed.
        /// </summary>
        private void FinishRelease(Manifest m, byte[] data, HashSet<string> keepStaged = null) {
            if (InstalledVersion != m.Version || !File.Exists(Path.Combine(Dir, "manifest.json"))) {
                try {
                    ReplaceWith(Path.Combine(Dir, "manifest.json"), data);
                    InstalledVersion = m.Version;
                } catch (Exception ex) {
                    Log("manifest.json: " + ex.Message);
                }
            }
            try {
                if (Directory.Exists(TmpDir)) {
                    foreach (var f in Directory.GetFiles(TmpDir)) {
                        string name = Path.GetFileName(f);
                        // A file stays only when its first 64 characters are a kept hash and it is
                        // the finished blob or its .part. "<sha>" and "<sha>.part" stay;
                        // "<sha>.unpack", "<sha>.local" and numbered copies go.
                        if (keepStaged == null || name.Length < 64 || !keepStaged.Contains(name.Substring(0, 64))
                            || (name.Length != 64 && !name.EndsWith(".part", StringComparison.Ordinal)))
                            File.Delete(f);
                    }
                }
                string marker = Path.Combine(UpdDir, "applying");
                if (File.Exists(marker)) File.Delete(marker);
            } catch (Exception ex) {
                Log("tmp cleanup: " + ex.Message);
            }
            if (_cache != null) SaveCache();
            CopySelf();
            try {
                string note = Shortcuts.Ensure(_env);
                if (note != null) ShortcutNote = note;
            } catch (Exception ex) {
                Log("shortcut: " + ex.Message);
            }
        }

        // Puts this launcher into the game folder unless a copy at least as new is already there.
        private void CopySelf() {
            try {
                string target = Path.Combine(Dir, "AldaRio.exe");
                if (string.Equals(target, _env.ExePath, StringComparison.OrdinalIgnoreCase)) return;
                if (File.Exists(target)
                    && Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion ?? "", out var there)
                    && there >= _env.Own) {
                    Motw.Remove(target);
                    return;
                }
                File.Copy(_env.ExePath, target + ".tmp", true);
                Motw.Remove(target + ".tmp");
                if (File.Exists(target)) File.Replace(target + ".tmp", target, null, true);
                else File.Move(target + ".tmp", target);
                string ini = Path.Combine(_env.ExeDir, "launcher.ini");
                if (File.Exists(ini) && !File.Exists(Path.Combine(Dir, "launcher.ini")))
                    File.Copy(ini, Path.Combine(Dir, "launcher.ini"));
                Log("launcher copied into the game folder");
            } catch (Exception ex) {
                Log("copy launcher: " + ex.Message);
            }
        }

        public static string Sha256Of(string path) {
            return HashFile(path, null);
        }

        private bool GameRunning() {
            return GameRunningIn(_env);
        }

        // A client process whose path cannot be read counts as running.
        public static bool GameRunningIn(Env env) {
            foreach (var p in Process.GetProcessesByName("RFClient")) {
                try {
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), env.GameExe, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch (Exception) {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // optional groups
        // ------------------------------------------------------------------

        public static FileGroup FindGroup(Env env, Manifest last, string id) {
            FileGroup g = last != null ? last.Group(id) : null;
            if (g != null) return g;
            try {
                string p = Path.Combine(env.GameDir, "manifest.json");
                if (File.Exists(p)) return Manifest.Parse(File.ReadAllBytes(p)).Group(id);
            } catch (Exception ex) {
                env.Log("installed manifest.json: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Applies the path rules without an Updater instance: no once or protected entries, no
        /// backslash or colon, no empty, "." or ".." segments, and the result must stay under the
        /// game folder. Returns the full path, or null.
        /// </summary>
        private static string GroupFile(Env env, FileEntry e) {
            if (e == null || string.IsNullOrEmpty(e.Path) || e.IsOnce || Protected(e.Path)) return null;
            if (e.Path.IndexOf('\\') >= 0 || e.Path.IndexOf(':') >= 0) return null;
            if (e.Path.Split('/').Any(x => x.Length == 0 || x == "." || x == "..")) return null;
            string root = env.GameDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(env.GameDir, e.Path.Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Counts present files at any size and adds up their current lengths.
        /// </summary>
        public static long GroupOnDisk(Env env, FileGroup g, out int count) {
            count = 0;
            long bytes = 0;
            if (g == null || g.Files == null) return 0;
            foreach (var e in g.Files) {
                string path = GroupFile(env, e);
                if (path == null) continue;
                var fi = new FileInfo(path);
                if (fi.Exists) {
                    count++;
                    bytes += fi.Length;
                }
            }
            return bytes;
        }

        // Deletes a group's files and the folders they leave empty; returns how many could not be deleted.
        public static int RemoveGroup(Env env, FileGroup g, out int removed, out long bytes) {
            removed = 0;
            bytes = 0;
            int failed = 0;
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (g == null || g.Files == null) return 0;
            foreach (var e in g.Files) {
                string path = GroupFile(env, e);
                if (path == null) continue;
                dirs.Add(Path.GetDirectoryName(path));
                try {
                    var fi = new FileInfo(path);
                    if (!fi.Exists) continue;
                    long len = fi.Length;
                    if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes &= ~FileAttributes.ReadOnly;
                    fi.Delete();
                    removed++;
                    bytes += len;
                } catch (Exception ex) {
                    failed++;
                    if (failed <= 5) env.Log("remove " + e.Path + ": " + ex.Message);
                }
            }
            string root = env.GameDir.TrimEnd(Path.DirectorySeparatorChar);
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dirs)
                for (string p = d; p != null && p.Length > root.Length && p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p))
                    all.Add(p);
            foreach (var d in all.OrderByDescending(x => x.Length)) {
                try {
                    if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
                } catch (Exception) { }
            }
            env.Log(string.Format("optional group {0}: removed {1} files ({2:0.0} MB){3}", g.Id, removed, bytes / 1e6,
                failed > 0 ? ", " + failed + " could not be removed" : ""));
            return failed;
        }

        // ------------------------------------------------------------------
        // launcher and connection component
        // ------------------------------------------------------------------

        private void SelfUpdate(LauncherEntry l) {
            Log("self-update " + _env.Own + " -> " + l.Version);
            string tmp = Path.Combine(_env.StateDir, "tmp");
            Directory.CreateDirectory(tmp);
            var entry = new FileEntry { Path = l.Path, Size = l.Size, Sha256 = l.Sha256 };
            string got = Download(entry, tmp, n => { });
            string exe = _env.ExePath;
            string fresh = exe + ".new";
            if (File.Exists(fresh)) File.Delete(fresh);
            File.Move(got, fresh);
            string old = exe + ".old";
            if (File.Exists(old)) {
                try { File.Delete(old); }
                catch (Exception) { old = exe + ".old" + Environment.TickCount; }
            }
            File.Move(exe, old);
            try {
                File.Move(fresh, exe);
            } catch (Exception) {
                File.Move(old, exe);
                throw;
            }
            Log("self-update: new launcher in place, restarting");
        }

        public static string ComponentDir(Env env) {
            return Path.Combine(env.StateDir, "conn");
        }

        /// <summary>
        /// A dll next to the launcher wins, without any download. Otherwise the manifest is fetched
        /// only when no check has run. The files go into StateDir\conn and an older "vpn" folder is
        /// removed. C1 marks server or manifest problems and C2 marks local disk problems; the
        /// licence path comes back through license.
        /// </summary>
        public string FetchVpnFiles(out string license) {
            license = null;
            string dev = Path.Combine(_env.ExeDir, "wireguard.dll");
            if (File.Exists(dev)) {
                string lic = Path.Combine(_env.ExeDir, "wireguard-nt-LICENSE.txt");
                license = File.Exists(lic) ? lic : null;
                Log("component: the developer copy next to the launcher: " + dev);
                return dev;
            }
            if (LastManifest == null) {
                try {
                    byte[] data = FetchManifest();
                    LastManifest = Manifest.Parse(data);
                    Validate(LastManifest);
                } catch (Exception ex) {
                    LastManifest = null;
                    throw new ConnException("C1", "component: manifest: " + ex.Message, ex);
                }
            }
            WgFiles wg = LastManifest.Wireguard;
            if (wg == null || wg.Dll == null || !IsSha(wg.Dll.Sha256))
                throw new ConnException("C1", "component: the server's manifest offers no connection component");
            string dir = ComponentDir(_env);
            try {
                Directory.CreateDirectory(dir);
            } catch (Exception ex) {
                throw new ConnException("C2", "component: folder " + dir + ": " + ex.Message, ex);
            }
            try {
                string old = Path.Combine(_env.StateDir, "vpn");
                if (Directory.Exists(old)) Directory.Delete(old, true);
            } catch (Exception) { }
            string dll = FetchComponentFile(wg.Dll, "wireguard.dll", dir);
            if (wg.License != null && IsSha(wg.License.Sha256))
                license = FetchComponentFile(wg.License, "wireguard-nt-LICENSE.txt", dir);
            return dll;
        }

        /// <summary>
        /// A present file with the right hash is used as is. Otherwise the file is downloaded under
        /// its hash into dir and moved to its name, with up to ten tries 300 ms apart while the
        /// target is held. It is then hashed again, so a file removed or changed right after
        /// placing is reported.
        /// </summary>
        private string FetchComponentFile(LauncherEntry e, string name, string dir) {
            var sw = Stopwatch.StartNew();
            string want = e.Sha256.ToLowerInvariant();
            string path = Path.Combine(dir, name);
            if (File.Exists(path)) {
                string have = HashRetry(path);
                if (have == want) {
                    Log("component: " + name + " present (sha256 ok)");
                    return path;
                }
                Log("component: " + name + " present but " + (have == null ? "not readable" : "different (" + have.Substring(0, 12) + ")") + ": downloading again");
            }
            string got;
            try {
                got = Download(new FileEntry { Path = name, Size = e.Size, Sha256 = want }, dir, n => { });
            } catch (OperationCanceledException) {
                throw;
            } catch (IOException ex) {
                // I/O and access errors count as local (C2); everything else, such as HTTP or
                // content errors, counts as C1.
                throw new ConnException("C2", "component: " + name + ": " + ex.GetType().Name + " " + ex.Message, ex);
            } catch (UnauthorizedAccessException ex) {
                throw new ConnException("C2", "component: " + name + ": " + ex.GetType().Name + " " + ex.Message, ex);
            } catch (Exception ex) {
                throw new ConnException("C1", "component: " + name + ": " + ex.GetType().Name + " " + ex.Message, ex);
            }

            Exception last = null;
            for (int i = 0; i < 10; i++) {
                try {
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(got, path);
                    last = null;
                    break;
                } catch (IOException ex) {
                    last = ex;
                } catch (UnauthorizedAccessException ex) {
                    last = ex;
                }
                Thread.Sleep(300);
            }
            if (last != null)
                throw new ConnException("C2", "component: " + name + ": cannot be put in place (" + last.GetType().Name + " " + last.Message + ")", last);
            if (TestFault == "quarantine") {
                Log("TEST: removing " + name + " as an antivirus would");
                File.Delete(path);
            }
            string check = File.Exists(path) ? HashRetry(path) : null;
            if (check != want)
                throw new ConnException("C2", "component: " + name + " "
                    + (File.Exists(path) ? (check == null ? "not readable" : "changed (" + check.Substring(0, 12) + ")") : "removed")
                    + " right after the download");
            Log(string.Format("component: {0} downloaded and verified ({1} bytes, {2} ms)", name, e.Size, sw.ElapsedMilliseconds));
            return path;
        }

        // The file's hash, retried while it cannot be read; null when it is gone or stays unreadable.
        private string HashRetry(string path) {
            int tries = 0;
            while (true) {
                try {
                    return HashFile(path, null);
                } catch (FileNotFoundException) {
                    return null;
                } catch (Exception ex) {
                    if (tries >= 6) {
                        Log("component: " + Path.GetFileName(path) + " not readable: " + ex.GetType().Name + " " + ex.Message);
                        return null;
                    }
                }
                Thread.Sleep(300);
                tries++;
            }
        }

        // Deletes the launcher copies a self-update left behind, waiting a little for ones still in use.
        public static void CleanupOld(Env env) {
            for (int i = 0; i < 20; i++) {
                bool locked = false;
                try {
                    foreach (var f in Directory.GetFiles(env.ExeDir, Path.GetFileName(env.ExePath) + ".old*")) {
                        try { File.Delete(f); }
                        catch (Exception) { locked = true; }
                    }
                } catch (Exception) {
                    return;
                }
                if (!locked) return;
                Thread.Sleep(250);
            }
        }

        // ------------------------------------------------------------------
        // reuse of other local installations
        // ------------------------------------------------------------------

        // Finds copies of the wanted blobs in other installations on this machine: first at the paths the
        // release uses, then at the paths their own manifests give for the same hash. A copy whose hash is
        // known to differ is not read; copies with a known matching hash come before unknown ones.
        private ReusePlan PlanReuse(List<FileEntry> blobs, Manifest m) {
            var sw = Stopwatch.StartNew();
            var installs = Installs.FindCached(_env, Dir).Where(i => i.Usable).ToList();
            if (installs.Count == 0) return null;
            var sources = installs.Select(i => LoadSource(i)).ToList();
            var foreign = LoadForeignCaches(sources.Select(s => s.Dir));
            var pathsBySha = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var f in m.Files) {
                if (!pathsBySha.TryGetValue(f.Sha256, out var list)) pathsBySha[f.Sha256] = list = new List<string>();
                list.Add(f.Path);
            }

            var plan = new ReusePlan();
            var bySource = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in blobs) {
                string staged = Path.Combine(TmpDir, e.Sha256);
                // A blob already staged at full size needs no copy.
                if (File.Exists(staged) && new FileInfo(staged).Length == e.Size) continue;
                var known = new List<string>();
                var unknown = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Action<ReuseSource, string> consider = (source, rel) => {
                    if (!SafeRel(rel)) return;
                    string path = Path.Combine(source.Dir, rel.Replace('/', Path.DirectorySeparatorChar));
                    // The two candidate lists often name the same file; seen makes sure it is
                    // checked only once.
                    if (!seen.Add(path)) return;
                    FileInfo fi;
                    try {
                        fi = new FileInfo(path);
                        if (!fi.Exists || fi.Length != e.Size) return;
                    } catch (Exception) {
                        return;
                    }
                    string sha = KnownSha(source, rel, fi, foreign);
                    if (sha == null) unknown.Add(path);
                    else if (sha == e.Sha256) known.Add(path);
                    else plan.KnownDiffer++;
                };
                foreach (var src in sources)
                    if (pathsBySha.TryGetValue(e.Sha256, out var rels))
                        foreach (var rel in rels.Take(8)) consider(src, rel);
                foreach (var src in sources)
                    if (src.BySha.TryGetValue(e.Sha256, out var rels))
                        foreach (var rel in rels.Take(4)) consider(src, rel);

                var copies = known.Concat(unknown).Take(3).ToList();
                if (copies.Count == 0) continue;
                plan.Items.Add(new ReuseItem { Entry = e, From = copies });
                plan.Bytes += e.Size;
                // The installation holding the first choice gets the blob's bytes. If A supplies 3
                // GB of first choices and B 1 GB, Sources is A then B and MainSource is A.
                string main = sources.First(s => copies[0].StartsWith(s.Dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).Dir;
                bySource.TryGetValue(main, out long had);
                bySource[main] = had + e.Size;
            }
            plan.Sources = bySource.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
            plan.MainSource = plan.Sources.FirstOrDefault();
            Log(string.Format(CultureInfo.InvariantCulture,
                "reuse plan: {0} of {1} files ({2:0.0} MB) found in {3}; {4} same-size files known to differ (not read); {5} ms",
                plan.Items.Count, blobs.Count, plan.Bytes / 1e6,
                plan.Sources.Count > 0 ? string.Join(", ", plan.Sources) : "no other installation",
                plan.KnownDiffer, sw.ElapsedMilliseconds));
            return plan;
        }

        /// <summary>
        /// When there is no speed yet, the trailing spaces and dots left by the empty part are
        /// trimmed.
        /// </summary>
        private static string CopyDetail(string from, double speed, long left) {
            string s = L.S("copying_from", from, speed > 0 ? L.S("speed", L.Size((long)speed), L.Eta(left / speed)) : "");
            return s.TrimEnd(' ', '.');
        }

        /// <summary>
        /// A lighter check for other installations' paths, which are only read: no
        /// invalid-character or protected-name rules.
        /// </summary>
        private static bool SafeRel(string rel) {
            if (string.IsNullOrEmpty(rel) || rel.Length > 400 || rel[0] == '/' || rel.IndexOf(':') >= 0 || rel.IndexOf('\\') >= 0)
                return false;
            return rel.Split('/').All(p => p.Length > 0 && p != "." && p != "..");
        }

        // Another installation's manifest and hash cache.
        private ReuseSource LoadSource(Installation inst) {
            var src = new ReuseSource { Dir = inst.Dir };
            try {
                string mp = Path.Combine(inst.Dir, "manifest.json");
                var man = Manifest.Parse(File.ReadAllBytes(mp));
                // The same two-second tolerance Scan gives its own manifest.
                src.SeedTime = File.GetLastWriteTimeUtc(mp).AddSeconds(2);
                if (man.Files != null) {
                    foreach (var e in man.All()) {
                        // The first entry for a path wins; entries with a bad hash are ignored.
                        if (e.Path == null || !IsSha(e.Sha256) || src.Files.ContainsKey(e.Path)) continue;
                        src.Files[e.Path] = e;
                        string sha = e.Sha256.ToLowerInvariant();
                        if (!src.BySha.TryGetValue(sha, out var list)) src.BySha[sha] = list = new List<string>();
                        list.Add(e.Path);
                    }
                }
            } catch (Exception ex) {
                Log("reuse: " + inst.Dir + "\\manifest.json: " + ex.Message);
            }
            try {
                string tsv = Path.Combine(inst.Dir, "_update", "files.tsv");
                if (File.Exists(tsv)) {
                    foreach (var line in File.ReadAllLines(tsv, Encoding.UTF8)) {
                        var parts = line.Split('\t');
                        if (parts.Length == 4 && long.TryParse(parts[1], out var size) && long.TryParse(parts[2], out var ticks) && IsSha(parts[3]))
                            src.Cache[parts[0]] = new CacheEntry { Size = size, Ticks = ticks, Sha = parts[3].ToLowerInvariant() };
                    }
                }
            } catch (Exception ex) {
                Log("reuse: " + inst.Dir + " hash cache: " + ex.Message);
            }
            return src;
        }

        // Hash caches other tools keep (full path, size, write time in ns since 1970, sha256), only for
        // files under the given folders.
        private Dictionary<string, CacheEntry> LoadForeignCaches(IEnumerable<string> dirs) {
            var res = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            string cacheDir = _env.HashCacheDir;
            if (cacheDir == null || !Directory.Exists(cacheDir)) return res;
            // Prefixes end in a separator, so "D:\Game" does not match files under "D:\Game2".
            var prefixes = dirs.Select(d => d.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant() + Path.DirectorySeparatorChar).ToList();
            try {
                foreach (var file in Directory.EnumerateFiles(cacheDir, "*hashcache*.tsv").Take(8)) {
                    if (new FileInfo(file).Length > 268435456L) continue;
                    foreach (var line in File.ReadLines(file, Encoding.UTF8)) {
                        int tab = line.IndexOf('\t');
                        if (tab <= 0) continue;
                        string path = line.Substring(0, tab);
                        bool under = false;
                        foreach (var p in prefixes) {
                            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) {
                                under = true;
                                break;
                            }
                        }
                        if (!under) continue;
                        var parts = line.Split('\t');
                        if (parts.Length == 4 && long.TryParse(parts[1], out var size) && long.TryParse(parts[2], out var ns) && IsSha(parts[3]))
                            res[path] = new CacheEntry { Size = size, Ticks = ns / 100 + 621355968000000000L, Sha = parts[3].ToLowerInvariant() };
                    }
                }
            } catch (Exception ex) {
                Log("reuse: hash caches in " + cacheDir + ": " + ex.Message);
            }
            return res;
        }

        // The hash of another installation's file when it is known without reading it, or null.
        private static string KnownSha(ReuseSource src, string rel, FileInfo fi,
                                       Dictionary<string, CacheEntry> foreign) {
            long ticks = fi.LastWriteTimeUtc.Ticks;
            if (src.Cache.TryGetValue(rel, out var c) && c.Size == fi.Length && c.Ticks == ticks) return c.Sha;
            if (foreign.TryGetValue(fi.FullName, out c) && c.Size == fi.Length && c.Ticks == ticks) return c.Sha;
            if (src.Files.TryGetValue(rel, out var e) && e.Size == fi.Length && fi.LastWriteTimeUtc <= src.SeedTime && !e.IsOnce)
                return e.Sha256.ToLowerInvariant();
            return null;
        }

        // Copies the planned files into TmpDir, hashing while copying; a copy that does not match falls
        // back to the next candidate and then to the download.
        private Dictionary<string, string> ReuseLocal(List<FileEntry> blobs, Manifest m) {
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            ReusePlan plan;
            try {
                plan = PlanReuse(blobs, m);
            } catch (Exception ex) {
                Log("reuse plan: " + ex.Message);
                return res;
            }
            if (plan == null || plan.Items.Count == 0) return res;

            var sw = Stopwatch.StartNew();
            long total = plan.Bytes;
            long done = 0;
            int rejected = 0;
            int logged = 0;
            var samples = new Queue<KeyValuePair<double, long>>();
            Action<long> onBytes = n => {
                long d = Interlocked.Add(ref done, n);
                double now = sw.Elapsed.TotalSeconds;
                double speed;
                lock (samples) {
                    samples.Enqueue(new KeyValuePair<double, long>(now, d));
                    while (samples.Count > 2 && now - samples.Peek().Key > 4) samples.Dequeue();
                    var first = samples.Peek();
                    speed = now - first.Key > 0.5 ? (d - first.Value) / (now - first.Key) : 0;
                }
                // total is read through Interlocked because other threads subtract from it.
                long t = Interlocked.Read(ref total);
                // Math.Max keeps the progress total at least 1, so a total that shrinks to zero
                // never reaches the callback.
                Report(L.S("copying", L.Size(d), L.Size(t)), d, Math.Max(t, 1), CopyDetail(plan.MainSource, speed, t - d), false);
            };
            Report(L.S("copying", L.Size(0), L.Size(total)), 0, Math.Max(total, 1), CopyDetail(plan.MainSource, 0, total), true);
            Directory.CreateDirectory(TmpDir);

            var opts = new ParallelOptions { MaxDegreeOfParallelism = 4 };
            Parallel.ForEach(plan.Items.OrderByDescending(i => i.Entry.Size), opts, (it, loop) => {
                if (Cancel) { loop.Stop(); return; }
                FileEntry e = it.Entry;
                string dest = Path.Combine(TmpDir, e.Sha256);
                string tmp = dest + ".copy";
                foreach (var source in it.From) {
                    long counted = 0;
                    string why;
                    try {
                        // CopyVerified calls onBytes on this same thread, so counted needs no
                        // locking; it is taken back when this candidate is rejected.
                        string sha = CopyVerified(source, tmp, e.Size, n => { counted += n; onBytes(n); });
                        if (sha == e.Sha256) {
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(tmp, dest);
                            lock (res) res[e.Sha256] = dest;
                            return;
                        }
                        why = sha == null ? "size changed" : "content differs (sha256 " + sha.Substring(0, 12) + ")";
                    } catch (OperationCanceledException) {
                        loop.Stop();
                        return;
                    } catch (Exception ex) {
                        why = ex.GetType().Name + " " + ex.Message;
                    }
                    try {
                        if (File.Exists(tmp)) File.Delete(tmp);
                    } catch (Exception) { }
                    onBytes(-counted);
                    Interlocked.Increment(ref rejected);
                    if (Interlocked.Increment(ref logged) <= 20)
                        Log("reuse: " + source + " not used: " + why + " - "
                            + (it.From.IndexOf(source) < it.From.Count - 1 ? "next copy" : "downloaded instead"));
                }
                // Reached only when no candidate matched; the blob is downloaded instead.
                Interlocked.Add(ref total, -e.Size);
            });
            if (Cancel) throw new OperationCanceledException();
            Log(string.Format(CultureInfo.InvariantCulture,
                "reuse: copied {0} files ({1:0.0} MB) from {2} in {3:0.0} s, verified (sha256); {4} not used (differ / unreadable)",
                res.Count, Interlocked.Read(ref done) / 1e6, string.Join(", ", plan.Sources), sw.Elapsed.TotalSeconds, rejected));
            return res;
        }

        // Copies src to dst and returns the hash of what was copied, or null when the size is not the expected one.
        private string CopyVerified(string src, string dst, long size, Action<long> onBytes) {
            using (var sha = new SHA256Cng()) {
                long copied = 0;
                using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan))
                using (var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                    var buf = new byte[1 << 20];
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0) {
                        if (Cancel) throw new OperationCanceledException();
                        copied += n;
                        if (copied > size) return null;
                        output.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        onBytes(n);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                }
                return copied == size ? Hex(sha.Hash) : null;
            }
        }

        /// <summary>
        /// One other installation: its manifest entries by path, its paths by lowercase hash, its
        /// own hash cache, and the time up to which manifest hashes are trusted.
        /// </summary>
        private class ReuseSource {
            public string Dir;
            public Dictionary<string, FileEntry> Files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<string>> BySha = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// MinValue makes every file look newer than the manifest, so nothing is seeded.
            /// </summary>
            public DateTime SeedTime = DateTime.MinValue;
        }

        /// <summary>
        /// One blob and up to three candidate paths, known matches first.
        /// </summary>
        private class ReuseItem {
            public FileEntry Entry;
            public List<string> From = new List<string>();
        }

        /// <summary>
        /// Bytes sums the unpacked sizes of the planned blobs. KnownDiffer counts same-size
        /// candidates whose known hash differs. Sources is ordered by the bytes each installation
        /// supplies as first choice.
        /// </summary>
        private class ReusePlan {
            public long Bytes;
            public int KnownDiffer;
            public string MainSource;
            public List<ReuseItem> Items = new List<ReuseItem>();
            public List<string> Sources = new List<string>();
        }
    }
}
