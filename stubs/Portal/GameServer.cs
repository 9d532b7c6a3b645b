// Stand-in for the game server, hosted by the portal stand-in on 127.0.0.1: login over TCP answers
// a hello with a filler frame and the world-select reply 0x15/0x08 naming the zone endpoint and 40
// key bytes; zone over TCP answers those keys with the voice notice 0x5A/0x01 naming the voice
// endpoint and a voice token; voice over UDP answers token + "ping" with token + "pong".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Standin;

public sealed class GameServer
{
    readonly TcpListener _login, _zone;
    readonly UdpClient _voice;
    readonly ConcurrentDictionary<string, bool> _keys = new(), _tokens = new();
    public int LoginPort => ((IPEndPoint)_login.LocalEndpoint).Port;
    public int ZonePort => ((IPEndPoint)_zone.LocalEndpoint).Port;
    public int VoicePort => ((IPEndPoint)_voice.Client.LocalEndPoint).Port;

    public GameServer(int login, int zone, int voice)
    {
        _login = new TcpListener(IPAddress.Loopback, login);
        _zone = new TcpListener(IPAddress.Loopback, zone);
        _login.Start();
        _zone.Start();
        _voice = new UdpClient(new IPEndPoint(IPAddress.Loopback, voice));
        _ = Accept(_login, Login);
        _ = Accept(_zone, Zone);
        _ = Voice();
    }

    static async Task Accept(TcpListener l, Func<NetworkStream, string, Task> serve)
    {
        while (true)
        {
            var c = await l.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (c)
                    try { await serve(c.GetStream(), c.Client.RemoteEndPoint.ToString()); }
                    catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { Program.Log("game: " + e.Message); }
            });
        }
    }

    // The next whole frame, or null when the peer closed.
    static async Task<Tuple<byte, byte, byte[]>> Next(NetworkStream s, Frames f, CancellationToken ct)
    {
        var buf = new byte[4096];
        for (var got = new List<Tuple<byte, byte, byte[]>>(); ; )
        {
            int n = await s.ReadAsync(buf, ct);
            if (n == 0) return null;
            got.AddRange(f.Feed(buf, 0, n));
            if (got.Count > 0) return got[0];
        }
    }

    static byte[] Loopback(int port) => new byte[] { 127, 0, 0, 1, (byte)port, (byte)(port >> 8) };

    async Task Login(NetworkStream s, string who)
    {
        using var cts = new CancellationTokenSource(60000);
        var hello = await Next(s, new Frames(), cts.Token);
        if (hello == null) { Program.Log("game: login " + who + " closed without a hello"); return; }
        var key = RandomNumberGenerator.GetBytes(40);
        _keys[Convert.ToHexString(key)] = true;
        var reply = new byte[] { 0 }.Concat(Loopback(ZonePort)).Concat(key).ToArray();
        await s.WriteAsync(Frames.Make(0x15, 0x0D, new byte[] { 3, 1, 2 }).Concat(Frames.Make(0x15, 0x08, reply)).ToArray(), cts.Token);
        Program.Log($"game: login {who}: hello {hello.Item1:x2}/{hello.Item2:x2} \"{Encoding.ASCII.GetString(hello.Item3)}\", zone 127.0.0.1:{ZonePort} sent");
        while (await s.ReadAsync(new byte[1024], cts.Token) > 0) { }
    }

    async Task Zone(NetworkStream s, string who)
    {
        var enter = await Next(s, new Frames(), CancellationToken.None);
        if (enter == null || enter.Item1 != 0x02 || enter.Item2 != 0x01 || !_keys.ContainsKey(Convert.ToHexString(enter.Item3)))
        { Program.Log("game: zone " + who + ": no known keys, closed"); return; }
        var token = RandomNumberGenerator.GetBytes(16);
        _tokens[Convert.ToHexString(token)] = true;
        var notice = new byte[] { 1 }.Concat(token).Concat(new byte[4]).Concat(Loopback(VoicePort)).Concat(new byte[] { 0x90, 0x01, 1 }).ToArray();
        await s.WriteAsync(Frames.Make(0x5A, 0x01, notice));
        Program.Log($"game: zone {who}: keys accepted, voice 127.0.0.1:{VoicePort} sent");
        while (await s.ReadAsync(new byte[1024]) > 0) { }
    }

    async Task Voice()
    {
        while (true)
        {
            var d = await _voice.ReceiveAsync();
            var b = d.Buffer;
            if (b.Length != 20 || Encoding.ASCII.GetString(b, 16, 4) != "ping" || !_tokens.ContainsKey(Convert.ToHexString(b, 0, 16))) continue;
            Encoding.ASCII.GetBytes("pong").CopyTo(b, 16);
            await _voice.SendAsync(b, b.Length, d.RemoteEndPoint);
            Program.Log("game: voice " + d.RemoteEndPoint + ": ping answered");
        }
    }
}
