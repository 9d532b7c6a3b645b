/*
 * Tunnels a game client's local TCP and UDP traffic through relay WebSocket streams and probes the
 * relay over plain HTTP before that. The static Check, GetTicket, BaseFor and ClientSupportsRelay
 * calls work out whether and where a relay can be used. After construction, Start must run first:
 * it binds the loopback listeners and publishes their ports, which Pump then writes into server
 * replies through FramePatcher. Each accepted TCP connection gets its own stream, while all voice
 * datagrams share one stream that is reopened on demand. Dispose cancels the shared token and
 * aborts every socket listed in _open. SelfTest checks the rewriting offline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AldaRio
{
	// en: One game session = relay WebSockets for login, zone and voice, opened while the
	//     client dials loopback. Endpoints in the server's replies are rewritten to point at
	//     loopback; a frame that is not understood is forwarded unchanged.
	// RU: Сеанс игры = WebSocket через узел для входа, зоны и голоса, открытые уже при
	//     наборе клиента. Адреса в ответах сервера переписываются на loopback; кадр,
	//     который не понят, проходит без изменений.
	public sealed class HttpsTransport : IDisposable
    {
        /// <summary>
        /// Sent as the X-RF-Proto header on every HTTP probe and WebSocket connect.
        /// </summary>
        public const string Proto = "1";

        private readonly Env _env;
        private readonly Uri _base;
        private readonly string _token;
        /// <summary>
        /// Set once per instance and sent as X-RF-Session on every stream this instance opens, so
        /// all of them carry the same value.
        /// </summary>
        private readonly string _session;
        /// <summary>
        /// Cancelled only by Dispose; every pump, send, receive and connect observes it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Sockets that Dispose must abort. Always accessed under lock(_open). A socket is added
        /// before its connect starts, so Dispose can also abort a connect that is still in flight.
        /// </summary>
        private readonly List<IDisposable> _open = new List<IDisposable>();
        /// <summary>
        /// Bounded to 64 entries. VoiceIn uses TryAdd, so datagrams are dropped rather than
        /// blocking the receive thread when VoiceOut falls behind.
        /// </summary>
        private readonly BlockingCollection<byte[]> _voiceOut = new BlockingCollection<byte[]>(64);

        private TcpListener _login, _zone;
        private UdpClient _voice;
        private volatile bool _stop;
        /// <summary>
        /// Zero until Start binds the listeners; Pump reads ZonePort and VoicePort to build its
        /// patchers.
        /// </summary>
        public int LoginPort, ZonePort, VoicePort;
        /// <summary>
        /// Written from many threads; the latest failure wins.
        /// </summary>
        public volatile string LastError;
        /// <summary>
        /// Updated only through Interlocked and reported by Dispose.
        /// </summary>
        public int StreamsOpened, StreamsFailed;

        // en: Where the voice client is. Learned from the datagrams it sends.
        // RU: Откуда говорит клиент голоса. Узнаётся из дейтаграмм, которые он шлёт.
        private volatile IPEndPoint _voiceClient;

        /// <summary>
        /// Opens nothing. The session id comes from 16 random bytes formatted by Updater.Hex.
        /// </summary>
        public HttpsTransport(Env env, Uri relayBase, string token)
        {
            _env = env;
            _base = relayBase;
            _token = token;
            byte[] b = new byte[16];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create())
                r.GetBytes(b);
            _session = Updater.Hex(b);
        }

        private void Log(string s) { _env.Log("https: " + s); }

        // en: Can this node hand out a relay, and is this account allowed one?
        // RU: Может ли этот узел выдать ссылку, и можно ли этому аккаунту?
        public static RelayCheck Check(Env env, Uri relayBase, string token)
        {
            // Status 0 means no HTTP answer was obtained, and Error then says why. Otherwise
            // Status is the HTTP status, possibly reclassified below.
            var c = new RelayCheck();
            // Constructing a ClientWebSocket throws PlatformNotSupportedException where the OS
            // lacks WebSocket support, so the probe fails early without any network call.
            try { new ClientWebSocket().Dispose(); }
            catch (PlatformNotSupportedException e)
            { c.Status = 0; c.Error = "WebSocket not supported on this Windows: " + e.Message; return c; }
            try
            {
                var ep = new Uri(relayBase, "check");
                // Maps wss to https and ws to http, copying the port, so the probe reaches the
                // same host and port the WebSocket streams would use.
                var hp = new UriBuilder(ep) { Scheme = ep.Scheme == "wss" ? "https" : "http", Port = ep.Port }.Uri;
                var req = (HttpWebRequest)WebRequest.Create(hp);
                req.Method = "GET";
                // Redirects are not followed, so a 3xx is reported as its own status.
                req.AllowAutoRedirect = false;
                req.UserAgent = "AldaRio-launcher/" + env.Own;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.Accept = "application/json";
                req.Headers["Authorization"] = "Bearer " + token;
                req.Headers["X-RF-Proto"] = Proto;
                HttpWebResponse resp;
                // GetResponse throws WebException for 4xx and 5xx replies. Its Response is used so
                // that the status and body can still be read. With no response at all (DNS
                // failure, timeout), the exception is rethrown to the outer catch and Status
                // becomes 0.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                {
                    c.Status = (int)resp.StatusCode;
                    string body;
                    using (var sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
                    // Picks up an optional machine-readable reason such as "code":"some_reason",
                    // limited to 1–32 lowercase letters or underscores.
                    var m = Regex.Match(body ?? "", "\"code\"\\s*:\\s*\"([a-z_]{1,32})\"");
                    if (m.Success) c.Code = m.Groups[1].Value;
                    // en: Any node with a web server answers 404 to every path: "not mine" is not yes.
                    // RU: Любой узел с веб-сервером на любой путь отвечает 404: «не мой» - не «да».
                    if (c.Status == 200 && body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) { c.Status = 404; c.Code = "not_relay"; }
                }
            }
            catch (Exception e) { c.Status = 0; c.Error = e.GetType().Name + ": " + e.Message; }
            return c;
        }

        // en: Has this client a relay transport? Its transport.json must name "relay" >= 1;
        //     a missing or unreadable file means no.
        // RU: Есть ли у этого клиента транспорт через узел? В его transport.json должно быть
        //     "relay" >= 1; нет файла или он не читается - значит нет.
        public static bool ClientSupportsRelay(Env env)
        {
            try
            {
                // The path is fixed relative to env.GameDir. Any read or parse error, including a
                // number too large for int.Parse, falls to the catch and yields false.
                var p = System.IO.Path.Combine(env.GameDir, "RFClient_Data", "StreamingAssets", "RfData", "transport.json");
                if (!System.IO.File.Exists(p)) return false;
                // Only the first "relay" key with a bare integer value is considered. A quoted
                // value does not match, so the result is false.
                var m = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(p), "\"relay\"\\s*:\\s*([0-9]+)");
                return m.Success && int.Parse(m.Groups[1].Value) >= 1;
            }
            catch (Exception) { return false; }
        }

        // en: Ask the relay node for a ticket. Ok when 200 AND the body actually carries
        //     one - an answer without a ticket is a failed login, not a success.
        // RU: Просим узел выдать билет. Ответ принимаем при 200 И когда в теле
        //     действительно есть билет - ответ без билета это неудачный вход, а не успех.
        public static RelayCheck GetTicket(Env env, Uri relayBase, string token)
        {
            // Same probe pattern as Check, but a POST with an empty body to the ticket endpoint.
            // Ticket is set only when Status stays 200.
            var c = new RelayCheck();
            try
            {
                var ep = new Uri(relayBase, "ticket");
                var hp = new UriBuilder(ep) { Scheme = ep.Scheme == "wss" ? "https" : "http", Port = ep.Port }.Uri;
                var req = (HttpWebRequest)WebRequest.Create(hp);
                req.Method = "POST";
                req.AllowAutoRedirect = false;
                req.UserAgent = "AldaRio-launcher/" + env.Own;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.Accept = "application/json";
                req.ContentLength = 0;
                req.Headers["Authorization"] = "Bearer " + token;
                req.Headers["X-RF-Proto"] = Proto;
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                {
                    c.Status = (int)resp.StatusCode;
                    // A 405 is reported as 404 with code no_ticket. The guard on the next code
                    // match keeps that code from being overwritten by one found in the body.
                    if (c.Status == 405) { c.Status = 404; c.Code = "no_ticket"; }
                    string body;
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
                    var ec = System.Text.RegularExpressions.Regex.Match(body ?? "", "\"code\"\\s*:\\s*\"([a-z_]{1,32})\"");
                    if (ec.Success && c.Code != "no_ticket") c.Code = ec.Groups[1].Value;
                    // A ticket must start with "t1." followed by 20–200 characters from A–Z, a–z,
                    // 0–9, underscore or hyphen. Anything else counts as no ticket.
                    var m = System.Text.RegularExpressions.Regex.Match(body ?? "", "\"ticket\"\\s*:\\s*\"(t1\\.[A-Za-z0-9_-]{20,200})\"");
                    if (c.Status == 200)
                    {
                        if (m.Success) c.Ticket = m.Groups[1].Value;
                        else { c.Status = 404; c.Code = "no_ticket"; }
                    }
                }
            }
            catch (Exception e) { c.Status = 0; c.Error = e.GetType().Name + ": " + e.Message; }
            return c;
        }

        // en: The relay base, converted from the game's own portal URL: same host, its
        //     under-/play/ sub-tree, wss:// - and ws:// for a loopback host only.
        // RU: База узла из собственного URL портала игры: тот же хост, его поддерево /play/,
        //     wss:// - и ws:// только для хоста в loopback.
        public static Uri BaseFor(Env env, string explicitUrl)
        {
            Uri u;
            string s = explicitUrl;
            // With no explicit URL, the portal's scheme picks wss or ws, and its path gains
            // /play/v1/. For example, an https portal with path /game/ becomes wss on the same
            // authority with path /game/play/v1/.
            if (string.IsNullOrEmpty(s))
            {
                var portal = env.Portal;
                s = (portal.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") + "://" + portal.Authority +
                    portal.AbsolutePath.TrimEnd('/') + "/play/v1/";
            }
            // The trailing slash matters because streams are built with new Uri(_base, kind). With
            // the slash, base /play/v1/ plus login resolves to /play/v1/login; without it, the v1
            // segment would be replaced.
            if (!s.EndsWith("/")) s += "/";
            // en: No userinfo, no query.
            // RU: Без userinfo и без строки запроса.
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query))
                return null;
            // Any result that is not a valid wss URI or a loopback ws URI is null, and callers
            // must treat null as no relay.
            if (u.Scheme == "wss") return u;
            // en: A plain ws:// is honoured for a loopback host ONLY.
            // RU: ws:// открытым текстом принимается ТОЛЬКО для хоста в loopback.
            if (u.Scheme == "ws")
            {
                IPAddress ip;
                if (u.Host == "localhost" || (IPAddress.TryParse(u.Host, out ip) && IPAddress.IsLoopback(ip))) return u;
            }
            return null;
        }

        // ---------------------------------------------------------------------------------
        // en: Listeners and accept.

        public void Start()
        {
            // Port 0 lets the OS pick a free loopback port. The actual ports are read back after
            // binding, so they are only known once Start has run.
            _login = new TcpListener(IPAddress.Loopback, 0);
            _login.Start();
            _zone = new TcpListener(IPAddress.Loopback, 0);
            _zone.Start();
            _voice = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            try
            {
                // en: A port-unreachable ICMP must not break the UDP receive loop.
                //     The classic WSAECONNRESET-over-ICMP workaround.
                // RU: ICMP port-unreachable не должен ломать цикл приёма UDP. Классическое
                //     лекарство от WSAECONNRESET на ICMP.
                _voice.Client.IOControl((IOControlCode)(-1744830452), new byte[1], null);
            }
            catch (Exception) { /* not on this stack: best effort */ }

            // These ports are what the patchers write into server replies. Pump needs ZonePort and
            // VoicePort set here before any connection is served.
            LoginPort = ((IPEndPoint)_login.LocalEndpoint).Port;
            ZonePort = ((IPEndPoint)_zone.LocalEndpoint).Port;
            VoicePort = ((IPEndPoint)_voice.Client.LocalEndPoint).Port;
            Log("local ports: login " + LoginPort + ", zone " + ZonePort + ", voice " + VoicePort
                + "; server " + _base.Scheme + "://" + _base.Authority + _base.AbsolutePath);

            // All workers are background threads, so they never keep the process alive. They end
            // through _stop and the closed sockets in Dispose.
            Spawn(() => AcceptLoop(_login, "login"), "rfu-login");
            Spawn(() => AcceptLoop(_zone, "zone"), "rfu-zone");
            Spawn(VoiceIn, "rfu-voice-in");
            Spawn(VoiceOut, "rfu-voice-out");
        }

        private static void Spawn(ThreadStart f, string name)
        {
            var t = new Thread(f) { IsBackground = true, Name = name };
            t.Start();
        }

        // en: Accept continuously - the game dials this listener many times per session.
        // RU: Принимаем непрерывно - игра набирает этот listener много раз за сеанс.
        private void AcceptLoop(TcpListener l, string kind)
        {
            // Dispose stops the listener, which makes AcceptTcpClient throw. The _stop check then
            // ends the loop. Any other accept error just retries.
            while (!_stop)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception)
                {
                    if (_stop) break;
                    continue; // spurious accept error: a closed listener ends with _stop
                }
                c.NoDelay = true;
                // Each connection is served on its own task, so a slow relay connect never delays
                // the next accept.
                Task.Run(() => ServeTcp(c, kind));
            }
        }

        // en: Connect one relay stream with this session's headers; the dial gives up after 10 s.
        // RU: Набираем один поток с узла с заголовками этого сеанса; набор сдаётся через 10 с.
        private async Task<ClientWebSocket> OpenWs(string kind)
        {
            // KeepAliveInterval makes the client send periodic pings while the stream is idle.
            // SetBuffer fixes both receive and send buffers at 16 KB.
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            ws.Options.SetRequestHeader("X-RF-Session", _session);
            ws.Options.SetRequestHeader("X-RF-Proto", Proto);
            ws.Options.SetBuffer(16384, 16384);
            lock (_open) _open.Add(ws);
            try
            {
                // The connect is cancelled by whichever comes first: the 10 s timer or the
                // transport-wide token from Dispose. The registration links the two and is
                // disposed right after the connect.
                using (var cts = new CancellationTokenSource(10000))
                using (_cts.Token.Register(() => cts.Cancel()))
                    await ws.ConnectAsync(new Uri(_base, kind), cts.Token);
            }
            catch (Exception e)
            {
                lock (_open) _open.Remove(ws);
                ws.Dispose();
                // On failure the socket is removed and disposed here. The thrown IOException
                // carries the HTTP status, or 0, in Data["status"], and its message reads HTTP
                // 403, for example, instead of the raw exception chain.
                int code = HttpStatus(e);
                throw new IOException("cannot open " + kind + ": " + (code != 0 ? "HTTP " + code : Flat(e)), e)
                    { Data = { { "status", code } } };
            }
            Interlocked.Increment(ref StreamsOpened);
            return ws;
        }

        // en: The HTTP refusal from a WebSocket connect, if that was the cause: .NET puts it
        //     in WebException.Response, and its message carries it as "(403)".
        // RU: HTTP-отказ WebSocket-набора, если в нём причина: .NET кладёт его в
        //     WebException.Response, а в сообщении остаётся как «(403)».
        public static int HttpStatus(Exception e)
        {
            // Walks the exception and its inner exceptions, outermost first, and returns the first
            // status found. A real HttpWebResponse wins. Otherwise the message is scanned: "(403)"
            // matches group 1, "status code '502'" matches group 2, and a bare 4xx or 5xx word
            // matches group 3. It returns 0 if nothing matches.
            for (var x = e; x != null; x = x.InnerException)
            {
                var we = x as WebException;
                if (we != null && we.Response is HttpWebResponse)
                    return (int)((HttpWebResponse)we.Response).StatusCode;
                var m = System.Text.RegularExpressions.Regex.Match(x.Message ?? "",
                    @"\((\d{3})\)|status code '(\d{3})'|\b(4\d\d|5\d\d)\b");
                if (m.Success) return int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            }
            return 0;
        }

        /// <summary>
        /// Joins at most four levels of the chain as "Type message / Type message".
        /// </summary>
        private static string Flat(Exception e)
        {
            var parts = new List<string>();
            for (var x = e; x != null && parts.Count < 4; x = x.InnerException) parts.Add(x.GetType().Name + " " + x.Message);
            return string.Join(" / ", parts);
        }

        // en: One game connection: one relay stream, pumped until either side ends, then
        //     closed and released.
        // RU: Одно соединение игры: один поток через узел, прокачиваемый до конца с любой
        //     стороны, затем закрываемый и освобождаемый.
        private async Task ServeTcp(TcpClient local, string kind)
        {
            // A failed open is counted in StreamsFailed and recorded in LastError. The local
            // connection is still closed at the end, so the game sees the connection drop.
            ClientWebSocket ws = null;
            try { ws = await OpenWs(kind); }
            catch (Exception e) { LastError = e.Message; Interlocked.Increment(ref StreamsFailed); Log(e.Message); }
            if (ws != null)
            {
                try { await Pump(local, ws, kind); }
                catch (Exception e) { Log(kind + ": " + Flat(e)); }

                // en: Bounded: exiting the game must never hang on a close.
                // RU: С ограничением: выход из игры никогда не должен зависать на закрытии.
                try
                {
                    // A close is only sent in states that allow sending one. The socket is then
                    // removed from _open and disposed whether the close succeeded or not.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                        using (var cto = new CancellationTokenSource(2000))
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cto.Token);
                }
                catch (Exception) { }
                lock (_open) _open.Remove(ws);
                ws.Dispose();
            }
            // Always reached, on both the success path and the failure path.
            try { local.Close(); } catch (Exception) { }
        }

        // en: Pump one connection in both directions until either side ends, then report.
        // RU: Гоняем одно соединение в обе стороны до конца с любой стороны и возвращаем итог.
        private async Task Pump(TcpClient local, ClientWebSocket w, string kind)
        {
            Log(kind + ": open");
            var s = local.GetStream();
            // A new patcher per connection keeps its partial-frame state. Login streams get Gate
            // with the zone port; any other kind, including zone, gets Voice with the voice port.
            var patcher = kind == "login"
                ? FramePatcher.Gate(ZonePort)      // en: 21/8 select reply: hand out the zone server's port / RU: отдаём порт зонового сервера
                : FramePatcher.Voice(VoicePort);   // en: 90/1 relay notice: name our voice socket    / RU: называем наш голосовой сокет
            // Shared by both directions. Each catch writes it only while it is still "?", so the
            // first recorded cause is kept.
            string end = "?";
            var ct = _cts.Token;

            var upT = Task.Run(async () =>
            {
                var buf = new byte[16384];
                try
                {
                    while (true)
                    {
                        int n = await s.ReadAsync(buf, 0, buf.Length, ct);
                        if (n <= 0) { end = "game closed it"; break; }
                        // Each TCP read becomes one complete binary message, so message boundaries
                        // follow read sizes, not game frames.
                        await w.SendAsync(new ArraySegment<byte>(buf, 0, n), WebSocketMessageType.Binary, true, ct);
                    }
                }
                catch (Exception e) { if (end == "?") end = "game side: " + e.GetType().Name; }
            });
            var dnT = Task.Run(async () =>
            {
                var buf = new byte[16384];
                try
                {
                    while (true)
                    {
                        var r = await w.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                        if (r.MessageType == WebSocketMessageType.Close)
                        { end = "server closed it (" + (w.CloseStatus.HasValue ? ((int)w.CloseStatus.Value).ToString() : "-") + " " + w.CloseStatusDescription + ")"; break; }
                        // Feed reassembles game frames across message boundaries. It can return
                        // nothing while a frame is incomplete, in which case no write happens.
                        var outb = patcher.Feed(buf, 0, r.Count);
                        if (outb.Length > 0) await s.WriteAsync(outb, 0, outb.Length, ct);
                    }
                }
                catch (Exception e) { if (end == "?") end = "server side: " + Flat(e); }
            });
            // Returns as soon as either direction stops. ServeTcp then closes the WebSocket and
            // the TCP client.
            await Task.WhenAny(upT, dnT);

            if (patcher.Desync) Log(kind + ": frames out of sync, the rest was passed through unchanged");
            Log(kind + ": closed - " + end + (patcher.Patched > 0 ? " (" + patcher.Patched + " address field(s) set to this computer)" : ""));
            // en: An end caused by the server is kept for the launcher's status.
            // RU: Конец со стороны сервера сохраняется для статуса лончера.
            if (end.StartsWith("server", StringComparison.Ordinal)) LastError = kind + ": " + end;
        }

        // ---------------------------------------------------------------------------------
        // en: Voice. Datagrams from the game's loopback socket go up one relay stream;
        //     what comes back is sent to where the game last spoke from.
        // RU: Голос. Дейтаграммы из loopback-сокета игры уходят в один поток через узел;
        //     то, что приходит обратно, отправляется туда, откуда игра говорила последней.

        private void VoiceIn()
        {
            while (!_stop)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var d = _voice.Receive(ref remote);
                    // Only loopback senders are accepted, and empty datagrams or those over 1024
                    // bytes are dropped. The sender of each accepted datagram becomes the reply
                    // target for VoiceDown.
                    if (!IPAddress.IsLoopback(remote.Address) || d.Length == 0 || d.Length > 1024) continue;
                    _voiceClient = remote;
                    // TryAdd without a timeout returns false immediately when 64 datagrams are
                    // already queued, and the datagram is then lost.
                    _voiceOut.TryAdd(d);
                }
                catch (Exception) { if (_stop) break; }
            }
        }

        // en: Keep one stream open toward the node and feed every datagram into it.
        //     A lost connection is reopened with the next datagram; the queue holds at
        //     most 64 datagrams.
        // RU: Держим один поток к узлу и заталкиваем в него каждую дейтаграмму.
        //     Потерянное соединение переоткрывается со следующей дейтаграммой; в очереди
        //     не больше 64 дейтаграмм.
        private void VoiceOut()
        {
            ClientWebSocket w = null;
            DateTime nextTry = DateTime.MinValue;
            try
            {
                // Blocks until a datagram arrives. Cancelling _cts throws
                // OperationCanceledException, which ends the loop quietly.
                foreach (var pkt in _voiceOut.GetConsumingEnumerable(_cts.Token))
                {
                    // VoiceDown aborts its socket when the stream ends, and that state change is
                    // how this loop learns to drop it and reopen.
                    if (w != null && w.State != WebSocketState.Open)
                    {
                        lock (_open) _open.Remove(w);
                        w.Dispose();
                        w = null;
                    }
                    if (w == null)
                    {
                        // During the 5 s back-off after a failed open, queued datagrams are
                        // discarded, not kept.
                        if (DateTime.UtcNow < nextTry) continue; // en: no storm against a refusing node / RU: без шторма в отказывающий узел
                        // .Result blocks this thread during the connect, so no datagram is sent
                        // before the stream exists. A failure arrives wrapped in an
                        // AggregateException.
                        try { w = OpenWs("voice").Result; Log("voice: open"); }
                        catch (Exception e) { LastError = e.Message; Log("voice: " + Flat(e)); nextTry = DateTime.UtcNow.AddSeconds(5); continue; }
                        var wv = w;
                        Task.Run(() => VoiceDown(wv));
                    }
                    // Waiting for each send keeps only one send outstanding on the socket at a
                    // time, as ClientWebSocket requires.
                    try { w.SendAsync(new ArraySegment<byte>(pkt), WebSocketMessageType.Binary, true, _cts.Token).Wait(); }
                    catch (Exception e) { Log("voice: send: " + Flat(e)); }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log("voice: " + Flat(e)); }
        }

        /// <summary>
        /// Receives for one voice stream until it closes or fails. Each message is sent as one
        /// datagram to the last known game voice endpoint.
        /// </summary>
        private async Task VoiceDown(ClientWebSocket ws)
        {
            var buf = new byte[2048];
            string end = "?";
            try
            {
                while (true)
                {
                    // en: One message = one datagram; a longer one is cut at the buffer's size.
                    // RU: Сообщение = одна дейтаграмма; более длинное режется по размеру буфера.
                    int got = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        // Fills buf from offset got. A message longer than 2048 bytes ends the
                        // loop at the full buffer, and the rest of it is read as the start of the
                        // next datagram.
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, got, buf.Length - got), _cts.Token);
                        if (r.MessageType == WebSocketMessageType.Close)
                        { end = "server closed it (" + ws.CloseStatusDescription + ")"; return; }
                        got += r.Count;
                    } while (!r.EndOfMessage && got < buf.Length);
                    var ep = _voiceClient;
                    // Nothing is sent until VoiceIn has seen at least one datagram from the game,
                    // because the target is unknown before then.
                    if (ep != null && got > 0) _voice.Send(buf, got, ep);
                }
            }
            catch (Exception e) { end = Flat(e); }
            finally
            {
                if (!_stop) Log("voice: closed - " + end + " (opened again by the next datagram)");
                // Aborting moves the socket out of the Open state, so VoiceOut reopens a stream on
                // the next datagram.
                try { ws.Abort(); } catch (Exception) { }
            }
        }

        // ---------------------------------------------------------------------------------
        // en: Shutdown.

        public void Dispose()
        {
            // The _stop flag makes repeat calls return early and tells every worker loop to exit.
            if (_stop) return;
            _stop = true;
            // Cancels first so pending reads, sends and connects stop. Stopping the listeners and
            // closing the UDP client then unblock the threads stuck in AcceptTcpClient and
            // Receive. Errors are ignored, including those when Start never ran.
            try { _cts.Cancel(); } catch (Exception) { }
            try { _login.Stop(); } catch (Exception) { }
            try { _zone.Stop(); } catch (Exception) { }
            try { _voice.Close(); } catch (Exception) { }
            List<IDisposable> open;
            // The list is copied and cleared under the lock, then aborted outside it. ServeTcp and
            // VoiceOut take the same lock while removing entries.
            lock (_open) { open = _open.ToList(); _open.Clear(); }
            foreach (var d in open)
                try { var ws = d as ClientWebSocket; if (ws != null) ws.Abort(); d.Dispose(); } catch (Exception) { }
            Log("stopped (" + StreamsOpened + " connections, " + StreamsFailed + " failed)");
        }

        // ---------------------------------------------------------------------------------
        // en: Self-tests of the rewrite (no relay involved): a login reply comes out with
        //     the zone endpoint pointing at loopback, bytes and framing intact, fed byte by
        //     byte; a voice frame is redirected across two reads; anything out of sync
        //     passes through unchanged from then on.
        // RU: Самопроверки переписывания (без участия узла связи): ответ входа выходит с
        //     зоновым адресом на loopback, байты и кадры целы, при подаче по байту;
        //     голосовой кадр перенаправлен через два чтения; всё, сбившее синхронизацию,
        //     проходит без изменений.
        public static int SelfTest(Action<string> log)
        {
            // Returns the number of failed checks, so 0 means every check passed. Each check logs
            // an ok or FAIL line.
            int fails = 0;
            Action<bool, string> check = (c, what) => { log((c ? "ok   " : "FAIL ") + what); if (!c) fails++; };
            Func<byte, byte, byte[], byte[]> frame = (t, s, body) =>
            {
                // A frame is a 2-byte little-endian total length that includes the 4-byte header.
                // For example, type 21, sub 13 with body {3,1,2} becomes 7,0,21,13,3,1,2.
                var fr = new byte[4 + body.Length];
                // RU: Фрейм: Length(2) + Task + SubTask + Body.
                fr[0] = (byte)fr.Length; fr[1] = (byte)(fr.Length >> 8); fr[2] = t; fr[3] = s;
                Buffer.BlockCopy(body, 0, fr, 4, body.Length);
                return fr;
            };
            const int zonePort = 51234;
            // RU: Тело ответа выбора 21/8.
            var sel = new byte[47];
            // The checks below treat body byte 0 as the return code, bytes 1–4 as an IPv4 address,
            // bytes 5–6 as a little-endian port, and bytes 7–46 as 40 further bytes that must stay
            // untouched.
            sel[0] = 0; sel[1] = 10; sel[2] = 9;
            sel[3] = 0; sel[4] = 1; sel[5] = 0x84; sel[6] = 108;
            for (int i = 7; i < sel.Length; i++) sel[i] = (byte)i;

            var wire = frame(21, 13, new byte[] { 3, 1, 2 }).Concat(frame(21, 8, sel))  // en: one decoy then our session / RU: помеха и наша сессия
                .Concat(frame(21, 4, new byte[9])).ToArray();                            // en: a trailing frame / RU: замыкающий кадр

            var f = FramePatcher.Gate(zonePort);
            var outb = new List<byte>();
            // Feeding one byte at a time forces the patcher to buffer partial headers and bodies.
            // The output must still equal the input length.
            for (int i = 0; i < wire.Length; i++) outb.AddRange(f.Feed(wire, i, 1)); // en: worst case: one byte per TCP read / RU: худший случай: по байту за чтение TCP
            var res = outb.ToArray();
            // The offset is 11: the 7-byte decoy frame plus the 4-byte header of the select frame,
            // which puts pos on body byte 0.
            int pos = 7 + 4;
            check(res.Length == wire.Length && f.Patched == 1, "gate: every byte comes out, one frame patched (byte-wise feed)");
            check(res[pos + 1] == 127 && res[pos + 2] == 0 && res[pos + 3] == 0 && res[pos + 4] == 1
                && (res[pos + 5] | (res[pos + 6] << 8)) == zonePort, "gate: (21,8) -> 127.0.0.1:51234");
            check(res.Skip(pos + 7).Take(40).SequenceEqual(sel.Skip(7)), "gate: the world keys are untouched");
            // The first 7 bytes are the decoy, and the last 13 bytes are the trailing frame with a
            // 4-byte header and 9-byte body.
            check(res.Take(7).SequenceEqual(wire.Take(7)) && res.Skip(res.Length - 13).SequenceEqual(wire.Skip(wire.Length - 13)),
                "gate: other frames untouched");

            // A non-zero return code must leave the address unchanged: body byte 1, at output
            // index 5, must still be 10. The check still expects Patched to be 1.
            var bad = (byte[])sel.Clone(); bad[0] = 3;
            var g = FramePatcher.Gate(1);
            var outb2 = g.Feed(frame(21, 8, bad), 0, 4 + bad.Length);
            check(g.Patched == 1 && outb2[5] == 10, "gate: a refused world select (byRetCode != 0) keeps its bytes");

            // en: Voice: a relay notice has its target address set to this computer.
            // RU: Голос: в объявлении узла адрес назначения ставится на эту машину.
            var notice = new byte[30];
            // The checks treat body bytes 1–16 as the token, 21–24 as the IPv4 address, 25–26 as
            // the little-endian port, and bytes from 27 on as untouched.
            notice[0] = 1;
            for (int i = 1; i < 17; i++) notice[i] = 0xAA;
            notice[21] = 10; notice[22] = 9; notice[23] = 0; notice[24] = 1;
            notice[25] = 0x8E; notice[26] = 108; notice[27] = 0x90; notice[28] = 1; notice[29] = 1;
            var voice = new List<byte>();
            voice.AddRange(frame(1, 2, new byte[100]));                          // en: keep-alive / RU: поддержание
            voice.AddRange(frame(90, 1, notice));                                // en: relay notice / RU: объявление узла через
            voice.AddRange(frame(101, 1, new byte[] { 1 }));
            var v = FramePatcher.Voice(40000);
            // The first read stops 50 bytes into the 104-byte keep-alive frame, so the patcher
            // must carry that partial frame into the second read.
            var vOut = v.Feed(voice.ToArray(), 0, 50).Concat(v.Feed(voice.ToArray(), 50, voice.Count - 50)).ToArray();
            // The offset is 108: the 104-byte keep-alive frame plus the 4-byte header of the
            // notice, which puts vp on body byte 0.
            int vp = 100 + 4 + 4;
            check(vOut.Length == voice.Count && v.Patched == 1, "voice: one frame patched across two reads");
            check(vOut[vp + 21] == 127 && vOut[vp + 24] == 1 && (vOut[vp + 25] | (vOut[vp + 26] << 8)) == 40000
                && vOut[vp + 27] == 0x90 && vOut.Skip(vp + 1).Take(16).All(x => x == 0xAA),
                "voice: (90,1) relay -> 127.0.0.1:40000, token / radius untouched");
            var v2 = FramePatcher.Voice(1);
            // Three bytes do not complete the keep-alive frame, so nothing is returned. The next
            // 101 bytes finish all 104 bytes, and the whole frame comes out at once.
            check(v2.Feed(voice.ToArray(), 0, 3).Length == 0 && v2.Feed(voice.ToArray(), 3, 101).Length == 104,
                "voice: a partial frame is held until complete");

            var d = FramePatcher.Gate(1);
            // The declared length 2 is shorter than the 4-byte header. The test expects Desync to
            // be set and every later byte, including a fresh select body, to pass through
            // immediately and unchanged.
            var trash = new byte[] { 2, 0, 9, 9, 9 };
            check(d.Feed(trash, 0, trash.Length).Length == trash.Length && d.Desync
                && d.Feed(sel, 0, 10).Length == 10, "desync: passed through unchanged from then on");

            // Logs one summary line, "all passed" or the number of failed checks.
            log("rewrite self-test: " + (fails == 0 ? "all passed" : fails + " FAILED"));
            return fails;
        }
    }
}
