using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace AldaRio
{
    // Console self-test of the WireGuard path.
    public static class VpnSelfTest
    {
        public static int Run(Action<string> log)
        {
            if (!TunnelInstaller.IsElevated()) { log("selftest: needs an elevated prompt"); return 2; }
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard.dll");
            string sig = TunnelInstaller.CheckSignature(dll);
            if (sig != null) { log("selftest: wireguard.dll " + sig); return 3; }
            var wg = WgNative.Load(dll);
            var keyA = NewKey(); var keyB = NewKey();
            // A is a client of server B on a /24: traffic to that range
            // must go up the tunnel, not out any physical adapter.
            string confA =
                $"[Interface]\nPrivateKey = {Convert.ToBase64String(keyA)}\nAddress = 10.99.0.2/32\n" +
                $"[Peer]\nPublicKey = {Pub(keyB)}\nEndpoint = 127.0.0.1:51999\n" +
                "AllowedIPs = 10.99.0.0/24\nPersistentKeepalive = 5\n";
            string confB =
                $"[Interface]\nPrivateKey = {Convert.ToBase64String(keyB)}\nAddress = 10.99.0.1/32\n" +
                $"[Peer]\nPublicKey = {Pub(keyA)}\nEndpoint = 127.0.0.1:51998\n" +
                "AllowedIPs = 10.99.0.2/32\n";
            using (var a = new Tunnel(wg))
            using (var b = new Tunnel(wg))
            {
                // B is brought up first on port 51999, the endpoint that A's config names. A then
                // takes 51998, the endpoint that B's config names for A.
                b.Up(WgConf.Parse(confB, null, true), "AldaRioTestB", new Guid("5f1d3a4e-8b2c-4c7e-9a61-2f0e7c3b9d4b"), 32, 51999);
                a.Up(WgConf.Parse(confA, null, true), "AldaRioTestA", new Guid("5f1d3a4e-8b2c-4c7e-9a61-2f0e7c3b9d4a"), 24, 51998);
                log("selftest: adapters up, driver " + wg.DriverVersion().ToString("x"));
                // poke the tunnel with a send into the tunnel's range, then read the stats
                long hs = -1; long rx = 0, tx = 0;
                // Polls up to 20 times at 500 ms intervals, about ten seconds in all, and stops
                // once Stats reports a handshake age of zero or more.
                for (int i = 0; i < 20 && hs < 0; i++)
                {
                    try { using (var udp = new UdpClient()) udp.Send(new byte[] { 1 }, 1, "10.99.0.3", 9); } catch { }
                    Thread.Sleep(500);
                    a.Stats(out hs, out rx, out tx);
                }
                log($"selftest: handshake {(hs >= 0 ? hs + " s ago" : "NONE")}, rx {rx}, tx {tx}");
                return hs >= 0 ? 0 : 1;
            }
        }
        private static byte[] NewKey()
        {
            var k = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(k);
            // This is the same clamping Curve25519.PublicKey applies to its copy, so the private
            // key in the config matches the scalar used to derive its public key.
            k[0] &= 248; k[31] &= 127; k[31] |= 64;
            return k;
        }
        private static string Pub(byte[] priv) { return Convert.ToBase64String(Curve25519.PublicKey(priv)); }
    }
}
