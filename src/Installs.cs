/*
 * Locates completed game copies on the machine and ranks them. Find collects candidate folders
 * from state files, launcher.ini files, shortcut targets, the launcher's surroundings, configured
 * scan roots, usual folders and fixed drives. Each candidate passes through one add step, which
 * normalises it, drops repeats by path and by volume/file id, and runs Check only on folders that
 * show a game file. Sort puts valid copies first, then the newest version and manifest. FindCached
 * reuses a result for a minute per excluded folder, Best takes its first valid entry, and Choose
 * handles a folder picked by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AldaRio
{
    /// <summary>
    /// Result of checking one folder: Dir is normalised by Check unless normalising failed, and
    /// Version and ManifestTime are filled only when all four required items exist.
    /// </summary>
    public class Installation
    {
        public string Dir;
        public string Version;
        public string Via;            // where this folder was found: state, launcher copy, desktop shortcut, ...
        public string Problem;        // null = good, otherwise the reason it is no good
        public DateTime ManifestTime; // for picking the newest among several good ones

        /// <summary>
        /// Valid is stricter than Usable: a copy still marked applying is usable but not valid, so
        /// Best passes over it while Find still lists it.
        /// </summary>
        public bool Valid { get { return Problem == null; } }

        // Good, or a run was still being unpacked when we looked:
        // both are worth offering, the second one explains itself on start.
        public bool Usable { get { return Problem == null || Problem == "applying"; } }

        public override string ToString()
        {
            return Dir + " | " + (Version ?? "-") + " | " + (Problem ?? "ok") + " | via " + Via;
        }
    }

    // Finding a completed game copy anywhere on the machine.
    // A copy counts when it has the game executable, the data folder and the manifest
    // -- anything less is some other program named "AldaRio" or an installation that
    // needs repairing.
    public static class Installs
    {
        public const string DataDir = "RFClient_Data";

        /// <summary>
        /// Tests run in a fixed order and stop at the first missing item, so Problem names only the
        /// earliest gap; a folder with neither executable nor data reports noexe. Any exception,
        /// from a malformed path or from reading the version, becomes nofolder, and Dir stays as
        /// given when Norm itself threw.
        /// </summary>
        public static Installation Check(string dir, string via)
        {
            var i = new Installation { Via = via, Dir = dir };
            try { i.Dir = Norm(dir); }
            catch { i.Problem = "nofolder"; return i; }
            try
            {
                if (!Directory.Exists(i.Dir)) i.Problem = "nofolder";
                else if (!File.Exists(Path.Combine(i.Dir, "RFClient.exe"))) i.Problem = "noexe";
                else if (!Directory.Exists(Path.Combine(i.Dir, DataDir))) i.Problem = "nodata";
                else if (!File.Exists(Path.Combine(i.Dir, "manifest.json"))) i.Problem = "nomanifest";
                else
                {
                    i.Version = Updater.ReadVersion(i.Dir);
                    i.ManifestTime = File.GetLastWriteTimeUtc(Path.Combine(i.Dir, "manifest.json"));
                    // an update left its marker: unpacking was interrupted or is still going
                    if (File.Exists(Path.Combine(i.Dir, "_update", "applying"))) i.Problem = "applying";
                }
            }
            catch { i.Problem = "nofolder"; }
            return i;
        }

        // Any trace of the game at all -- only such folders are checked in full.
        private static bool Partial(string dir)
        {
            // A cheap pre-test where any one of the three items is enough, so Find spends Check
            // and DirId only on folders with some trace of the game; access errors count as no
            // trace.
            try
            {
                return File.Exists(Path.Combine(dir, "RFClient.exe"))
                    || File.Exists(Path.Combine(dir, "manifest.json"))
                    || Directory.Exists(Path.Combine(dir, DataDir));
            }
            catch { return false; }
        }

        /// <summary>
        /// Strips spaces and surrounding quotes, expands environment variables and makes the path
        /// absolute. A trailing backslash goes except at a drive root, so C:\ stays C:\ while
        /// C:\Games\ becomes C:\Games, and both spellings of a folder meet in the seen set. Throws
        /// on an invalid path, and every caller catches.
        /// </summary>
        private static string Norm(string dir)
        {
            var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"')));
            var root = Path.GetPathRoot(full);
            return full.Length <= root.Length ? root : full.TrimEnd('\\');
        }

        // The folder picked by hand is trusted even when it looks unfinished -- the
        // point of it is to fix and use what is at hand, the start code explains.
        public static Installation Choose(string dir)
        {
            Installation picked = Check(dir, "chosen");
            // Kept as is when usable, or when the folder exists and holds part of a copy: a noexe
            // result still returns here if manifest.json or the data folder is present.
            if (picked.Usable || (picked.Problem != "nofolder" && Partial(picked.Dir))) return picked;
            // A good copy inside the folder picked, if there is one.
            try
            {
                if (Directory.Exists(picked.Dir))
                {
                    // Only direct subfolders, at most 200, with reparse points skipped as in Find;
                    // only usable ones compete, and Sort puts a valid one ahead of one still
                    // applying.
                    var inside = new DirectoryInfo(picked.Dir).EnumerateDirectories().Take(200)
                        .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
                        .Select(d => Check(d.FullName, "chosen (subfolder)")).Where(x => x.Usable).ToList();
                    var hit = Sort(inside).FirstOrDefault();
                    if (hit != null) return hit;
                }
            }
            catch { }
            // Nothing usable inside either, so the first result goes back with its Problem intact.
            return picked;
        }

        // The scan looks at tens to hundreds of folders and each one that has the game
        // files is opened to compare paths -- fast when the disk is, but the drive
        // letter scan needs to be redone whenever the situation could have changed.
        // Redone at most once a minute.
        public static List<Installation> FindCached(Env env, string exclude)
        {
            // One result is cached, keyed by the lower-cased excluded folder, with null and empty
            // sharing a key; a different exclude replaces it. The lock covers only reading and
            // swapping the fields, so two callers that miss together both run Find and the later
            // list is stored. Callers get the cached list itself, so it must not be changed.
            var key = (exclude ?? "").ToLowerInvariant();
            lock (CacheLock)
            {
                if (_cache != null && _cacheKey == key && _cacheAge.Elapsed.TotalSeconds < 60) return _cache;
            }
            var l = Find(env, exclude);
            lock (CacheLock)
            {
                _cache = l;
                _cacheKey = key;
                _cacheAge = Stopwatch.StartNew();
            }
            return l;
        }

        /// <summary>
        /// The last list, its key and a stopwatch started when it was stored, all read and written
        /// under CacheLock.
        /// </summary>
        private static string _cacheKey;
        private static List<Installation> _cache;
        private static Stopwatch _cacheAge;
        private static readonly object CacheLock = new object();

        // The best place to play from for whoever is running this copy.
        public static Installation Best(Env env)
        {
            // The launcher's own GameDir is excluded by path and by folder id, so this yields
            // another valid copy, or null when there is none; entries still applying are skipped.
            return FindCached(env, env.GameDir).FirstOrDefault(i => i.Valid);
        }

        // Never more than a fraction of a second: the drive letters that are there on paper
        // but not connected answer slowly or not at all, and one unplugged card reader would
        // otherwise stall the window. Folders skipped this way are checked again on the next scan.
        public static int BudgetMs = 400;

        // A junction -- Users\Public\AldaRio is one on a lot of machines -- points at the
        // same game folder, so folders are tried by what they are, not by the word the
        // path holds: the same physical folder (volume + file id) counts once.
        public static List<Installation> Find(Env env, string exclude)
        {
            // sw times the whole scan against BudgetMs. seen holds normalised paths compared
            // without case, and ids holds the folder ids of usable copies.
            var sw = Stopwatch.StartNew();
            var res = new List<Installation>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            string exId = null;
            // The excluded folder goes into seen and its id into exId, so neither its path nor a
            // junction to it enters the list; if Norm throws, nothing is excluded.
            if (exclude != null)
            {
                try
                {
                    exclude = Norm(exclude);
                    seen.Add(exclude);
                    exId = DirId(exclude);
                }
                catch { }
            }
            // Both counters only feed the closing log line: looked counts distinct normalised
            // paths tried, including folders without game files.
            int looked = 0, skippedLinks = 0;
            bool overBudget = false;
            // explicitDir: the folder comes from a record (state, launcher.ini, a shortcut)
            // or is the launcher's own, and earns its look however slow the drive is.
            // The budget protects the rest of the scan.
            Action<string, string, bool> add = (dir, via, explicitDir) =>
            {
                if (string.IsNullOrEmpty(dir)) return;
                // Recorded folders ignore the budget; scanned or guessed folders offered after
                // BudgetMs are dropped and only raise overBudget.
                if (!explicitDir && sw.ElapsedMilliseconds > BudgetMs) { overBudget = true; return; }
                string d;
                try { d = Norm(dir); }
                catch { return; }
                // The path is marked seen before Partial runs, so a folder without game files is
                // tested once per scan.
                if (!seen.Add(d)) return;
                looked++;
                if (!Partial(d)) return;
                var i = Check(d, via);
                // Only usable copies are deduplicated by id. Unusable ones, and usable ones whose
                // id cannot be read (null), are always added. Among same-id paths the first one
                // reached is kept, and a match with exId drops a copy reached through another path
                // to the excluded folder.
                if (i.Usable)
                {
                    var id = DirId(d);
                    if (id != null && (id == exId || !ids.Add(id)))
                    {
                        env.Log("find: " + d + " is the same folder as one already seen (another path / junction), skipped");
                        return;
                    }
                }
                res.Add(i);
            };
            // One level down in folders where the copy might sit under some other name:
            // around the launcher, the scan roots, the fixed drives. Never searches a
            // whole drive.
            Action<string, string, string> scan = (folder, pattern, via) =>
            {
                // The budget is tested before listing and before each subfolder, so one slow
                // folder can end the rest of the scan; every candidate enters through add with
                // explicitDir false.
                if (sw.ElapsedMilliseconds > BudgetMs) { overBudget = true; return; }
                try
                {
                    if (folder == null || !Directory.Exists(folder)) return;
                    // One level down, at most 200 matching entries; the patterns used are * and
                    // RF*, matched by Windows without regard to case.
                    foreach (var d in new DirectoryInfo(folder).EnumerateDirectories(pattern).Take(200))
                    {
                        if (sw.ElapsedMilliseconds > BudgetMs) { overBudget = true; return; }
                        // Reparse points: junctions (Documents and Music in recent Windows),
                        // symlinks, mount points -- Directory.Exists and EnumerateDirectories
                        // both resolve them. Public\Public reaches the whole filesystem as a
                        // junction, a OneDrive shortcut syncs every file asked about, and
                        // undeletable cloud placeholders answer the attribute read with
                        // "access denied" forever (AldaRio-2026-08-13.zip: Public\Public\OneDrive
                        // was the one folder on that machine the scan never got out of, in the
                        // build that still looked through links). Not followed.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { skippedLinks++; continue; }
                        add(d.FullName, via, false);
                    }
                }
                catch { }
            };

            // Pairs of a state folder and its values. The running launcher's state comes first, so
            // its records are offered before any other copy's.
            var known = new List<KeyValuePair<string, Dictionary<string, string>>>();
            known.Add(new KeyValuePair<string, Dictionary<string, string>>(env.StateDir, env.State));
            // ScanStates are extra state folders given by Env; with ScanReal the two standard
            // per-user RF Unity folders join them.
            var stateDirs = new List<string>(env.ScanStates);
            if (env.ScanReal)
            {
                stateDirs.Add(Path.Combine(Env.LocalAppDataDir(), "RF Unity"));
                try { stateDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RF Unity")); }
                catch { }
            }
            foreach (var d in stateDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var full = Path.GetFullPath(d).TrimEnd('\\');
                    // The launcher's own state is already in known from memory, so its state.ini
                    // is not read again; the comparison ignores case and a trailing backslash.
                    if (string.Equals(full, env.StateDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    var f = Path.Combine(d, "state.ini");
                    if (File.Exists(f)) known.Add(new KeyValuePair<string, Dictionary<string, string>>(d, Ini.Read(f)));
                }
                catch { }
            }
            var links = new List<string>();
            foreach (var kv in known)
            {
                // Each state's install_dir, its earlier known_dirs and its recorded shortcuts
                // count as records; the label separates the running launcher's state from another
                // folder's.
                var who = kv.Key == env.StateDir ? "state" : "state " + kv.Key;
                add(Ini.Get(kv.Value, "install_dir", null), who, true);
                // known_dirs is split on '|'; empty pieces from an empty value or doubled
                // separators are dropped at the start of add.
                foreach (var k in Ini.Get(kv.Value, "known_dirs", "").Split('|')) add(k, who + " (earlier)", true);
                foreach (var key in new[] { "desktop_shortcut", "startmenu_shortcut" })
                {
                    var s = Ini.Get(kv.Value, key, "");
                    // A shortcut record reads "created <path>" or "found <path>", and everything
                    // after the first space is the .lnk path, so "found C:\Desktop\RF Unity.lnk"
                    // keeps its inner space.
                    int i = s.IndexOf(' ');
                    if (s.StartsWith("created ", StringComparison.Ordinal) || s.StartsWith("found ", StringComparison.Ordinal))
                    { if (i > 0) links.Add(s.Substring(i + 1).Trim()); }
                }
                // older copies of this same launcher, left behind between updates
                LauncherIni(Path.Combine(kv.Key, "launcher"), who + " (launcher copy)", add);
            }
            // The running launcher's own launcher.ini, whose install_dir also counts as a record.
            LauncherIni(env.ExeDir, "launcher.ini", add);

            // Shortcuts: the desktop, the Start menu, and whatever points AT a copy.
            foreach (var dir in new[] { env.DesktopDir, env.StartMenuDir, env.CommonDesktopDir, env.CommonStartMenuDir })
                try
                {
                    if (dir == null || !Directory.Exists(dir)) continue;
                    // Only .lnk names containing RF, at most 40 per folder, join the paths from
                    // state records; Distinct below drops repeats regardless of case.
                    links.AddRange(Directory.EnumerateFiles(dir, "*RF*.lnk").Take(40));
                }
                catch { }
            foreach (var lnk in links.Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    if (!File.Exists(lnk)) continue;
                    var target = Shortcuts.ReadTarget(lnk);
                    if (target == null) continue;
                    var leaf = Path.GetFileName(target);
                    // Only shortcuts to the launcher or the game executable qualify. The target's
                    // folder is tried as a copy, and a launcher.ini there adds the install_dir it
                    // names.
                    if (!leaf.Equals("AldaRio.exe", StringComparison.OrdinalIgnoreCase)
                     && !leaf.Equals("RFClient.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    var dir = Path.GetDirectoryName(target);
                    add(dir, "shortcut " + Path.GetFileName(lnk), true);
                    LauncherIni(dir, "shortcut " + Path.GetFileName(lnk) + " (launcher.ini)", add);
                }
                catch { }

            // The folder containing the launcher (and one level around it), naming or not:
            // "AldaRio Installation" next to a portable AldaRio folder is exactly this, and
            // so is a bare copy with neither. Folders without the game may match; Check
            // decides, and the ones that are no good are still listed, marked as unusable.
            add(env.ExeDir, "launcher folder", true);
            string parent = null;
            try { parent = Path.GetDirectoryName(env.ExeDir.TrimEnd('\\')); } catch { }
            if (parent != null)
            {
                // The parent and its direct subfolders come under the budget, while the launcher
                // folder itself above is a record.
                add(parent, "launcher folder (parent)", false);
                scan(parent, "*", "launcher folder (sibling)");
            }
            scan(env.ExeDir, "*", "launcher folder (subfolder)");

            // Configured places at their own levels, and the usual places by special folder.
            foreach (var r in env.ScanRoots)
            {
                // Each scan root is searched one level deep, for RF* folders in it and in its
                // Games subfolder.
                scan(r, "RF*", "scan root");
                scan(Path.Combine(r, "Games"), "RF*", "scan root");
            }
            if (env.ScanReal)
            {
                // The usual folders are tried directly, without listing, and come under the
                // budget.
                foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                    try { add(Path.Combine(Environment.GetFolderPath(sf), "RF Unity"), "usual place", false); }
                    catch { }
                add(Path.Combine(Env.LocalAppDataDir(), "Programs", "RF Unity"), "usual place", false);
                add(Env.DefaultGameDir(), "usual place", false);
                try { add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RF Unity"), "usual place", false); }
                catch { }

                // Fixed drives: RF* folders at the root and in Games. No drive is ever
                // searched wholesale: every level of this scan is an explicitly named folder.
                foreach (var drv in FixedDrives())
                {
                    // Only drives that are fixed and report ready; removable and network drives
                    // are never scanned.
                    scan(drv, "RF*", "drive " + drv);
                    scan(Path.Combine(drv, "Games"), "RF*", "drive " + drv);
                }
            }

            // Sorting happens once at the end; LINQ ordering is stable, so ties keep the order in
            // which folders were found.
            var l = Sort(res);
            env.Log(string.Format(CultureInfo.InvariantCulture,
                "find: {0} usable / {1} with game files among {2} folders looked at, {3} ms{4}{5}",
                l.Count(i => i.Usable), l.Count, looked, sw.ElapsedMilliseconds,
                skippedLinks > 0 ? ", " + skippedLinks + " links not followed" : "",
                overBudget ? ", time budget reached" : ""));
            foreach (var i in l) env.Log("find: " + i);
            return l;
        }

        /// <summary>
        /// Reads install_dir from a launcher.ini in dir and offers it as a record exempt from the
        /// budget; a missing file or a read error adds nothing.
        /// </summary>
        private static void LauncherIni(string dir, string via, Action<string, string, bool> add)
        {
            try
            {
                if (dir == null) return;
                var f = Path.Combine(dir, "launcher.ini");
                if (File.Exists(f)) add(Ini.Get(Ini.Read(f), "install_dir", null), via, true);
            }
            catch { }
        }

        /// <summary>
        /// Drive roots such as C:\; a drive whose type or readiness query throws is skipped without
        /// ending the list.
        /// </summary>
        private static List<string> FixedDrives()
        {
            var l = new List<string>();
            try
            {
                foreach (var di in DriveInfo.GetDrives())
                    try { if (di.DriveType == DriveType.Fixed && di.IsReady) l.Add(di.RootDirectory.FullName); }
                    catch { }
            }
            catch { }
            return l;
        }

        // The newest version wins once several copies are good, then the newest manifest.
        // Parts separated by '.', '-' or '_' compare as numbers when they are numbers.
        public static List<Installation> Sort(IEnumerable<Installation> l)
        {
            // Valid copies first, then those still applying, then the rest; within a group, the
            // higher VersionKey compared ordinally, then the newer manifest.
            return l
                .OrderBy(i => i.Valid ? 0 : i.Usable ? 1 : 2)
                .ThenByDescending(i => VersionKey(i.Version), StringComparer.Ordinal)
                .ThenByDescending(i => i.ManifestTime)
                .ToList();
        }

        /// <summary>
        /// Every numeric part is padded to twelve digits, so ordinal order matches numeric order:
        /// 1.10 becomes 000000000001.000000000010 and ranks above 1.9. All separators become '.', a
        /// non-numeric part stays as text, and no version gives "", which sorts last under
        /// descending order.
        /// </summary>
        private static string VersionKey(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return string.Join(".", v.Split('.', '-', '_').Select(p => { long n; return long.TryParse(p, out n) ? n.ToString("D12", CultureInfo.InvariantCulture) : p; }));
        }

        // Identity of a folder through any path to it: volume serial + file index.
        // Null when the folder cannot be opened.
        public static string DirId(string dir)
        {
            // Volume serial plus the 64-bit file index identify one folder however it is reached,
            // so a junction and its target give the same string, for example
            // 1a2b3c4d:000100000000a2f1. Any failure gives null, which add never treats as a
            // match.
            try
            {
                using (var h = CreateFileW(dir, 0, 7, IntPtr.Zero, 3, 0x02000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    ByHandleInfo info;
                    if (!GetFileInformationByHandle(h, out info)) return null;
                    return string.Format(CultureInfo.InvariantCulture, "{0:x8}:{1:x8}{2:x8}", info.VolumeSerial, info.IndexHigh, info.IndexLow);
                }
            }
            catch { return null; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Follows the kernel32 BY_HANDLE_FILE_INFORMATION layout field for field; only
        /// VolumeSerial and the two index halves are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleInfo
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out ByHandleInfo info);
    }
}
