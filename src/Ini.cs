/*
 * Reads key=value settings files into a case-insensitive dictionary and looks values up with a
 * default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AldaRio
{
    public static class Ini
    {
        // key=value lines; blank lines, comments (; or #) and [section] headers are skipped.
        public static Dictionary<string, string> Read(string path)
        {
            // A later duplicate key overwrites an earlier one.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(path)) return d;
                foreach (string raw in File.ReadAllLines(path)) {
                    string L = raw.Trim(); if (L.Length == 0 || L[0] == ';' || L[0] == '#' || L[0] == '[') continue;
                    // Splits at the first '=', so values may contain '='. Lines with no key are
                    // skipped. `Name = "a=b"` yields Name → a=b.
                    int e = L.IndexOf('='); if (e <= 0) continue; d[L.Substring(0, e).Trim()] = L.Substring(e + 1).Trim().Trim('"');
                }
            } catch (Exception) {}
            // On a read error, returns whatever was parsed before it.
            return d;
        }

        // Missing or empty value returns the default.
        public static string Get(Dictionary<string, string> d, string k, string def) { string v; return (d.TryGetValue(k, out v) && v.Length > 0) ? v : def; }
    }
}
