/*
 * Runs an elevated end-to-end check of the tunnel stack. It verifies the wireguard.dll signature,
 * generates two key pairs and builds two configs whose peers point at each other over 127.0.0.1.
 * It then brings both tunnels up and sends throwaway UDP traffic until tunnel A reports a
 * handshake. Public keys come from a big-integer Montgomery ladder in Curve25519. Run returns 0
 * when a handshake is seen, 1 when none is seen, 2 when not elevated and 3 when the signature is
 * rejected.
 */
using System;
using System.Linq;
using System.Threading;

namespace AldaRio
{
    // Headless acceptance test: two local adapters on distinct ports,
    // cryptokey-route them straight at each other over Windows loopback,
    // and verify a real WireGuard handshake completes. Run it as admin.
    public static class VpnSelfTest
    {
        public static int Run(Action<string> log)
        {
            if (!TunnelInstaller.IsElevated())
            {
                log("selftest: needs an elevated prompt");
                return 2;
            }

            string dllPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard.dll");
            string sigError = TunnelInstaller.CheckSignature(dllPath);
            if (sigError != null)
            {
                log("selftest: wireguard.dll " + sigError);
                return 3;
            }

            WgNative api = WgNative.Load(dllPath);

            byte[] privA = NewKey(), privB = NewKey();
            string confA =
                "[Interface]\nPrivateKey = " + Convert.ToBase64String(privA) + "\nAddress = 10.99.0.2/32\n" +
                "[Peer]\nPublicKey = " + Pub(privB) + "\nEndpoint = 127.0.0.1:51999\nAllowedIPs = 10.99.0.0/24\nPersistentKeepalive = 5\n";
            // B accepts only A's address and sends to A's port 51998; the last arguments to Up
            // below match these Endpoint ports.
            string confB =
                "[Interface]\nPrivateKey = " + Convert.ToBase64String(privB) + "\nAddress = 10.99.0.1/32\n" +
                "[Peer]\nPublicKey = " + Pub(privA) + "\nEndpoint = 127.0.0.1:51998\nAllowedIPs = 10.99.0.2/32\n";

            using (var tunA = new Tunnel(api))
            using (var tunB = new Tunnel(api))
            {
                // B comes up first so its port is already open when A starts sending; 32 and 24
                // match each side's AllowedIPs prefix.
                tunB.Up(WgConf.Parse(confB, null, true), "AldaRioTestB", new Guid("5f1d3a4e-8b2c-4c7e-9a61-2f0e7c3b9d4b"), 32, 51999);
                tunA.Up(WgConf.Parse(confA, null, true), "AldaRioTestA", new Guid("5f1d3a4e-8b2c-4c7e-9a61-2f0e7c3b9d4a"), 24, 51998);
                log("selftest: adapters up, driver " + api.DriverVersion().ToString("x"));

                long last = -1; long rx = 0, tx = 0;
                // Polls at most 20 times at 500 ms, about 10 s in all, and stops once Stats
                // reports a non-negative handshake age.
                for (int i = 0; i < 20 && last < 0; i++)
                {
                    try
                    {
                        using (var ping = new System.Net.Sockets.UdpClient())
                            ping.Send(new byte[] { 1 }, 1, "10.99.0.3", 9);
                    }
                    catch { }
                    Thread.Sleep(500);
                    tunA.Stats(out last, out rx, out tx);
                }
                log(string.Format("selftest: handshake {0}, rx {1}, tx {2}",
                    last >= 0 ? last + " s ago" : "NONE", rx, tx));
                return last >= 0 ? 0 : 1;
            }
        }

        private static byte[] NewKey()
        {
            byte[] k = new byte[32];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(k);
            // Clamps the scalar by clearing the low three bits and bit 255 and setting bit 254;
            // Pub clamps again, so the public key matches this stored key.
            k[0] &= 248; k[31] &= 127; k[31] |= 64;
            return k;
        }
        private static string Pub(byte[] priv)
        {
            return Convert.ToBase64String(Curve25519.PublicKey(priv));
        }
    }

    // X25519 scalar base mult. Clamped scalar times the standard base point gives the
    // public key.
    public static class Curve25519
    {
        static readonly System.Numerics.BigInteger P = System.Numerics.BigInteger.Pow(2, 255) - 19;
        public static byte[] PublicKey(byte[] k)
        {
            byte[] kk = (byte[])k.Clone();
            kk[0] &= 248; kk[31] &= 127; kk[31] |= 64;

            // The bytes are read little-endian, and the appended zero byte keeps the value
            // positive.
            System.Numerics.BigInteger scalar = new System.Numerics.BigInteger(kk.Concat(new byte[] { 0 }).ToArray());
            System.Numerics.BigInteger x_1 = 9, x_2 = 1, z_2 = 0, x_3 = 9, z_3 = 1;
            byte swap = 0;
            System.Numerics.BigInteger a24 = 121665;
            // The ladder starts at bit 254 because clamping cleared bit 255; swap holds the
            // previous bit, so the pair is exchanged only when consecutive bits differ.
            for (int t = 254; t >= 0; t--)
            {
                byte k_t = (byte)((scalar >> t) & 1);
                swap ^= k_t;
                if (swap == 1) { var tmp = x_2; x_2 = x_3; x_3 = tmp; tmp = z_2; z_2 = z_3; z_3 = tmp; }
                swap = k_t;

                var A = (x_2 + z_2) % P;
                var AA = A * A % P;
                // C# % keeps the dividend's sign, so differences add P and reduce again to stay
                // within 0..P-1.
                var B = ((x_2 - z_2) % P + P) % P;
                var BB = B * B % P;
                var E = ((AA - BB) % P + P) % P;
                var C = (x_3 + z_3) % P;
                var D = ((x_3 - z_3) % P + P) % P;
                System.Numerics.BigInteger DA = D * A % P, CB = C * B % P;
                x_3 = System.Numerics.BigInteger.Pow((DA + CB) % P, 2) % P;
                z_3 = x_1 * System.Numerics.BigInteger.Pow(((DA - CB) % P + P) % P, 2) % P;
                x_2 = AA * BB % P;
                z_2 = E * ((AA + a24 * E) % P) % P;
            }
            if (swap == 1) { x_2 = x_3; z_2 = z_3; }

            // Converts projective x_2/z_2 to affine form, inverting z_2 as z_2^(P-2) mod P.
            var r = x_2 * System.Numerics.BigInteger.ModPow(z_2, P - 2, P) % P;
            var o = r.ToByteArray();
            byte[] out32 = new byte[32];
            // ToByteArray is little-endian and drops high zero bytes, so short results are
            // zero-padded; Min(32) trims a trailing sign byte.
            Array.Copy(o, out32, Math.Min(32, o.Length));
            return out32;
        }
    }
}
