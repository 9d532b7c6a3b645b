/*
 * Starts the Portal program under dotnet with its own data folder, on port 0 for the portal and
 * game ports, with an 8-bit proof of work and a one-second fill time. It reads stdout until the
 * ready line gives the URL, then a background thread keeps collecting output in Out. Release
 * builds the folder the portal serves, Decide posts to its admin endpoint, and Dispose kills the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace AldaRio.Tests
{
    /// <summary>Runs the stand-in portal (stubs/Portal) on a free loopback port until disposed.</summary>
    sealed class Standin : IDisposable
    {
        readonly Process _p;
        public readonly string Url, Data;
        /// <summary>
        /// Gets every stdout line, including the ready line; the reader thread appends under a lock
        /// on it.
        /// </summary>
        public readonly StringBuilder Out = new StringBuilder();

        public Standin(string release, params string[] more)
        {
            Data = Launcher.Temp();
            var dll = Path.Combine(Root(), "stubs", "Portal", "bin", "Debug", "net10.0", "Portal.dll");
            var args = new List<string> { dll, "--port", "0", "--release", release, "--data", Data, "--pow-bits", "8", "--min-fill", "1",
                "--game-login-port", "0", "--game-zone-port", "0", "--game-voice-port", "0" };
            args.AddRange(more);
            _p = Process.Start(new ProcessStartInfo("dotnet", Program.Join(args)) { UseShellExecute = false, RedirectStandardOutput = true });
            // The loop's step appends each line after its check, so the ready line is kept too. If
            // the process ends first, ReadLine returns null and the constructor throws with the
            // output so far.
            for (string line; Url == null && (line = _p.StandardOutput.ReadLine()) != null; Out.AppendLine(line))
                if (line.StartsWith("ready portal=")) Url = line.Split(' ')[1].Substring("portal=".Length);
            if (Url == null) throw new InvalidOperationException("the stand-in did not start: " + Out);
            // Keeps draining stdout so later lines, such as zone=, reach Out.
            new System.Threading.Thread(() => { for (string l; (l = _p.StandardOutput.ReadLine()) != null; ) lock (Out) Out.AppendLine(l); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The folder above tests, found from this file's compile-time path.
        /// </summary>
        public static string Root([CallerFilePath] string me = null) { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(me), "..")); }

        /// <summary>A release folder: version.txt and the given files (paths under files/ or groups/).</summary>
        public static string Release(string version, params object[] pathsAndContents)
        {
            var dir = Launcher.Temp();
            File.WriteAllText(Path.Combine(dir, "version.txt"), version);
            // Arguments come in path and content pairs. A byte[] is written raw and anything else
            // is written as a string; an odd count runs past the array.
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                var f = Path.Combine(dir, (string)pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                var c = pathsAndContents[i + 1];
                if (c is byte[]) File.WriteAllBytes(f, (byte[])c); else File.WriteAllText(f, (string)c);
            }
            return dir;
        }

        /// <summary>The stand-in's admin call that decides an application.</summary>
        public void Decide(string login, string state)
        {
            using (var c = new WebClient())
            {
                c.Headers["Content-Type"] = "application/json";
                // login and state are placed into the JSON text as they are.
                c.UploadString(Url + "_standin/state", "{\"login\":\"" + login + "\",\"state\":\"" + state + "\"}");
            }
        }

        /// <summary>
        /// Kill throws if the process has already ended; that is ignored so the handle is still
        /// released.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch (Exception) { } _p.Dispose(); }
    }
}
