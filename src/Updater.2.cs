/*
 * Brings a game folder in line with a release that the server describes in a manifest, and fetches
 * a separately listed VPN component the same way. Run fetches the manifest with FetchManifest (a
 * conditional GET backed by a stored copy), checks it with Validate, and may replace the launcher
 * first. It then hashes local files through Scan, which is backed by the files.tsv cache and the
 * previously installed manifest. Missing content-addressed blobs are downloaded in parallel into
 * TmpDir, and needed files are swapped in one by one. LoadCache must run before Scan, and
 * manifest.json is rewritten only by FinishRelease after everything has been applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AldaRio
{
    /// <summary>
    /// Downloads a release from the distribution server and brings the local copy in line with it.
    /// Content-addressed blobs (blobs/<aa>/<sha256>), parallel, resumable, verified, applied file by file.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Supplies the folders, the HTTP requests, logging, the connection count and the launcher
        /// identity used throughout.
        /// </summary>
        private readonly Env _env;
        /// <summary>
        /// UpdDir holds working state, TmpDir stages verified blobs until they are applied, and
        /// CachePath is the tab-separated hash cache; Protected refuses manifest paths under
        /// _update/, so release files cannot overwrite these.
        /// </summary>
        public readonly string Dir, UpdDir, TmpDir, CachePath;
        /// <summary>
        /// InstalledVersion is read once in the constructor and changed only by FinishRelease;
        /// ServerVersion is set by Run once the server manifest has been validated.
        /// </summary>
        public string InstalledVersion, ServerVersion;
        /// <summary>
        /// Defaults to an empty delegate so Report can invoke it without a null check.
        /// </summary>
        public ProgressFn Progress = delegate { };
        // a progress line every 100 ms at most
        private readonly object _lk = new object();
        /// <summary>
        /// Holds Environment.TickCount at the last emitted report.
        /// </summary>
        private int _lastReport;
        /// <summary>
        /// Running byte total across all download threads, added to with Interlocked in
        /// DownloadAll's callback and reset at the start of each DownloadAll; TestAbortBytes is
        /// compared against it.
        /// </summary>
        private long _downloaded;
        /// <summary>
        /// URL prefix for blobs; Validate replaces it with the manifest's folder, always ending in
        /// '/'.
        /// </summary>
        private string _blobs = "blobs/";
        /// <summary>
        /// The last validated server manifest; FetchVpnFiles reuses it instead of fetching again.
        /// </summary>
        public Manifest LastManifest;

        /// <summary>
        /// Volatile because another thread sets Cancel while hashing and download threads poll it;
        /// Applying is true only while Run replaces files.
        /// </summary>
        public volatile bool Cancel, Applying;
        /// <summary>
        /// When positive, Download ends the process with exit code 42 once _downloaded reaches this
        /// count, either mid-stream or right after storing a blob.
        /// </summary>
        public long TestAbortBytes;
        /// <summary>
        /// The installed version is read here so it is known before Run is called.
        /// </summary>
        public Updater(Env env) { _env = env; Dir = env.GameDir; UpdDir = Path.Combine(Dir, "_update"); TmpDir = Path.Combine(UpdDir, "tmp"); CachePath = Path.Combine(UpdDir, "files.tsv"); InstalledVersion = ReadLocalVersion(); }

        void Log(string s) { _env.Log(s); }
        /// <summary>
        /// Emits at most one progress call per 100 ms unless force is set, so per-chunk callbacks
        /// from many threads do not flood the UI.
        /// </summary>
        void Report(string status, long done, long total, string detail, bool force)
        {
            int now = Environment.TickCount;
            // The check and the update happen under one lock so two threads cannot both pass. The
            // unchecked subtraction stays correct when TickCount wraps. Example: with the last
            // report at 1000, a call at 1050 is dropped and one at 1100 passes.
            lock (_lk) { if (!force && unchecked(now - _lastReport) < 100) return; _lastReport = now; }
            Progress(status, done, total, detail);
        }
        // the installed version; manifest.json only changes with a successful apply
        private string ReadLocalVersion()
        {
            // Only the first 4096 characters are read and searched for "version", so the whole
            // file is never parsed. Example: a file starting with {"version": "1.4", ...} yields
            // 1.4. The result is null if the key lies beyond that prefix, or if the file is
            // missing or unreadable.
            try { string p = Path.Combine(Dir, "manifest.json"); if (!File.Exists(p)) return null; char[] b = new char[4096]; int n; using (StreamReader r = new StreamReader(p, Encoding.UTF8)) n = r.Read(b, 0, b.Length); Match m = Regex.Match(new string(b, 0, n), "\"version\"\\s*:\\s*\"([^\"]+)\""); return m.Success ? m.Groups[1].Value : null; } catch (Exception) { return null; }
        }

        // ---------- path and release checks ----------

        private static readonly char[] Bad = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Accepts only relative forward-slash paths that resolve inside Dir. A leading '/', a
        /// backslash or a ':' (drive letters, stream names) is refused. The length limit is 400
        /// characters. Protected paths are refused, except rfclient.ini when once is set.
        /// </summary>
        public bool SafePath(string rel, bool once)
        {
            if (string.IsNullOrEmpty(rel) || rel.Length > 400 || rel[0] == '/' || rel.IndexOf('\\') >= 0 || rel.IndexOf(':') >= 0) return false;
            // Empty, "." or ".." segments and invalid file-name characters are refused. This
            // includes control characters such as tab and newline, which keeps paths usable as
            // files.tsv keys. Windows drops trailing dots and spaces, so "a." would name the same
            // file as "a"; such segments are refused too.
            foreach (string part in rel.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Bad) >= 0 || part.EndsWith(".") || part.EndsWith(" ")) return false;
            if (Protected(rel) && !(once && rel.Equals("rfclient.ini", StringComparison.OrdinalIgnoreCase))) return false;
            // After normalization, the path must start with Dir plus a backslash. Example: with
            // Dir C:\Game, a path resolving to C:\Game2\x fails because "C:\Game\" is not its
            // prefix.
            string full = Path.GetFullPath(Path.Combine(Dir, rel.Replace('/', '\\')));
            return full.StartsWith(Dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }
        // the launcher's own files stay out of the manifest; a manifest entry for one of them is refused;
        // rfclient.ini is only accepted as an 'once' entry
        public static bool Protected(string rel)
        {
            string r = rel.ToLowerInvariant();
            // The comparison uses the lowercased form, so "AldaRio.EXE" is protected as well;
            // callers never need to normalize case first.
            if (r == "rfclient.ini" || r == "manifest.json" || r == "manifest.json.gz" || r == "aldario.exe" || r == "launcher.ini") return true;
            // The prefixes cover backups such as aldario.exe.old or aldario.exe.new, the update
            // working folder, and user folders.
            if (r.StartsWith("aldario.exe.") || r.StartsWith("_update/") || r.StartsWith("screenshots/") || r.StartsWith("logs/")) return true;
            // Any .log file at any depth is protected as well.
            return r.EndsWith(".log");
        }

        /// <summary>
        /// Maps a manifest path to a path under Dir without any checks; callers rely on Validate or
        /// SafePath having accepted it.
        /// </summary>
        private string Full(string rel) { return Path.Combine(Dir, rel.Replace('/', '\\')); }

        // ---------- server manifest download ----------

        /// <summary>Manifest of the current release: <dist>/manifest.json.gz, otherwise <dist>/manifest.json; a stored copy is reused when the server reports it unchanged.</summary>
        private byte[] FetchManifest()
        {
            // servPath holds the last body received, already decompressed. The meta file holds
            // three lines: the file name it came from, its ETag and its Last-Modified value.
            string servPath = Path.Combine(_env.StateDir, "server_manifest.json"), metaPath = Path.Combine(_env.StateDir, "server_manifest.meta");
            // The .gz form is tried first; only a 404 on it moves on to the plain file.
            foreach (string file in new[] { "manifest.json.gz", "manifest.json" })
            {
                HttpWebRequest req = _env.Request(_env.Dist, file, "GET");
                // the remembered ETag and date are only sent for the file they were stored with
                if (File.Exists(servPath) && File.Exists(metaPath))
                {
                    string[] m = File.ReadAllLines(metaPath);
                    // The stored ETag and date are used only when the stored copy came from the
                    // same file, so a tag for manifest.json.gz is never sent with a request for
                    // manifest.json.
                    if (m.Length >= 3 && m[0] == file)
                    {
                        if (m[1].Length > 0) req.Headers[HttpRequestHeader.IfNoneMatch] = m[1];
                        // "r" is the RFC 1123 pattern used by HTTP dates, and the value is parsed
                        // as UTC.
                        if (m[2].Length > 0 && DateTime.TryParseExact(m[2], "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime ims)) req.IfModifiedSince = ims;
                    }
                }
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // 304 Not Modified is handled both here and in the WebException path
                        // below. Without a stored copy it is treated as an error.
                        if (resp.StatusCode == HttpStatusCode.NotModified && File.Exists(servPath)) { Log(file + ": not modified"); return File.ReadAllBytes(servPath); }
                        if (resp.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("HTTP " + (int)resp.StatusCode);
                        MemoryStream ms = new MemoryStream();
                        // The 512 MiB limit counts decompressed bytes, so a small .gz that expands
                        // past it is stopped.
                        using (Stream s = resp.GetResponseStream()) { Stream src = file.EndsWith(".gz") ? new GZipStream(s, CompressionMode.Decompress) : s; CopyLimited(src, ms, 512L << 20); }
                        byte[] data = ms.ToArray();
                        // Failing to store the copy is ignored and the downloaded data is still
                        // returned. Missing headers are written as empty lines so the meta file
                        // keeps three lines.
                        try { File.WriteAllBytes(servPath, data); File.WriteAllLines(metaPath, new[] { file, resp.Headers[HttpResponseHeader.ETag] ?? "", resp.Headers[HttpResponseHeader.LastModified] ?? "" }); } catch (Exception) { }
                        Log(file + ": " + data.Length + " bytes"); return data;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse hr = ex.Response as HttpWebResponse;
                    if (hr != null && hr.StatusCode == HttpStatusCode.NotModified && File.Exists(servPath)) { hr.Close(); Log(file + ": not modified"); return File.ReadAllBytes(servPath); }
                    // A 404 on the .gz form closes the reply and tries the plain file; a 404 on
                    // the plain file is rethrown.
                    if (hr != null && hr.StatusCode == HttpStatusCode.NotFound && file.EndsWith(".gz")) { hr.Close(); continue; }
                    throw;
                }
            }
            throw new InvalidDataException("no manifest");
        }
        /// <summary>
        /// Counts bytes before writing and throws once the total exceeds the limit; a stream of
        /// exactly the limit passes.
        /// </summary>
        private static void CopyLimited(Stream s, Stream d, long limit)
        {
            byte[] b = new byte[1 << 16]; long n = 0; int k;
            while ((k = s.Read(b, 0, b.Length)) > 0) { n += k; if (n > limit) throw new InvalidDataException("response too large"); d.Write(b, 0, k); }
        }

        // ---------- manifest handling ----------

        public static string Hex(byte[] h) { StringBuilder sb = new StringBuilder(h.Length * 2); foreach (byte b in h) sb.Append(b.ToString("x2")); return sb.ToString(); }
        /// <summary>
        /// Hashes with SHA-256 in 1 MiB chunks and returns lowercase hex, the same form Validate
        /// gives manifest hashes. FileShare.Delete lets the file be replaced or deleted while it is
        /// read. onBytes receives each chunk size for progress.
        /// </summary>
        private static string HashFile(string path, Action<long> onBytes)
        {
            using (SHA256Cng h = new SHA256Cng()) using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 16, FileOptions.SequentialScan))
            {
                byte[] b = new byte[1 << 20]; int k;
                while ((k = f.Read(b, 0, b.Length)) > 0) { h.TransformBlock(b, 0, k, null, 0); if (onBytes != null) onBytes(k); }
                // A zero-length final block only completes the hash; all content went through
                // TransformBlock.
                h.TransformFinalBlock(b, 0, 0);
                return Hex(h.Hash);
            }
        }

        // ---------- scanning local files ----------

        private Dictionary<string, CacheEntry> _cache;
        /// <summary>
        /// The manifest.json that was present when Run started, or null; Scan's fast path and
        /// DeleteRemoved depend on it.
        /// </summary>
        private Manifest _installed;
        /// <summary>
        /// Each cache line is path, size, write-time ticks and a 64-character sha, separated by
        /// tabs. A malformed line is skipped on its own, while a read error clears the whole cache.
        /// Keys ignore case, like Windows paths.
        /// </summary>
        private void LoadCache()
        {
            _cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try { if (!File.Exists(CachePath)) return; foreach (string line in File.ReadAllLines(CachePath, Encoding.UTF8)) { string[] f = line.Split('\t'); long sz, tk; if (f.Length == 4 && long.TryParse(f[1], out sz) && long.TryParse(f[2], out tk) && f[3].Length == 64) _cache[f[0]] = new CacheEntry { Size = sz, Ticks = tk, Sha = f[3] }; } }
            catch (Exception ex) { Log("cache: " + ex.Message); _cache.Clear(); }
        }
        /// <summary>
        /// Writes the cache through ReplaceWith, with about 110 characters reserved per entry; a
        /// failure is only logged.
        /// </summary>
        private void SaveCache()
        {
            try { Directory.CreateDirectory(UpdDir); StringBuilder sb = new StringBuilder(_cache.Count * 110); foreach (KeyValuePair<string, CacheEntry> kv in _cache) sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t').Append(kv.Value.Ticks).Append('\t').Append(kv.Value.Sha).Append('\n'); ReplaceWith(CachePath, Encoding.UTF8.GetBytes(sb.ToString())); }
            catch (Exception ex) { Log("cache save: " + ex.Message); }
        }
        /// <summary>
        /// Writes path.tmp first so an interrupted write leaves the old file whole. File.Replace
        /// needs an existing target, so the first write uses File.Move.
        /// </summary>
        private static void ReplaceWith(string path, byte[] data)
        {
            string tmp = path + ".tmp"; File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Replace(tmp, path, null, true); else File.Move(tmp, path);
        }
        /// <summary>
        /// Size and write time are read from the file after it is in place, so the next Scan finds
        /// a matching entry and skips rehashing.
        /// </summary>
        private void Remember(string rel, string full, string sha)
        {
            FileInfo f = new FileInfo(full);
            lock (_lk) _cache[rel] = new CacheEntry { Size = f.Length, Ticks = f.LastWriteTimeUtc.Ticks, Sha = sha };
        }

        // returns path -> local sha; null means missing or a wrong size: an existing wrong-size file is not read
        private Dictionary<string, string> Scan(Manifest m, bool verify)
        {
            // Maps each non-once manifest path to its local sha, or to null when the file is
            // missing, has the wrong size or could not be hashed.
            Dictionary<string, string> local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // fast path without a cache: same path + same size as in the installed manifest, not written after it
            Dictionary<string, FileEntry> installedList = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            DateTime cutoff = DateTime.MinValue;
            // The installed-manifest shortcut is used only with an empty cache, outside repair
            // mode, when a previous manifest was parsed.
            if (_cache.Count == 0 && !verify && _installed != null && _installed.Files != null)
            {
                // file time + 2 s against FAT's 2-second write-time resolution
                DateTime pkgT = File.GetLastWriteTimeUtc(Path.Combine(Dir, "manifest.json")); cutoff = pkgT.AddSeconds(2);
                foreach (FileEntry f in _installed.Files) if (f.Path != null) installedList[f.Path] = f;
            }
            List<FileEntry> todo = new List<FileEntry>(); long todoBytes = 0;
            int handle = 0, reused = 0, missing = 0;
            foreach (FileEntry e in m.Files)
            {
                // Once entries are judged only by whether the file exists, in Run.
                if (e.IsOnce) continue;
                FileInfo fi = new FileInfo(Full(e.Path));
                // A wrong size settles the file as needed without reading it; null never equals a
                // sha in Run's comparison.
                if (!fi.Exists || fi.Length != e.Size) { local[e.Path] = null; missing++; continue; }
                long t = fi.LastWriteTimeUtc.Ticks;
                CacheEntry c;
                // A cache hit needs both the size and the write ticks unchanged. Example: a file
                // rewritten by another program at the same size gets new ticks and is rehashed.
                if (!verify && _cache.TryGetValue(e.Path, out c) && c.Size == fi.Length && c.Ticks == t) { local[e.Path] = c.Sha; reused++; }
                else if (!verify && installedList.TryGetValue(e.Path, out FileEntry il) && il.Size == fi.Length && fi.LastWriteTimeUtc <= cutoff && il.Sha256 != null && il.Sha256.Length == 64) { local[e.Path] = il.Sha256.ToLowerInvariant(); _cache[e.Path] = new CacheEntry { Size = fi.Length, Ticks = t, Sha = local[e.Path] }; handle++; }
                else { todo.Add(e); todoBytes += fi.Length; }
            }
            Log("scan: " + m.Files.Count + " files, " + reused + " cached, " + handle + " from the package manifest, " + missing + " missing, " + todo.Count + " to hash (" + (todoBytes / 1e9).ToString("0.00") + " GB)" + (verify ? " [repair]" : ""));
            if (todo.Count > 0)
            {
                long done = 0;
                Dictionary<string, string> hashed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Report(L.S("scanning", L.Size(0), L.Size(todoBytes)), 0, todoBytes, "", true);
                // up to four hashing threads; hashing is disk-bound
                System.Threading.Tasks.Parallel.ForEach(todo, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount)) }, (e, loop) =>
                {
                    // Stop ends the loop early; the check after ForEach turns cancellation into
                    // OperationCanceledException.
                    if (Cancel) { loop.Stop(); return; }
                    string full = Full(e.Path); string sha = null;
                    try { sha = HashFile(full, n => { long d = Interlocked.Add(ref done, n); Report(L.S("scanning", L.Size(d), L.Size(todoBytes)), d, todoBytes, "", false); }); }
                    catch (Exception ex) { Log("hash " + e.Path + ": " + ex.Message); }
                    // hashed has its own lock, and Remember takes _lk.
                    lock (hashed) hashed[e.Path] = sha;
                    if (sha != null) Remember(e.Path, full, sha);
                });
                if (Cancel) throw new OperationCanceledException();
                // Results are merged after the loop, so local is only ever touched by one thread.
                foreach (KeyValuePair<string, string> kv in hashed) local[kv.Key] = kv.Value;
            }
            // forget entries of files that left the manifest
            HashSet<string> known = new HashSet<string>(m.Files.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            // Entries for paths no longer in the manifest are dropped so files.tsv does not grow.
            // ToList is needed because the dictionary cannot be changed while it is enumerated.
            foreach (string k in _cache.Keys.Where(k => !known.Contains(k)).ToList()) _cache.Remove(k);
            SaveCache();
            return local;
        }

        // ---------- downloading ----------

        // <blob folder>/<2 hex>/<sha256>; the blob folder is "blobs/" unless the manifest names another (checked in Validate)
        private string BlobRel(string sha) { return _blobs + sha.Substring(0, 2) + "/" + sha; }

        /// <summary>Downloads one blob. The final file is named by the sha of the uncompressed content.</summary>
        private string Download(FileEntry e, string dir, Action<long> onBytes)
        {
            // blob name = the whole-file sha; the unpacked content is verified against it
            string sha = e.Sha256;
            // The finished blob is named by its content sha inside dir, so one file serves every
            // manifest entry with that content.
            string path = Path.Combine(dir, sha);
            // A file already at the final name has passed verification below, so only its size is
            // checked. Crediting e.Stored keeps DownloadAll's total consistent.
            if (File.Exists(path) && new FileInfo(path).Length == e.Size) { onBytes(e.Stored); return path; }
            // .part holds the bytes as served, possibly gzip; .unpack holds the decompressed
            // content until it is verified and renamed.
            string part = path + ".part", unpart = path + ".unpack";
            // e.Stored is the byte count expected from the server; the .part length is checked
            // against it.
            long expect = e.Stored;
            Exception last = null;
            // Up to five attempts, with sleeps of 1, 2, 4 and 8 s between them, since 500 <<
            // attempt is capped at 8000 ms.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (Cancel) throw new OperationCanceledException();
                long reported = 0;
                try
                {
                    // A leftover .part is resumed; one longer than expected cannot be a prefix and
                    // is deleted.
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (have > expect) { File.Delete(part); have = 0; }
                    // reported tracks the bytes credited to onBytes in this attempt so they can be
                    // taken back if it fails.
                    onBytes(have); reported = have;
                    if (have < expect)
                    {
                        HttpWebRequest req = _env.Request(_env.Dist, BlobRel(sha), "GET");
                        // Asks for the bytes from offset have to the end.
                        if (have > 0) req.AddRange(have);
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            bool resume = false;
                            if (have > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                            {
                                string cr = resp.Headers[HttpResponseHeader.ContentRange] ?? "";
                                // The range must start exactly at have, or the appended bytes
                                // would not line up. Example: with have = 1000, the header must
                                // begin "bytes 1000-".
                                if (!cr.StartsWith("bytes " + have + "-", StringComparison.Ordinal)) throw new InvalidDataException("unexpected Content-Range " + cr);
                                resume = true; Log(string.Format("download {0}: resuming at {1} of {2} bytes", sha.Substring(0, 12), have, expect));
                            }
                            else
                            {
                                if (resp.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("HTTP " + (int)resp.StatusCode);
                                // A 200 reply to a range request carries the whole body, so the
                                // credit is withdrawn and the .part is recreated with
                                // FileMode.Create.
                                if (have > 0) { Log(string.Format("download {0}: the server ignored the Range request, starting over", sha.Substring(0, 12))); onBytes(-have); reported = 0; have = 0; }
                            }
                            using (Stream net = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                            {
                                byte[] b = new byte[1 << 18]; int k;
                                while ((k = net.Read(b, 0, b.Length)) > 0)
                                {
                                    if (Cancel) throw new OperationCanceledException();
                                    // Stops as soon as the body exceeds the expected size.
                                    have += k; if (have > expect) throw new InvalidDataException("blob larger than the manifest says");
                                    fs.Write(b, 0, k); onBytes(k); reported += k;
                                    if (TestAbortBytes > 0 && _downloaded >= TestAbortBytes) { fs.Flush(); Log("TEST: killing the process after " + _downloaded + " bytes (mid-download)"); Environment.Exit(42); }
                                }
                            }
                        }
                    }
                    // A body that ended early fails this attempt but keeps the .part, so the next
                    // attempt resumes from there.
                    if (have != expect) throw new IOException(string.Format("blob {0}: {1} of {2} bytes", sha.Substring(0, 12), have, expect));
                    // decompress while hashing; the result must match the whole-file sha and size
                    string gotSha; long n;
                    using (SHA256Cng h = new SHA256Cng())
                    using (FileStream fs = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                    using (Stream ds = e.Gz == true ? (Stream)new GZipStream(fs, CompressionMode.Decompress) : fs)
                    using (FileStream w = new FileStream(unpart, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        byte[] b = new byte[1 << 18]; int k; n = 0;
                        // Reading stops once the content passes e.Size, leaving n above the size
                        // so the check below fails.
                        while ((k = ds.Read(b, 0, b.Length)) > 0) { n += k; if (n > e.Size) break; w.Write(b, 0, k); h.TransformBlock(b, 0, k, null, 0); }
                        h.TransformFinalBlock(b, 0, 0);
                        gotSha = Hex(h.Hash);
                    }
                    // On a size or hash mismatch both working files are deleted, so the next
                    // attempt starts from zero.
                    if (n != e.Size || gotSha != sha) { File.Delete(part); File.Delete(unpart); throw new InvalidDataException(string.Format("blob {0}: content does not match (sha256 {1}, {2} bytes)", sha.Substring(0, 12), gotSha.Substring(0, 12), n)); }
                    if (File.Exists(path)) File.Delete(path);
                    // The final name appears only after verification, which is what lets the
                    // size-only check at the top trust it.
                    File.Move(unpart, path); File.Delete(part);
                    if (TestAbortBytes > 0 && _downloaded >= TestAbortBytes) { Log("TEST: aborting the process after " + _downloaded + " bytes"); Environment.Exit(42); }
                    return path;
                }
                catch (OperationCanceledException) { throw; }
                catch (WebException wex)
                {
                    HttpWebResponse hr = wex.Response as HttpWebResponse;
                    // A missing blob is not retried.
                    if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) throw new BlobMissingException("blob " + sha + " (" + e.Path + ") is not on the server");
                    // After 416 the stored .part no longer fits the blob and is deleted, so the
                    // next attempt starts at zero.
                    if (hr != null && hr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { try { File.Delete(part); } catch (Exception) { } }
                    // The error reply is closed, so its connection goes back for the next attempt.
                    if (hr != null) hr.Close();
                    last = wex;
                }
                catch (Exception ex) { last = ex; }
                // Withdraws this attempt's credit so a retry does not count the same bytes twice.
                onBytes(-reported);
                Log(string.Format("download {0} attempt {1}: {2}", sha.Substring(0, 12), attempt, last.Message));
                if (attempt < 5) Thread.Sleep(Math.Min(8000, 500 << attempt));
            }
            // last is set on every failing attempt, so it holds the fifth failure here.
            throw last;
        }

        /// <summary>Downloads a set of blobs over several connections. Returns sha -> staged path; error holds the first failure.</summary>
        private Dictionary<string, string> DownloadAll(List<FileEntry> blobs, string version, out string error)
        {
            // Each needed blob is downloaded once per sha into TmpDir.
            error = null;
            Dictionary<string, string> staged = new Dictionary<string, string>();
            long total = blobs.Sum(b => b.Stored);
            _downloaded = 0;
            // Largest blobs first, so big downloads start early and spread over the threads.
            Queue<FileEntry> queue = new Queue<FileEntry>(blobs.OrderByDescending(b => b.Stored));
            // samples of the last seconds for speed and ETA
            Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
            Stopwatch sw = Stopwatch.StartNew();
            string firstError = null;
            Action<long> onBytes = delegate (long n)
            {
                long d = Interlocked.Add(ref _downloaded, n); double ts = sw.Elapsed.TotalSeconds; double speed;
                lock (samples)
                {
                    // Samples older than 6 s are dropped, but at least two are kept. Speed is
                    // measured only over a window longer than 0.5 s. Example: oldest sample 50 MB
                    // at 10 s, current 90 MB at 14 s gives 10 MB/s; the ETA is the remaining bytes
                    // divided by that.
                    samples.Enqueue(new KeyValuePair<double, long>(ts, d)); while (samples.Count > 2 && ts - samples.Peek().Key > 6) samples.Dequeue();
                    KeyValuePair<double, long> old = samples.Peek();
                    speed = ts - old.Key > 0.5 ? (d - old.Value) / (ts - old.Key) : 0;
                }
                string detail = speed > 0 ? L.S("speed", L.Size((long)speed), L.Eta((total - d) / speed)) : "";
                Report(L.S("downloading", version, L.Size(d), L.Size(total)), d, total, detail, false);
            };
            List<Thread> threads = new List<Thread>();
            // Uses as many threads as connections allow, but never more than there are blobs, and
            // at least one.
            int nthreads = Math.Max(1, Math.Min(_env.Connections, queue.Count));
            for (int i = 0; i < nthreads; i++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (true)
                    {
                        FileEntry e;
                        // The queue lock also guards firstError. Once an error is recorded, the
                        // other threads finish their current blob and take no new one.
                        lock (queue) { if (queue.Count == 0 || firstError != null || Cancel) break; e = queue.Dequeue(); }
                        // staged is filled under its own lock by all threads.
                        try { string p = Download(e, TmpDir, onBytes); lock (staged) staged[e.Sha256] = p; }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex) { lock (queue) { if (firstError == null) firstError = ex.Message; } Log("download failed: " + ex.Message); break; }
                    }
                });
                // Background threads do not keep the process alive if it exits.
                t.IsBackground = true; t.Start(); threads.Add(t);
            }
            foreach (Thread t in threads) t.Join();
            // Cancellation is raised only after every thread has been joined.
            if (Cancel) throw new OperationCanceledException();
            error = firstError;
            Log(string.Format("downloaded {0:0.0} MB in {1:0.0} s with {2} connections{3}", _downloaded / 1e6, sw.Elapsed.TotalSeconds, nthreads, error != null ? " (failed)" : ""));
            return staged;
        }

        // ---------- the update ----------

        /// <summary>Brings the game up to date.</summary>
        public Result Run(Mode mode, bool allowSelfUpdate)
        {
            // Whether a game was installed before this run; it picks messages and is returned in
            // several results.
            bool was = _env.Installed;
            Log("launcher " + _env.Own + ", game " + Dir + " (" + (was ? "installed " + (InstalledVersion ?? "?") : "not installed") + "), dist " + _env.Dist + ", mode " + mode);

            Report(L.S("checking"), 0, 0, "", true);
            byte[] mdata;
            try { mdata = FetchManifest(); }
            catch (WebException ex)
            {
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                // A reply with a status code means a server error; no reply at all (DNS, refused
                // connection) is reported as offline.
                if (hr != null) { Log("manifest: HTTP " + (int)hr.StatusCode); return new Result(State.ServerError, L.S("servererror", "HTTP " + (int)hr.StatusCode), was); }
                Log("manifest: " + ex.Status + " " + ex.Message); return new Result(State.Offline, L.S(was ? "offline" : "offline_new"), was);
            }
            catch (Exception ex) { Log("manifest: " + ex.Message); return new Result(State.ServerError, L.S("servererror", ex.Message), was); }
            Manifest m;
            // Validate also lowercases hashes and sets the blob folder, so it must run before any
            // download.
            try { m = Manifest.Parse(mdata); Validate(m); }
            catch (Exception ex) { Log("manifest invalid: " + ex.Message); return new Result(State.ServerError, L.S("servererror", "manifest: " + ex.Message), was); }
            ServerVersion = m.Version;
            LastManifest = m;
            Log("server release " + m.Version + ": " + m.Files.Count + " files, launcher " + (m.Launcher != null ? m.Launcher.Version : "-"));

            Version lv;
            // Only a strictly newer launcher triggers a self-update. Success returns SelfUpdated
            // before any game file is touched; failure is logged and the update continues with the
            // running launcher.
            if (allowSelfUpdate && m.Launcher != null && Version.TryParse(m.Launcher.Version, out lv) && lv > _env.Own)
            {
                try { Report(L.S("selfupdate"), 0, 0, "", true); SelfUpdate(m.Launcher); return new Result(State.SelfUpdated, L.S("selfupdate"), false); }
                catch (Exception ex) { Log("self-update failed: " + ex.Message + " (continuing with " + _env.Own + ")"); }
            }

            // blob list: one entry per unique content
            List<FileEntry> blobs = m.Files.GroupBy(e => e.Sha256).Select(g => g.First()).ToList();
            // Without an install, outside install mode and with no TmpDir from an earlier attempt,
            // only the download and disk sizes are reported. An existing TmpDir means an install
            // was already started, so it continues.
            if (!was && mode != Mode.Install && !Directory.Exists(TmpDir))
            {
                Result r = new Result(State.NotInstalled, L.S("notinstalled", m.Version, L.Size(blobs.Sum(e => e.Stored)), L.Size(m.Files.Sum(e => e.Size))), false);
                r.Download = blobs.Sum(e => e.Stored);
                r.Disk = m.Files.Sum(e => e.Size);
                return r;
            }

            // install mode: refuse unsuitable folders
            string bad;
            // Folder checks apply only to a fresh install.
            if (!was && mode == Mode.Install && (bad = CheckFolder(Dir)) != null) return new Result(State.BadFolder, bad, false);

            Directory.CreateDirectory(TmpDir);
            _installed = null;
            // A missing or unparsable installed manifest leaves _installed null, which disables
            // Scan's shortcut and DeleteRemoved.
            try { if (File.Exists(Path.Combine(Dir, "manifest.json"))) _installed = Manifest.Parse(File.ReadAllBytes(Path.Combine(Dir, "manifest.json"))); } catch (Exception ex) { Log("installed manifest.json: " + ex.Message); }
            LoadCache();
            // Repair mode forces every present, right-sized file to be hashed.
            Dictionary<string, string> local = Scan(m, mode == Mode.Repair);
            // Once entries are needed only when the file is absent. Other entries are needed when
            // the local sha differs, null included.
            List<FileEntry> todo = m.Files.Where(e => e.IsOnce ? !File.Exists(Full(e.Path)) : local[e.Path] != e.Sha256).ToList();
            // local copies that already have the content: they are copied instead of downloaded
            Dictionary<string, string> goodBySha = new Dictionary<string, string>();
            // Keeps the first path per sha whose local content already matches.
            foreach (FileEntry e in m.Files) if (!e.IsOnce && local[e.Path] == e.Sha256 && !goodBySha.ContainsKey(e.Sha256)) goodBySha[e.Sha256] = e.Path;
            // The count covers every entry whose content is missing or differs, including those
            // that will be copied locally.
            Log(string.Format("need {0} files", todo.Count));

            // Even with nothing to fetch, files dropped from the release are removed and
            // manifest.json is brought to the server version.
            if (todo.Count == 0)
            {
                DeleteRemoved(m);
                FinishRelease(m, mdata);
                return new Result(State.UpToDate, L.S("uptodate", m.Version), File.Exists(_env.GameExe));
            }

            // the game may be running: files in use are not replaced
            if (GameRunning()) return new Result(State.GameRunning, L.S("gamerunning"), false);

            // blobs that actually have to be downloaded
            List<FileEntry> need = todo.Where(e => !goodBySha.ContainsKey(e.Sha256)).GroupBy(e => e.Sha256).Select(g => g.First()).ToList();
            // space: blobs already staged in full do not need room again
            long needDl = need.Where(e => File.Exists(Path.Combine(TmpDir, e.Sha256)) && new FileInfo(Path.Combine(TmpDir, e.Sha256)).Length == e.Size).Sum(e => e.Size), staged = need.Sum(e => e.Size) - needDl;
            // Here staged is the size of needed blobs not yet present at full size in TmpDir. The
            // estimate adds the largest stored blob once per connection, for concurrent .part
            // files, plus 256 MiB. Example: 2 GB to fetch, largest blob 100 MB, 4 connections
            // gives 2 GB + 400 MB + 256 MiB.
            long peak = staged + need.Select(e => e.Stored).DefaultIfEmpty(0).Max() * _env.Connections + (256L << 20);
            // Free space is measured on the drive that holds Dir.
            long free = new DriveInfo(Path.GetPathRoot(Dir)).AvailableFreeSpace;
            Log(string.Format("to download: {0} blobs, {1:0.0} MB; disk needed {2:0.0} MB, free {3:0.0} MB", need.Count, need.Sum(e => e.Stored) / 1e6, peak / 1e6, free / 1e6));
            if (peak > free) return new Result(State.DiskFull, L.S("diskfull", L.Size(peak), L.Size(free)), was);

            string dlErr;
            Dictionary<string, string> staged2 = DownloadAll(need, m.Version, out dlErr);
            // A download error returns before any game file is changed.
            if (dlErr != null) return new Result(State.DownloadFailed, L.S(was ? "dlfailed" : "dlfailed_new", dlErr), was);
            // Content already present under another path is copied to TmpDir as sha.local and
            // rehashed, because the source may have changed since Scan. It is copied rather than
            // moved because the source path still needs its file.
            try { foreach (FileEntry e in todo) if (!staged2.ContainsKey(e.Sha256) && goodBySha.ContainsKey(e.Sha256)) { string p = Path.Combine(TmpDir, e.Sha256 + ".local"); File.Copy(Full(goodBySha[e.Sha256]), p, true); if (HashFile(p, null) != e.Sha256) throw new InvalidDataException("local copy of " + goodBySha[e.Sha256] + " changed"); staged2[e.Sha256] = p; } } catch (Exception ex) { return new Result(State.DownloadFailed, L.S("dlfailed", ex.Message), was); }

            // right before applying: if the game started during a long download, abort instead of replacing it
            if (GameRunning()) return new Result(State.GameRunning, L.S("gamerunning"), false);

            // Progress now counts files applied against the number of needed entries.
            Report(L.S("applying"), 0, todo.Count, "", true);
            // Counts how many needed entries share each sha, so the staged file can serve all of
            // them.
            Dictionary<string, int> uses = todo.GroupBy(e => e.Sha256).ToDictionary(g => g.Key, g => g.Count());
            int applied = 0;
            // The applying file holds the target version for the whole apply; FinishRelease
            // deletes it, so it remains only after a failed or interrupted apply.
            string intent = Path.Combine(UpdDir, "applying");
            try
            {
                Applying = true;
                File.WriteAllText(intent, m.Version);
                // Paths are applied in a fixed case-insensitive order.
                foreach (FileEntry e in todo.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
                {
                    string dest = Full(e.Path);
                    // A once file that exists now is skipped, but it still uses up its share so
                    // the count below stays right.
                    if (e.IsOnce && File.Exists(dest)) { uses[e.Sha256]--; continue; }
                    string src = staged2[e.Sha256];
                    // Every user but the last gets its own copy, and the last moves the staged
                    // file itself. Example: with three users, the first two copy (count 2, then 1)
                    // and the third moves the original (count 0).
                    if (--uses[e.Sha256] > 0) { string copy = src + "." + applied; File.Copy(src, copy, true); src = copy; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // an existing destination may be read-only; the attribute is lifted right before the replace
                    if (File.Exists(dest)) { FileAttributes a = File.GetAttributes(dest); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(dest, a & ~FileAttributes.ReadOnly); File.Replace(src, dest, null, true); }
                    else File.Move(src, dest);
                    // MTime is seconds since the Unix epoch in UTC.
                    if (e.MTime != null) File.SetLastWriteTimeUtc(dest, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(e.MTime.Value));
                    // Remember runs after the time is set, so the cached ticks match the file's
                    // final write time.
                    if (!e.IsOnce) Remember(e.Path, dest, e.Sha256);
                    applied++; Report(L.S("applying"), applied, todo.Count, "", false);
                }
                DeleteRemoved(m);
            }
            catch (Exception ex)
            {
                // The cache is saved so applied files need no rehash. manifest.json stays at the
                // old release, so the next run picks up the remaining files.
                Log("apply failed after " + applied + " files: " + ex.Message);
                SaveCache();
                Applying = false;
                return new Result(State.ApplyFailed, L.S("applyfailed", ex.Message), false);
            }
            SaveCache();
            // manifest.json and InstalledVersion move to the new release only after every file was
            // applied.
            FinishRelease(m, mdata);
            Applying = false;
            Log((was ? "updated to " : "installed ") + m.Version + ": " + todo.Count + " files");
            // The last value says whether the game executable exists.
            return new Result(State.Updated, L.S(was ? "updated" : "installed", m.Version), File.Exists(_env.GameExe));
        }

        /// <summary>Install folders that would take the machine with them: Programs, Windows, the bare drive root, or a non-empty folder that is not a RF folder. Null if the folder is usable.</summary>
        public static string CheckFolder(string dir)
        {
            // Returns a localized reason, an exception message, or null when the folder can be
            // used.
            try
            {
                string p = Path.GetFullPath(dir);
                string[] protectedRoots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.Windows) };
                foreach (string root in protectedRoots)
                    if (!string.IsNullOrEmpty(root) && (p + "\\").StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return L.S("folder_protected");
                string drive = Path.GetPathRoot(p).TrimEnd('\\');
                // The bare root of a drive is refused.
                if (drive.Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return L.S("folder_root");
                // A folder that does not exist yet is accepted; it will be created.
                if (!Directory.Exists(p)) return null;
                // A client executable, a manifest.json or an _update folder marks an existing game
                // folder, which is accepted.
                if (File.Exists(Path.Combine(p, "RFClient.exe")) || File.Exists(Path.Combine(p, "manifest.json")) || Directory.Exists(Path.Combine(p, "_update"))) return null;
                // the launcher's own pair does not count as game content: AldaRio.exe alone, or launcher.ini without a
                // game, is still a fresh folder
                bool any = Directory.EnumerateFileSystemEntries(p).Where(x => !Path.GetFileName(x).Equals("AldaRio.exe", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(x).Equals("launcher.ini", StringComparison.OrdinalIgnoreCase)).Take(1).Any();
                // Take(1) stops enumerating at the first foreign entry.
                return any ? L.S("folder_notempty") : null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ---------- server manifest: field and hard-limit checks ----------

        private void Validate(Manifest m)
        {
            // Format must be at least 2; a null manifest is reported as format 0.
            if (m == null || m.Format < 2) throw new InvalidDataException("format " + (m == null ? 0 : m.Format));
            if (string.IsNullOrEmpty(m.Version) || m.Files == null || m.Files.Count == 0) throw new InvalidDataException("empty");
            // The blob folder may contain only letters, digits, '/', '_' and '-', must not start
            // with '/', and is stored with a trailing slash.
            if (m.Blobs != null) { if (!SafeUrlPath(m.Blobs)) throw new InvalidDataException("blobs " + m.Blobs); _blobs = m.Blobs.EndsWith("/") ? m.Blobs : m.Blobs + "/"; }
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry e in m.Files)
            {
                if (!SafePath(e.Path, e.IsOnce)) throw new InvalidDataException("path " + e.Path);
                // Duplicates are found ignoring case, since both spellings would name one file on
                // Windows.
                if (!paths.Add(e.Path)) throw new InvalidDataException("duplicate " + e.Path);
                // A gzip entry needs a positive CSize; a missing CSize fails too.
                if (!IsSha(e.Sha256) || e.Size < 0 || (e.Gz == true && !(e.CSize > 0))) throw new InvalidDataException("entry " + e.Path);
                // Hashes are lowercased so they compare equal to Hex output.
                e.Sha256 = e.Sha256.ToLowerInvariant();
            }
            // The launcher entry must be a valid sha with a size between 1 byte and 64 MiB.
            if (m.Launcher != null) { if (!IsSha(m.Launcher.Sha256) || m.Launcher.Size <= 0 || m.Launcher.Size > 64 << 20) throw new InvalidDataException("launcher entry"); m.Launcher.Sha256 = m.Launcher.Sha256.ToLowerInvariant(); }
        }
        private static bool IsSha(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) if (!Uri.IsHexDigit(c)) return false; return true; }
        private static bool SafeUrlPath(string p) { if (p.Length == 0 || p.Length > 100 || p[0] == '/') return false; foreach (char c in p) if (!(char.IsLetterOrDigit(c) || c == '/' || c == '_' || c == '-')) return false; return p.Split('/').All(s => s != "." && s != ".."); }

        private void DeleteRemoved(Manifest m)
        {
            // Without an installed manifest nothing is deleted, so files not placed by a release
            // are never touched.
            if (_installed == null || _installed.Files == null) return;
            HashSet<string> keep = new HashSet<string>(m.Files.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry e in _installed.Files)
            {
                // Paths are checked again without the once exception, so protected names such as
                // rfclient.ini are never deleted.
                if (e.Path == null || keep.Contains(e.Path) || !SafePath(e.Path, false)) continue;   // remove only what the installed manifest knew
                string p = Full(e.Path);
                // The read-only attribute is cleared first, and the cache entry is dropped with
                // the file. A failure on one file is logged and the loop goes on.
                try { if (!File.Exists(p)) continue; FileAttributes a = File.GetAttributes(p); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly); File.Delete(p); if (_cache != null) _cache.Remove(e.Path); Log("removed " + e.Path); }
                catch (Exception ex) { Log("remove " + e.Path + ": " + ex.Message); }
            }
        }
        private void FinishRelease(Manifest m, byte[] data)
        {
            // manifest.json is rewritten only when the version changed or the file is missing. The
            // bytes written are the decompressed server manifest.
            if (InstalledVersion != m.Version || !File.Exists(Path.Combine(Dir, "manifest.json")))
            {
                try { ReplaceWith(Path.Combine(Dir, "manifest.json"), data); InstalledVersion = m.Version; }
                catch (Exception ex) { Log("manifest.json: " + ex.Message); }
            }
            // empty the working folder and remove the intent; everything else stays as a cache
            try { if (Directory.Exists(TmpDir)) foreach (string f in Directory.GetFiles(TmpDir)) File.Delete(f); string intent = Path.Combine(UpdDir, "applying"); if (File.Exists(intent)) File.Delete(intent); }
            catch (Exception ex) { Log("tmp cleanup: " + ex.Message); }
            if (_cache != null) SaveCache();
            // Copies the launcher into the game folder after the release is recorded.
            CopySelf();
        }
        // keeps a copy of the launcher in the game folder, unless the one there is at least as new
        private void CopySelf()
        {
            try
            {
                string dest = Path.Combine(Dir, "AldaRio.exe");
                // Nothing is copied when the launcher already runs from the game folder.
                if (string.Equals(dest, _env.ExePath, StringComparison.OrdinalIgnoreCase)) return;
                Version have;
                // A copy whose FileVersion is at least the running launcher's version is kept.
                if (File.Exists(dest) && Version.TryParse(FileVersionInfo.GetVersionInfo(dest).FileVersion ?? "", out have) && have >= _env.Own) return;
                File.Copy(_env.ExePath, dest + ".tmp", true);
                // The copy goes to a .tmp file first and then replaces or moves, so a partial
                // launcher file never appears.
                if (File.Exists(dest)) File.Replace(dest + ".tmp", dest, null, true); else File.Move(dest + ".tmp", dest);
                string ini = Path.Combine(_env.ExeDir, "launcher.ini");
                // An existing launcher.ini in the game folder is never overwritten.
                if (File.Exists(ini) && !File.Exists(Path.Combine(Dir, "launcher.ini"))) File.Copy(ini, Path.Combine(Dir, "launcher.ini"));
                Log("launcher copied into the game folder");
            }
            catch (Exception ex) { Log("copy launcher: " + ex.Message); }
        }

        private bool GameRunning()
        {
            // Only processes named RFClient are checked, and only the one whose main module path
            // equals GameExe counts.
            foreach (Process p in Process.GetProcessesByName("RFClient"))
            {
                // If the process path cannot be read, the game is assumed to be running, so no
                // files are replaced under it.
                try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), _env.GameExe, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception) { return true; }   // could not read: assume it is ours
            }
            return false;
        }

        /// <summary>
        /// Downloads the new launcher through Download into StateDir\tmp, without progress, and
        /// swaps it in by renaming.
        /// </summary>
        private void SelfUpdate(LauncherEntry l)
        {
            Log("self-update " + _env.Own + " -> " + l.Version);
            string tmp = Path.Combine(_env.StateDir, "tmp"); Directory.CreateDirectory(tmp);
            FileEntry e = new FileEntry { Path = l.Path, Size = l.Size, Sha256 = l.Sha256 };
            string path = Download(e, tmp, n => { });
            string exe = _env.ExePath;
            string newPath = exe + ".new";
            // A leftover .new from an earlier attempt is removed so the move can succeed.
            if (File.Exists(newPath)) File.Delete(newPath);
            File.Move(path, newPath);
            string oldPath = exe + ".old";
            // An .old that cannot be deleted (still in use) is kept, and a TickCount suffix gives
            // the new backup a free name; CleanupOld later removes all .old* files.
            if (File.Exists(oldPath)) { try { File.Delete(oldPath); } catch (Exception) { oldPath = exe + ".old" + Environment.TickCount; } }
            // the running exe can be renamed but not overwritten; on failure the old one is put back
            File.Move(exe, oldPath);
            try { File.Move(newPath, exe); }
            catch (Exception) { File.Move(oldPath, exe); throw; }
            Log("self-update: new launcher in place, restarting");
        }

        /// <summary>Removes launchers left behind by a self-update; retries for a while as long as one is still in use.</summary>
        public static void CleanupOld(Env env)
        {
            // Up to 20 tries, 250 ms apart, about 5 s in all. An unreadable folder ends the loop
            // at once.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                bool inUse = false;
                // Every file matching the pattern is tried on each pass; any failure marks the set
                // as still in use.
                try { foreach (string f in Directory.GetFiles(env.ExeDir, Path.GetFileName(env.ExePath) + ".old*")) { try { File.Delete(f); } catch (Exception) { inUse = true; } } }
                catch (Exception) { return; }
                if (!inUse) return;
                Thread.Sleep(250);
            }
        }

        // ---------- the VPN component: a separately listed signed file ----------

        /// <summary>Fetches wireguard.dll and its license as listed in the manifest; the content is verified against the hash.</summary>
        public string FetchVpnFiles(out string license)
        {
            // license stays null when no license file is available.
            license = null;
            // the copy in the launcher folder needs no connection
            string beside = Path.Combine(_env.ExeDir, "wireguard.dll");
            // The copy beside the launcher is returned without hashing or any connection.
            if (File.Exists(beside)) { string l2 = Path.Combine(_env.ExeDir, "wireguard-nt-LICENSE.txt"); license = File.Exists(l2) ? l2 : null; return beside; }
            // When Run has not fetched a manifest, it is fetched and validated here; this also
            // sets the blob folder used by Download.
            if (LastManifest == null) { byte[] mdata = FetchManifest(); LastManifest = Manifest.Parse(mdata); Validate(LastManifest); }
            WgFiles w = LastManifest.Wireguard;
            if (w == null || w.Dll == null || !IsSha(w.Dll.Sha256)) throw new InvalidDataException("the server offers no connection component");
            string vpn = Path.Combine(_env.StateDir, "vpn");
            Directory.CreateDirectory(vpn);
            string path = Path.Combine(vpn, "wireguard.dll");
            // An existing copy is rehashed on every call and downloaded again only when it is
            // missing or differs.
            if (!File.Exists(path) || HashFile(path, null) != w.Dll.Sha256.ToLowerInvariant())
            {
                FileEntry e = new FileEntry { Path = "wireguard.dll", Size = w.Dll.Size, Sha256 = w.Dll.Sha256.ToLowerInvariant() };
                string p = Download(e, vpn, n => { });
                // Download names the file by its sha inside the vpn folder, so it is renamed to
                // the fixed name.
                if (File.Exists(path)) File.Delete(path); File.Move(p, path);
            }
            // The license is optional; it is fetched only when the manifest lists a valid sha for
            // it.
            if (w.License != null && IsSha(w.License.Sha256))
            {
                license = Path.Combine(vpn, "wireguard-nt-LICENSE.txt");
                if (!File.Exists(license) || HashFile(license, null) != w.License.Sha256.ToLowerInvariant())
                {
                    FileEntry e = new FileEntry { Path = "LICENSE.txt", Size = w.License.Size, Sha256 = w.License.Sha256.ToLowerInvariant() };
                    string p = Download(e, vpn, n => { });
                    if (File.Exists(license)) File.Delete(license); File.Move(p, license);
                }
            }
            // Returns the verified DLL in StateDir\vpn.
            return path;
        }
    }
}
