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
                    string line = raw.Trim(); if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                    // Splits at the first '=', so values may contain '='. Lines with no key are
                    // skipped. `Name = "a=b"` yields Name → a=b.
                    int e = line.IndexOf('='); if (e <= 0) continue; d[line.Substring(0, e).Trim()] = line.Substring(e + 1).Trim().Trim('"');
                }
            } catch (Exception) {}
            // On a read error, returns whatever was parsed before it.
            return d;
        }

        // Missing or empty value returns the default.
        public static string Get(Dictionary<string, string> d, string k, string def) { string v; return (d.TryGetValue(k, out v) && v.Length > 0) ? v : def; }
    }
}
