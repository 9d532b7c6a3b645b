/*
 * Runs a local named-pipe server that serves one client at a time, reads a short text request and
 * writes back one line that begins with ok or err. The requests are version, status, down, watch
 * and up. An up request parses a WireGuard config and brings the tunnel up. A watch request names
 * a process whose exit takes the tunnel down. A background watcher thread checks that process
 * every second, and it raises IdleStop once the tunnel is down and no client has connected for
 * over 120 seconds. Both threads touch the tunnel, the native library and the watched PID only
 * under lock(this), and Stop ends both loops.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace AldaRio
{
    /// <summary>
    /// The pipe server and the tunnel lifecycle.
    ///
    /// The pipe's ACL is spelled out: SYSTEM and Administrators get
    /// everything, the allowed user may read and write, the network
    /// identity is denied.
    /// </summary>
    public sealed class TunnelHost
    {
        private readonly Action<string> _log;
        private readonly string _pipe;
        private readonly string _sid;
        /// <summary>
        /// Endpoint list from configuration, handed to WgConf.Parse with every up request.
        /// </summary>
        private readonly string[] _endpoints;
        /// <summary>
        /// When true, up only parses and logs; it never loads wireguard.dll or creates an adapter.
        /// </summary>
        private readonly bool _dry;
        /// <summary>
        /// Created lazily by the first non-dry up request, then reused for the life of the host, as
        /// is _native.
        /// </summary>
        private Tunnel _tunnel;
        private WgNative _native;
        /// <summary>
        /// Zero means no process is watched; both up and DownNow reset it to zero.
        /// </summary>
        private int _watchPid;
        /// <summary>
        /// Read without the lock by both the pipe loop and the watcher, hence volatile.
        /// </summary>
        public volatile bool Stop;
        /// <summary>
        /// Raised when the service is idle for long enough to stop itself.
        /// </summary>
        public Action IdleStop = delegate { };

        public TunnelHost(Action<string> log, string pipe, string sid, string[] endpoints, bool dry)
        {
            _log = log;
            _pipe = pipe;
            _sid = sid;
            _endpoints = endpoints;
            _dry = dry;
        }

        /// <summary>
        /// Throws when the key is missing. A missing AllowedSid leaves _sid null, so no user rule
        /// is added to the pipe ACL. Endpoints split on comma or semicolon with empty parts
        /// dropped, so "a:1;;b:2" gives two entries.
        /// </summary>
        public static TunnelHost FromRegistry(Action<string> log)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(TunnelConfig.RegKey))
            {
                if (k == null) throw new InvalidOperationException("not configured (HKLM\\" + TunnelConfig.RegKey + ")");
                string sid = k.GetValue("AllowedSid") as string;
                string[] eps = (k.GetValue("Endpoints") as string ?? TunnelConfig.DefaultEndpoint).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                return new TunnelHost(log, TunnelConfig.PipeName, sid, eps, false);
            }
        }

        /// <summary>
        /// Built anew for each server stream; Run creates one stream per client.
        /// </summary>
        private PipeSecurity Security()
        {
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // Without a configured SID, only SYSTEM and Administrators can open the pipe.
            if (!string.IsNullOrEmpty(_sid))
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(_sid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // Remote clients come in under the network identity; never let
            // them through.
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            return ps;
        }

        public void Run()
        {
            _log("tunnel host: pipe " + _pipe + ", endpoints " + string.Join(",", _endpoints) + (_dry ? " [dry run]" : ""));
            // Background thread, so it does not keep the process alive on its own.
            Thread w = new Thread(Watch); w.IsBackground = true; w.Start();
            while (!Stop)
            {
                // Allows one instance, and the Asynchronous option is what lets
                // BeginWaitForConnection be polled below.
                NamedPipeServerStream s = new NamedPipeServerStream(_pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 64 * 1024, 64 * 1024, Security());
                try
                {
                    IAsyncResult ar = s.BeginWaitForConnection(null, null);
                    // Checks Stop once a second while no client is connected; returning here still
                    // disposes the stream through the finally.
                    while (!ar.AsyncWaitHandle.WaitOne(1000)) { if (Stop) return; }
                    try
                    {
                        s.EndWaitForConnection(ar);
                        // Set on every connection before the request is read, so even a failing
                        // request resets the idle timer.
                        _lastUse = DateTime.UtcNow;
                        string req = ReadRequest(s);
                        string reply = Handle(req);
                        byte[] b = Encoding.UTF8.GetBytes(reply + "\n");
                        s.Write(b, 0, b.Length);
                        s.Flush();
                        // Waits until the client has read the reply before the stream is disposed.
                        s.WaitForPipeDrain();
                    }
                    catch (Exception ex) { _log("pipe: " + ex.Message); }
                }
                finally { s.Dispose(); }
            }
        }

        /// <summary>
        /// Reads 4 KiB chunks until the buffer holds at least 16 KiB, the stream ends, the text
        /// ends with "\n.\n", or any line break arrives in a request not starting with up. For
        /// example, "status\n" stops at its first newline, while "up\n...\n.\n" waits for the
        /// marker.
        /// </summary>
        private static string ReadRequest(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            byte[] b = new byte[4096];
            while (ms.Length < 16 * 1024)
            {
                int n = s.Read(b, 0, b.Length);
                if (n <= 0) break;
                ms.Write(b, 0, n);
                // Decodes the whole buffer on each pass, because the end test needs the text seen
                // so far.
                string c = Encoding.UTF8.GetString(ms.ToArray());
                if (c.EndsWith("\n.\n") || (c.IndexOf('\n') >= 0 && !c.StartsWith("up"))) break;
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// The command is the first space-separated word of the first line. Dispatch runs under the
        /// same lock as the watcher, and any exception becomes "err " plus its message.
        /// </summary>
        private string Handle(string req)
        {
            int eol = req.IndexOf('\n');
            string first = (eol >= 0 ? req.Substring(0, eol) : req).Trim();
            string cmd = first.Split(' ')[0];
            lock (this)
            {
                try
                {
                    if (cmd == "version") return "ok " + TunnelConfig.Protocol;
                    if (cmd == "status") return StatusLine();
                    if (cmd == "down") { DownNow("request"); return "ok down"; }
                    // first.Substring(5) skips the word watch; a bare "watch" leaves an empty
                    // string and gets the bad pid reply.
                    if (cmd == "watch")
                    {
                        // The game tells us its own PID so the tunnel never
                        // outlives it. Opening the process also proves it
                        // exists.
                        int pid; if (!int.TryParse(first.Substring(5).Trim(), out pid)) return "err bad pid";
                        // Throws ArgumentException when no process has that PID; the outer catch
                        // turns it into an err reply.
                        System.Diagnostics.Process.GetProcessById(pid).Dispose();
                        _watchPid = pid;
                        _log("watching pid " + pid);
                        return "ok watching";
                    }
                    if (cmd == "up")
                    {
                        // Everything after the first line; for "up\nX\n.\n" the body is "X\n.\n",
                        // and the marker is then stripped to leave "X".
                        string body = eol >= 0 ? req.Substring(eol + 1) : "";
                        if (body.EndsWith("\n.\n")) body = body.Substring(0, body.Length - 3);
                        WgConf conf;
                        try { conf = WgConf.Parse(body, _endpoints, false); }
                        catch (FormatException fe)
                        {
                            _log("up refused: " + fe.Message);
                            return "err refused: " + fe.Message;
                        }
                        // A new tunnel starts with no watched process, so the client has to send
                        // watch again after up.
                        _watchPid = 0;
                        if (_dry) { _log("dry run: would bring up " + conf.AddressText + " -> " + conf.EndpointText); return "ok up " + conf.AddressText + " (dry)"; }
                        // Loaded once from the service's own directory and kept in _native.
                        if (_native == null) _native = WgNative.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard.dll"));
                        if (_tunnel == null) _tunnel = new Tunnel(_native);
                        _tunnel.Up(conf, "AldaRio", Tunnel.AdapterGuid, WgConf.NetPrefix, 0);
                        _log("tunnel up: " + conf.AddressText + " -> " + conf.EndpointText + ", driver " + _native.DriverVersion().ToString("x"));
                        return "ok up " + conf.AddressText;
                    }
                    return "err unknown command";
                }
                catch (Exception ex) { _log(cmd + ": " + ex.Message); return "err " + ex.Message; }
            }
        }

        private string StatusLine()
        {
            // "ok down" covers both a tunnel never created and one that is down.
            if (_tunnel == null || !_tunnel.IsUp) return "ok down";
            long hs, rx, tx; _tunnel.Stats(out hs, out rx, out tx);
            return string.Format("ok up {0} handshake={1} rx={2} tx={3}", _tunnel.Conf.AddressText, hs, rx, tx);
        }

        /// <summary>
        /// Callers already hold lock(this). It clears the watched PID even when there is no tunnel
        /// to take down.
        /// </summary>
        private void DownNow(string why)
        {
            if (_tunnel != null && _tunnel.IsUp) { _tunnel.Down(); _log("tunnel down (" + why + ")"); }
            _watchPid = 0;
        }

        private void Watch()
        {
            while (!Stop)
            {
                Thread.Sleep(1000);
                lock (this)
                {
                    // Stop with the game: the tunnel must not outlive it.
                    if (_watchPid != 0)
                    {
                        bool alive;
                        // ArgumentException means the PID no longer exists, so the process counts
                        // as dead. Any other failure counts as alive, so it does not take the
                        // tunnel down.
                        try { using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(_watchPid)) alive = !p.HasExited; }
                        catch (ArgumentException) { alive = false; }
                        catch (Exception) { alive = true; }
                        if (!alive) DownNow("the game exited");
                    }
                    bool used = _tunnel != null && _tunnel.IsUp;
                    // Idle means the tunnel is not up and over 120 s have passed since the last
                    // connection. For example, a service started with no client for 121 s raises
                    // IdleStop.
                    if (!used && (DateTime.UtcNow - _lastUse).TotalSeconds > 120)
                    {
                        _log("idle: stopping");
                        IdleStop();
                        // The watcher ends after raising IdleStop, so IdleStop fires at most once
                        // per host.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Initialised when the host is built, so the idle period also counts from startup.
        /// </summary>
        private DateTime _lastUse = DateTime.UtcNow;

        /// <summary>
        /// Run notices Stop within about a second; the tunnel is taken down under the lock so it
        /// cannot race the watcher.
        /// </summary>
        public void Shutdown()
        {
            Stop = true;
            lock (this) { DownNow("service stop"); }
        }
    }
}
