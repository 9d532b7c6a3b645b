/*
 * The launcher's start. Main runs the tunnel service when the service manager asks for it, the
 * elevated install and removal of that service when the launcher starts itself for them, and the
 * window otherwise. The other members start processes: the launcher again after a self-update,
 * and the game, directly, with the launcher carrying its traffic through the web relay, or with
 * a relay ticket of its own. Join quotes arguments so that the child's command line splits back
 * into the same list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace AldaRio
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The service manager's start: the LocalSystem service needs no per-user state, and it
            // logs to its own tunnel.log.
            if (args.Contains("--service")) { ServiceBase.Run(new TunnelService()); return 0; }
            var env = Env.Create(args);
            // The elevated child the launcher starts for the connection component: its exit code is
            // the installer's, and an exception that escapes the installer gives 1 (C4-1).
            if (args.Contains("--install-service") || args.Contains("--uninstall-service"))
            {
                try
                {
                    return args.Contains("--install-service")
                        ? TunnelInstaller.Install(env.Log, Opt(args, "--for-sid"), Opt(args, "--dll"), Opt(args, "--license"), Opt(args, "--endpoint"))
                        : TunnelInstaller.Uninstall(env.Log);
                }
                catch (Exception x) { env.Log("install: failed: " + x); return 1; }
            }
            // The window reads L.IsRtl and every caption in its constructor.
            L.Set(L.Detect(Opt(args, "--lang")));
            // Up to 8 parallel blob downloads, with room beside them for portal and relay calls.
            ServicePointManager.DefaultConnectionLimit = 16;
            env.Log("start: launcher " + env.Own + " at " + env.ExePath + ", language " + L.Lang);
            ThreadPool.QueueUserWorkItem(_ => Updater.CleanupOld(env));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(env, GameArgs(args), args, Opt(args, "--rfu-shot")));
            return 0;
        }

        /// <summary>
        /// The value of an option given as "--name value" or "--name=value"; null when it is absent
        /// or has no value. The first occurrence wins, and the name must match exactly.
        /// </summary>
        public static string Opt(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == name)
                    return i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
                if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                    return args[i].Length > name.Length + 1 ? args[i].Substring(name.Length + 1) : null;
            }
            return null;
        }

        /// <summary>
        /// What goes to the game: every option with a single dash and the plain values after it,
        /// and plain values before the first option. Options with two dashes, and their values, are
        /// the launcher's own.
        /// </summary>
        private static string[] GameArgs(string[] args)
        {
            var game = new List<string>();
            bool own = false;
            foreach (var a in args)
            {
                if (a.StartsWith("-", StringComparison.Ordinal)) own = a.StartsWith("--", StringComparison.Ordinal);
                if (!own) game.Add(a);
            }
            return game.ToArray();
        }

        /// <summary>
        /// Joins arguments into one command line that CommandLineToArgvW splits back unchanged: an
        /// argument with a blank or a quote, or an empty one, is quoted, with its quotes and the
        /// backslashes before them escaped.
        /// </summary>
        public static string Join(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(a =>
            {
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
                var sb = new StringBuilder("\"");
                int slashes = 0;
                foreach (char c in a)
                {
                    if (c == '\\') { slashes++; continue; }
                    sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                    slashes = 0;
                }
                return sb.Append('\\', slashes * 2).Append('"').ToString();
            }));
        }

        /// <summary>
        /// Starts the launcher that a self-update has put in place, with the same arguments and
        /// --rfu-selfupdated, which keeps it from updating itself again. A failure is only logged.
        /// </summary>
        public static void Restart(Env env, string[] args)
        {
            var again = args.Contains("--rfu-selfupdated") ? args : args.Concat(new[] { "--rfu-selfupdated" }).ToArray();
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(env.ExePath, Join(again)) { UseShellExecute = false }))
                    env.Log("restart: " + env.ExePath + (p != null ? " started, pid " + p.Id : ": no process"));
            }
            catch (Exception x) { env.Log("restart: " + env.ExePath + ": " + x.Message); }
        }

        /// <summary>
        /// Starts the game from its folder. Null on success with the process in game; otherwise a
        /// short reason. The log names the number of arguments only: a ticket may be among them.
        /// </summary>
        public static string LaunchGame(Env env, string[] gameArgs, out Process game)
        {
            game = null;
            try
            {
                game = Process.Start(new ProcessStartInfo(env.GameExe, Join(gameArgs)) { UseShellExecute = false, WorkingDirectory = env.GameDir });
                if (game == null) { env.Log("game: " + env.GameExe + ": no process"); return "no process"; }
                env.Log("game: started " + env.GameExe + ", pid " + game.Id + ", " + gameArgs.Length + " argument(s)");
                return null;
            }
            catch (Exception x) { env.Log("game: " + env.GameExe + ": " + x.Message); return x.Message; }
        }

        /// <summary>
        /// Waits about five seconds: true when the game still runs, false when it has ended, with its
        /// exit code then readable.
        /// </summary>
        public static bool GameKeepsRunning(Env env, Process game)
        {
            if (!game.WaitForExit(5000)) return true;
            env.Log("game: ended at once, exit code " + game.ExitCode);
            return false;
        }

        /// <summary>
        /// The launcher carries the game's connections: login and zone over loopback TCP and voice
        /// over loopback UDP, each through a relay stream, until the game ends. Null when the game
        /// ran; the player's text when it could not start or when not one relay stream opened.
        /// </summary>
        public static string RunGameHttps(Env env, Uri relayBase, string token, string[] gameArgs, Action<Process> started)
        {
            using (var t = new HttpsTransport(env, relayBase, token))
            {
                t.Start();
                Process game;
                var failed = LaunchGame(env, gameArgs.Concat(new[] { "-rfHost", "127.0.0.1", "-rfPort", t.LoginPort.ToString(CultureInfo.InvariantCulture) }).ToArray(), out game);
                if (failed != null) return L.S("launchfailed", failed);
                using (game)
                {
                    started(game);
                    game.WaitForExit();
                }
                // A stream that ended or a voice failure in a session that worked is no error.
                if (t.StreamsOpened > 0 || t.StreamsFailed == 0) return null;
                var m = Regex.Match(t.LastError ?? "", @"HTTP (\d{3})");
                // Mono's ClientWebSocket drops the HTTP status of a refused stream: the relay is asked again.
                var c = m.Success ? new RelayCheck { Status = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) } : HttpsTransport.Check(env, relayBase, token);
                return MainForm.ConnText(env, c.ConnCode, c.Status);
            }
        }

        /// <summary>
        /// Starts the game with a relay ticket of its own: it opens its relay streams itself. Null
        /// when it keeps running, so the launcher can close.
        /// </summary>
        public static string StartGameRelay(Env env, Uri relayBase, string ticket, string[] gameArgs, out Process game)
        {
            var failed = LaunchGame(env, gameArgs.Concat(new[] { "-rfRelay", relayBase.AbsoluteUri, "-rfTicket", ticket }).ToArray(), out game);
            if (failed != null) return L.S("launchfailed", failed);
            return GameKeepsRunning(env, game) ? null : L.S("launchfailed", "exit code " + game.ExitCode);
        }
    }
}
