using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace AldaRio.Tests
{
    /// <summary>Runs AldaRio.exe as its users do, with a state folder and a game folder of its own whose
    /// rfclient.ini points the game server at this machine.</summary>
    static class Launcher
    {
        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "rfu-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int ClosedPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>The launcher's options for a run in dir: state, game folder and portal.</summary>
        public static string[] Args(string dir, string portal)
        {
            string game = Path.Combine(dir, "game");
            Directory.CreateDirectory(game);
            if (!File.Exists(Path.Combine(game, "rfclient.ini")))
                File.WriteAllText(Path.Combine(game, "rfclient.ini"), "host = 127.0.0.1\r\nport = " + ClosedPort() + "\r\n");
            return new[] { "--rfu-state", dir, "--rfu-dir", game, "--portal", portal };
        }

        /// <summary>Runs the launcher until it ends by itself; fails after two minutes.</summary>
        public static string Run(string dir, string portal, params string[] more) { return RunExe(typeof(Program).Assembly.Location, dir, portal, more); }

        public static string RunExe(string exe, string dir, string portal, params string[] more)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, Program.Join(Args(dir, portal).Concat(more))) { UseShellExecute = false }))
            {
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the launcher did not end"); }
            }
            return File.ReadAllText(Path.Combine(dir, "launcher.log"));
        }
    }
}
