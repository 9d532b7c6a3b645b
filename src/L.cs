/*
 * Holds the current language and its string table as process-wide static state. Set checks a code
 * with Available, loads English and the chosen table with Load, and keeps English as the fallback.
 * Get calls Set on first use, so S, P and HasP work without any explicit setup. Detect picks a
 * code from a forced value, then the game client's saved registry values, then the UI culture,
 * passing each through Norm. Size and Eta format progress figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace AldaRio
// Localization: the selected language comes from --lang, else RFClient's registry HKCU\Software\RF port\RFClient
// (the rf.lang_h<hash> value), else the system UI culture; English is the fallback for missing keys.
// Messages are looked up by key, with placeholders {0} (String.Format) or {name} (P).
{
    public static class L
    {
        /// <summary>
        /// Once tables are loaded, assigning Lang directly does not reload them; Set changes the
        /// code and the tables together.
        /// </summary>
        public static string Lang = "en";
        public static bool IsRtl { get { return Rtl.Contains(Lang); } }
        static readonly HashSet<string> Rtl = new HashSet<string> { "ar", "he", "fa", "ur" };
        /// <summary>
        /// _cur may be the very same instance as _en.
        /// </summary>
        static Dictionary<string, string> _cur, _en;

        // Loose lang/<code>.json next to the exe first; falls back to the embedded resource.
        static Dictionary<string, string> Load(string code)
        {
            string json = null;
            try {
                // Any path or I/O exception is swallowed, which leaves json null so the embedded
                // resource is tried.
                string p = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "lang", code + ".json");
                if (File.Exists(p)) json = File.ReadAllText(p, System.Text.Encoding.UTF8);
            } catch (Exception) {}
            if (json == null)
                using (System.IO.Stream st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AldaRio.lang." + code + ".json"))
                    if (st != null) using (StreamReader r = new StreamReader(st, System.Text.Encoding.UTF8)) json = r.ReadToEnd();
            if (json == null) return null;
            try {
                // Any deserialization failure returns null. The copy uses an ordinal comparer, so
                // keys are case-sensitive.
                var d = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }
                        .Deserialize<Dictionary<string, string>>(json);
                return d == null ? null : new Dictionary<string, string>(d, StringComparer.Ordinal);
            } catch (Exception) { return null; }
        }

        public static bool Available(string code)
        {
            // One to eight letters, digits or hyphens only, so the code cannot carry separators or
            // dots into the file or resource name.
            if (string.IsNullOrEmpty(code) || code.Length > 8) return false;
            foreach (char c in code) if (!(char.IsLetterOrDigit(c) || c == '-')) return false;
            // The embedded resource is checked first, then the loose file.
            if (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo("AldaRio.lang." + code + ".json") != null) return true;
            try { return File.Exists(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "lang", code + ".json")); } catch (Exception) { return false; }
        }

        /// <summary>
        /// An unavailable code becomes "en". For example, Set("xx") leaves Lang "en". If the chosen
        /// table fails to load, _cur falls back to the English table.
        /// </summary>
        public static void Set(string code) { Lang = Available(code) ? code : "en"; _en = Load("en") ?? new Dictionary<string, string>(); _cur = (Lang == "en") ? _en : (Load(Lang) ?? _en); }

        // A key missing or empty in the chosen language falls back to en.
        static string Get(string key) { if (_cur == null) Set(Lang); string v; if (_cur.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v; if (_en.TryGetValue(key, out v)) return v; return null; }
        /// <summary>
        /// Returns the key itself when no text exists. With no arguments the text is returned
        /// unformatted, so literal braces survive. A format error also returns the unformatted
        /// text.
        /// </summary>
        public static string S(string key, params object[] a) { string v = Get(key); if (v == null) return key; try { return a.Length == 0 ? v : string.Format(CultureInfo.InvariantCulture, v, a); } catch (FormatException) { return v; } }
        // P for messages with named placeholders: P("MsgCaution", "min","42", "file","a.dll")
        public static string P(string key, params string[] kv) { string v = Get(key); if (v == null) return key; for (int i = 0; i + 1 < kv.Length; i += 2) v = v.Replace("{" + kv[i] + "}", kv[i + 1]); return v; }
        /// <summary>
        /// True when the key exists in the current or English table, even if the English value is
        /// empty.
        /// </summary>
        public static bool HasP(string key) { return Get(key) != null; }

        /// <summary>
        /// Binary units with a 1 GiB threshold: 1610612736 gives "1.50 " plus S("gb"), and 5242880
        /// gives "5.0 " plus S("mb").
        /// </summary>
        public static string Size(long b) { return b >= 1073741824L ? (b / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " " + S("gb") : (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " " + S("mb"); }
        public static string Eta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "--:--";
            // Capped at 359999 s, which shows as 99:59:59. For example, 3725 gives "1:02:05" and
            // 125 gives "2:05".
            var t = TimeSpan.FromSeconds(Math.Min(seconds, 359999));
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        // --lang > HKCU\Software\RF port\RFClient rf.lang_h (binary, null-terminated) > system UI culture.
        public static string Detect(string forced)
        {
            string c = Norm(forced); if (c != null) return c;
            // Checks matching value names in GetValueNames order. Each binary value is decoded as
            // UTF-8 with trailing NULs trimmed, and the first one Norm accepts wins. Non-binary
            // values and registry errors are skipped.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\RF port\RFClient")) if (k != null) foreach (string n in k.GetValueNames()) if (n.StartsWith("rf.lang_h", StringComparison.Ordinal)) { byte[] b = k.GetValue(n) as byte[]; c = Norm(b == null ? null : System.Text.Encoding.UTF8.GetString(b).TrimEnd('\0')); if (c != null) return c; } } catch (Exception) {}
            return Norm(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
        }
        static string Norm(string c)
        {
            if (string.IsNullOrEmpty(c)) return null;
            // Input is trimmed and lowercased, e.g. " DE " becomes "de". The aliases are mapped
            // before the availability check.
            c = c.Trim().ToLowerInvariant(); if (c == "be") c = "ru"; if (c == "iw") c = "he";
            return Available(c) ? c : null;
        }
    }
}
