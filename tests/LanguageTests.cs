/*
 * Scans the launcher's source files for calls to the text lookups and checks that each literal key
 * has an English text whose placeholders match what the caller supplies. Src finds the source
 * folder from this file's own path, and files listed in the project's Compile Remove are skipped.
 * Args splits a call's arguments by hand, tracking brackets and quoted literals. Check compares
 * the placeholders in a text with the argument count of an S call or the names given to a P call.
 * Keys built at run time are checked through Composed, and a few captions compared by value must
 * not share a text with any other key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AldaRio.Tests
{
    public class LanguageTests
    {
        // Keys the code composes at run time ("err." + code and the like), with every value they take.
        static readonly string[] Composed = new[]
        {
            "err.login_required", "err.login_length", "err.login_chars", "err.pw_required", "err.pw_length", "err.pw_chars",
            "err.pw_login", "err.pw_weak", "err.pw_mismatch", "err.contact_required", "err.email_invalid", "err.discord_invalid",
            "err.must_agree", "err.server_error", "err.network", "err.bad_login", "err.rate_limited", "err.bad_token",
            "err.too_fast", "err.login_taken", "err.busy", "st.state_pending", "st.state_approved", "st.state_rejected",
            "st.state_revoked", "gamedir_nofolder", "gamedir_noexe", "gamedir_nodata", "gamedir_nomanifest",
            "secret_r_dpapi", "secret_r_io"
        }.Concat(Env.RegionIds.Select(r => "server_" + r)).Concat(Enumerable.Range(0, 5).Select(s => "pw.s" + s)).ToArray();

        [Fact]
        public void Every_key_the_code_uses_has_an_English_text_with_the_placeholders_its_callers_pass()
        {
            var src = Src();
            // Only the first Compile Remove element is read. If the project has none,
            // Groups[1].Value is empty and the list holds one empty string, which matches no file
            // name.
            var old = Regex.Match(File.ReadAllText(Path.Combine(src, "AldaRio.csproj")), "<Compile Remove=\"([^\"]+)\"").Groups[1].Value.Split(';');
            var problems = new List<string>();
            foreach (var file in Directory.GetFiles(src, "*.cs").Where(f => !old.Contains(Path.GetFileName(f))))
            {
                var text = File.ReadAllText(file);
                // Matches L.S(, L.P( and L.HasP(, and also a bare S( with no word character or dot
                // before it, so x.S( and FooS( are not taken. Group 1 is set only for the L.
                // forms.
                foreach (Match call in Regex.Matches(text, @"(?:\bL\.(S|P|HasP)|(?<![\w.])(S))\("))
                {
                    string kind = call.Groups[1].Success ? call.Groups[1].Value : "S";
                    int end;
                    // Args starts reading just after the '(' and gives back the argument texts,
                    // with end just past the matching ')'.
                    var args = Args(text, call.Index + call.Length, out end);
                    // HasP only asks whether a text exists. A key joined with + is built at run
                    // time and is covered by Composed instead.
                    if (kind == "HasP" || args[0].Contains("+")) continue;
                    // P: the names passed, and those the caller replaces itself right after the call.
                    var names = kind == "S" ? null : args.Where((a, i) => i % 2 == 1).Select(a => a.Trim('"'))
                        .Concat(Regex.Matches(text.Substring(end), "^\\.Replace\\(\"\\{(\\w+)\\}\"").Cast<Match>().Select(m => m.Groups[1].Value)).ToList();
                    // Every string literal in the key argument is checked, so c ? "a" : "b" checks
                    // both keys.
                    foreach (Match key in Regex.Matches(args[0], "\"([^\"]+)\""))
                        Check(kind, key.Groups[1].Value, args.Count - 1, names, Path.GetFileName(file), problems);
                }
            }
            // Composed keys are checked with no arguments. Those with a dot are checked as P with
            // an empty name list, so their texts may hold no named placeholders; the rest are
            // checked as S with zero arguments, so they may hold no numbered ones.
            foreach (var key in Composed) Check(key.StartsWith("pw.") || key.Contains('.') ? "P" : "S", key, 0, new List<string>(), "composed", problems);
            // The captions the code compares by value stay apart from every other text.
            var texts = Regex.Matches(File.ReadAllText(Path.Combine(src, "lang", "en.json")), "^\\s*\"([^\"]+)\":", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value).ToDictionary(k => k, k => L.P(k));
            foreach (var key in new[] { "play", "install", "folder_notempty" })
                foreach (var other in texts.Where(t => t.Key != key && t.Value == texts[key])) problems.Add(key + " has the text of " + other.Key);
            // The play_in text, formatted with 3, must also read differently from the play
            // caption.
            Assert.NotEqual(L.S("play"), L.S("play_in", 3));
            Assert.Empty(problems);
        }

        /// <summary>
        /// CallerFilePath fills me with this source file's path at compile time, so the src folder
        /// is found whatever the working directory is.
        /// </summary>
        static string Src([CallerFilePath] string me = null) { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(me), "..", "src")); }

        static void Check(string kind, string key, int argc, List<string> names, string where, List<string> problems)
        {
            // A missing text is reported once, and its placeholders are not checked.
            if (!L.HasP(key)) { problems.Add(where + ": " + key + " has no text"); return; }
            var text = L.P(key);
            // For S, the wanted set is 0 to argc-1 and a placeholder is {n}, optionally with a
            // format, as in {0:N0}. For P, the wanted set is the names and a placeholder is
            // {identifier}. For example, L.S("k", a, b) needs exactly {0} and {1}; a repeat such
            // as {0} used twice still passes, because sets are compared.
            var want = kind == "S" ? Enumerable.Range(0, argc).Select(i => i.ToString()) : names;
            var have = Regex.Matches(text, kind == "S" ? @"\{(\d+)[^}]*\}" : @"\{([A-Za-z_]\w*)\}").Cast<Match>().Select(m => m.Groups[1].Value);
            if (!new HashSet<string>(want).SetEquals(have))
                problems.Add(where + ": " + key + " \"" + text + "\" but the caller passes " + (kind == "S" ? argc + " argument(s)" : string.Join(",", names)));
        }

        // The argument expressions of a call whose '(' ends just before i; end is just after its ')'.
        static List<string> Args(string s, int i, out int end)
        {
            var args = new List<string>();
            var cur = new StringBuilder();
            for (int depth = 0; ; i++)
            {
                char c = s[i];
                // A quoted literal is copied whole, stepping over the character after each
                // backslash, so brackets and commas inside strings are not counted.
                if (c == '"' || c == '\'')
                {
                    int j = i + 1;
                    while (s[j] != c) j += s[j] == '\\' ? 2 : 1;
                    cur.Append(s, i, j - i + 1);
                    i = j;
                    continue;
                }
                if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ')' || c == ']' || c == '}') && depth-- == 0) break;
                else if (c == ',' && depth == 0) { args.Add(cur.ToString().Trim()); cur.Clear(); continue; }
                cur.Append(c);
            }
            args.Add(cur.ToString().Trim());
            end = i + 1;
            return args;
        }
    }
}
