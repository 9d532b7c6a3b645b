// Stand-in for the game client RFClient.exe, which cannot be had here. It connects where it is
// told (-rfRelay <base> -rfTicket <ticket>: the game's own relay streams; -rfHost <host> -rfPort
// <port>; else host and port from rfclient.ini beside it), runs login, then zone, then one voice
// datagram, writes what it saw to RFClient.log beside itself, keeps running until 8 s after its
// start and exits 0. A failure exits at once: 2 bad arguments, 3 login, 4 zone, 5 voice.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using AldaRio;
using Standin;

namespace RFClient
{
    public static class Program
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        static readonly Stopwatch Up = Stopwatch.StartNew();

        static void Log(string s)
        {
            File.AppendAllText(Path.Combine(Dir, "RFClient.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Process.GetCurrentProcess().Id + "] " + s + "\r\n");
        }

        public static int Main(string[] args)
        {
            Func<string, string> opt = n => { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; };
            string relay = opt("-rfRelay"), ticket = opt("-rfTicket"), host = opt("-rfHost"), port = opt("-rfPort");
            var ini = Ini.Read(Path.Combine(Dir, "rfclient.ini"));
            string mode = relay != null || ticket != null ? "relay" : host != null ? "host" : "ini";
            string target = mode == "relay" ? relay : mode == "host" ? host + ":" + port : Ini.Get(ini, "host", "10.9.0.1") + ":" + Ini.Get(ini, "port", "10001");
            Log("start mode=" + mode + " target=" + target + " cwd=" + Environment.CurrentDirectory);
            Log("args " + string.Join(" ", args.Select(a => a.StartsWith("t1.") ? a.Substring(0, 7) + "…" : a)));
            if (mode == "relay" && (relay == null || ticket == null) || mode == "host" && port == null) return Exit(2, "arguments");
            string session = Guid.NewGuid().ToString("N"), step = "login";
            Link zone = null;
            try
            {
                var login = mode == "relay" ? Link.Ws(new Uri(new Uri(relay), "login"), ticket, session) : Link.Tcp(target);
                login.Send(Frames.Make(0x01, 0x01, Encoding.ASCII.GetBytes("rfclient-standin")));
                var select = login.Await(0x15, 0x08, 15000);
                login.Close();
                if (select[0] != 0) throw new IOException("world select refused (" + select[0] + ")");
                var zoneAt = Frames.Endpoint(select, 1);
                Log("login ok zone=" + zoneAt);

                step = "zone";
                zone = mode == "relay" ? Link.Ws(new Uri(new Uri(relay), "zone"), ticket, session) : Link.Tcp(zoneAt);
                zone.Send(Frames.Make(0x02, 0x01, select.Skip(7).Take(40).ToArray()));
                var notice = zone.Await(0x5A, 0x01, 15000);
                var token = notice.Skip(1).Take(16).ToArray();
                var voiceAt = Frames.Endpoint(notice, 21);
                Log("zone ok voice=" + voiceAt);

                step = "voice";
                var ping = token.Concat(Encoding.ASCII.GetBytes("ping")).ToArray();
                byte[] pong;
                if (mode == "relay")
                {
                    var v = Link.Ws(new Uri(new Uri(relay), "voice"), ticket, session);
                    v.Send(ping);
                    pong = v.Receive(5000);
                    v.Close();
                }
                else using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 5000 } })
                {
                    udp.Send(ping, ping.Length, Link.Parse(voiceAt));
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    pong = udp.Receive(ref from);
                }
                if (pong == null || !pong.Take(16).SequenceEqual(token) || Encoding.ASCII.GetString(pong, 16, pong.Length - 16) != "pong")
                    throw new IOException("no pong");
                Log("voice ok");
            }
            catch (Exception e)
            {
                Log(step + " FAILED " + e.GetType().Name + " " + e.Message);
                return Exit(step == "login" ? 3 : step == "zone" ? 4 : 5, step);
            }
            Log("result ok");
            Thread.Sleep(Math.Max(0, 8000 - (int)Up.ElapsedMilliseconds));
            zone.Close();
            Log("exit 0");
            return 0;
        }

        static int Exit(int code, string step)
        {
            Log("result FAILED " + step);
            Log("exit " + code);
            return code;
        }
    }

    /// <summary>One connection to the game: a TCP stream or a relay WebSocket.</summary>
    sealed class Link
    {
        TcpClient _tcp;
        ClientWebSocket _ws;

        public static IPEndPoint Parse(string hostPort)
        {
            int c = hostPort.LastIndexOf(':');
            return new IPEndPoint(Dns.GetHostAddresses(hostPort.Substring(0, c))[0], int.Parse(hostPort.Substring(c + 1)));
        }

        public static Link Tcp(string hostPort)
        {
            var t = new TcpClient();
            var ep = Parse(hostPort);
            if (!t.ConnectAsync(ep.Address, ep.Port).Wait(10000)) throw new IOException("no connection to " + hostPort);
            return new Link { _tcp = t };
        }

        public static Link Ws(Uri uri, string ticket, string session)
        {
            var w = new ClientWebSocket();
            w.Options.SetRequestHeader("Authorization", "Bearer " + ticket);
            w.Options.SetRequestHeader("X-RF-Session", session);
            w.Options.SetRequestHeader("X-RF-Proto", "1");
            if (!w.ConnectAsync(uri, CancellationToken.None).Wait(15000)) throw new IOException("no connection to " + uri);
            return new Link { _ws = w };
        }

        public void Send(byte[] b)
        {
            if (_tcp != null) _tcp.GetStream().Write(b, 0, b.Length);
            else _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }

        /// <summary>The next bytes that arrive (one WebSocket message), or null when the peer closed.</summary>
        public byte[] Receive(int timeoutMs)
        {
            var buf = new byte[16384];
            int n;
            if (_tcp != null) { _tcp.ReceiveTimeout = timeoutMs; n = _tcp.GetStream().Read(buf, 0, buf.Length); }
            else
            {
                var r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (!r.Wait(timeoutMs)) throw new TimeoutException("no answer");
                n = r.Result.MessageType == WebSocketMessageType.Close ? 0 : r.Result.Count;
            }
            return n > 0 ? buf.Take(n).ToArray() : null;
        }

        /// <summary>The body of the first frame of that type and subtype; other frames are skipped.</summary>
        public byte[] Await(byte type, byte sub, int timeoutMs)
        {
            var f = new Frames();
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                var b = Receive((int)Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds));
                if (b == null) throw new IOException("closed by the server");
                var hit = f.Feed(b, 0, b.Length).FirstOrDefault(x => x.Item1 == type && x.Item2 == sub);
                if (hit != null) return hit.Item3;
            }
            throw new TimeoutException("no frame " + type.ToString("x2") + "/" + sub.ToString("x2"));
        }

        public void Close()
        {
            if (_tcp != null) _tcp.Close();
            else try { _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch (Exception) { }
        }
    }
}
