/*
 * Exercises the tunnel side of the launcher through its public helpers. It derives the game host
 * from a profile, validates profiles against the game network and the allowed endpoints, and
 * checks the byte layout of the driver configuration. It also derives a public key from stored
 * access data, maps connection codes to user texts, and checks the exit code of the elevated
 * install mode. Most tests build a profile text with `Profile`, pass it to `WgConf.Parse` and feed
 * the result to the code under test, so a parse failure surfaces before anything else runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AldaRio.Tests
{
    public class TunnelTests
    {
        /// <summary>
        /// The only endpoint every `WgConf.Parse` call here allows; any other endpoint in a profile
        /// must be refused.
        /// </summary>
        static readonly string[] Endpoints = { TunnelConfig.DefaultEndpoint };

        /// <summary>
        /// A 32-byte key whose first byte is `b`, so a test can find where the key landed in the
        /// driver buffer by that byte: 1 for the private key, 2 for the peer key.
        /// </summary>
        static string Key(byte b) { var k = new byte[32]; k[0] = b; return Convert.ToBase64String(k); }

        /// <summary>
        /// Builds profile text with `\n` line endings and one peer, with keepalive fixed at 25;
        /// each argument lets a test break one rule at a time.
        /// </summary>
        static string Profile(string address, string allowed = "10.9.0.0/24", string endpoint = TunnelConfig.DefaultEndpoint, string peerKey = null)
        {
            return "[Interface]\nPrivateKey = " + Key(1) + "\nAddress = " + address + "\n[Peer]\nPublicKey = " + (peerKey ?? Key(2))
                + "\nEndpoint = " + endpoint + "\nAllowedIPs = " + allowed + "\nPersistentKeepalive = 25\n";
        }

        [Fact]
        public void The_game_host_is_host_one_of_the_profiles_network()
        {
            Assert.Equal("10.9.3.1", TunnelConfig.GameHostFor(Profile("10.9.3.57/32")));
            Assert.Equal("10.9.0.1", TunnelConfig.GameHostFor("not a profile"));
        }

        [Fact]
        public void A_profile_is_accepted_only_inside_the_game_network_and_towards_the_game_server()
        {
            // Converting to `\r\n` checks that Windows line endings parse the same as `\n`.
            var c = WgConf.Parse(Profile("10.9.0.57/32").Replace("\n", "\r\n"), Endpoints, false);
            Assert.Equal("10.9.0.57", c.AddressText);
            Assert.Equal(25, c.Keepalive);
            Assert.Throws<FormatException>(() => WgConf.Parse(Profile("10.9.1.57/32"), Endpoints, false));
            Assert.Throws<FormatException>(() => WgConf.Parse(Profile("10.9.0.1/32"), Endpoints, false));
            Assert.Throws<FormatException>(() => WgConf.Parse(Profile("10.9.0.57/32", "10.9.0.0/16"), Endpoints, false));
            Assert.Throws<FormatException>(() => WgConf.Parse(Profile("10.9.0.57/32", endpoint: "198.51.100.7:51821"), Endpoints, false));
            Assert.Throws<FormatException>(() => WgConf.Parse(Profile("10.9.0.57/32", peerKey: Convert.ToBase64String(new byte[31])), Endpoints, false));
        }

        [Fact]
        public void The_driver_configuration_has_the_native_layout()
        {
            // Two comma-separated AllowedIPs give two entries. The size is an 80-byte interface
            // block, a 136-byte peer block, then 24 bytes per allowed IP: 80 + 136 + 48 = 264.
            var b = WgNative.BuildConfig(WgConf.Parse(Profile("10.9.0.57/32", "10.9.0.0/24, 10.9.0.1/32"), Endpoints, false), 0);
            Assert.Equal(80 + 136 + 2 * 24, b.Length);
            Assert.Equal(2 | 8, BitConverter.ToInt32(b, 0));                  // private key, replace peers, no listen port
            Assert.Equal(1, b[6]);                                             // the private key at 6
            Assert.Equal(1, BitConverter.ToInt32(b, 72));                      // one peer
            Assert.Equal(1 | 4 | 8 | 32, BitConverter.ToInt32(b, 80));         // public key, keepalive, endpoint, replace allowed IPs
            Assert.Equal(2, b[88]);                                            // the peer's public key at 80 + 8
            // Peer offsets are relative to 80: keepalive at 80 + 72 = 152, endpoint at 80 + 76 =
            // 156.
            Assert.Equal(25, BitConverter.ToUInt16(b, 152));
            // 0xCA6D is 202 × 256 + 109 = 51821.
            Assert.Equal(new byte[] { 2, 0, 0xCA, 0x6D, 203, 0, 113, 10 }, b.Skip(156).Take(8).ToArray()); // AF_INET, port 51821 big-endian, address
            // The allowed-IP count sits at peer offset 128, which is byte 208.
            Assert.Equal(2, BitConverter.ToInt32(b, 208));
            Assert.Equal(new byte[] { 10, 9, 0, 1 }, b.Skip(240).Take(4).ToArray());
            Assert.Equal(2, BitConverter.ToUInt16(b, 240 + 16));
            Assert.Equal(32, b[240 + 18]);
        }

        [Fact]
        public void The_public_key_of_stored_access_data_follows_RFC_7748()
        {
            // Turns a 64-digit hex string into base64 of its 32 bytes, the form the conf files
            // use.
            Func<string, string> b64 = hex => Convert.ToBase64String(Enumerable.Range(0, 32).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            // Only a PrivateKey line is needed; `ConfKey` reads the key from that line alone, as
            // the headerless input below also shows.
            Func<string, string> conf = hex => "[Interface]\r\nPrivateKey = " + b64(hex) + "\r\n";
            // Each pair is a private key and the public key it must yield.
            Assert.Equal(b64("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"),
                MainForm.ConfKey(conf("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a")));
            Assert.Equal(b64("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"),
                MainForm.ConfKey(conf("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb")));
            // A key that decodes to 31 bytes, or text that is not base64, gives null instead of an
            // exception.
            Assert.Null(MainForm.ConfKey("PrivateKey = " + Convert.ToBase64String(new byte[31])));
            Assert.Null(MainForm.ConfKey("PrivateKey = not base64!"));
        }

        [Fact]
        public void Connection_codes_map_to_their_texts_and_the_log()
        {
            var env = Env.Create(Launcher.Args(Launcher.Temp(), "http://127.0.0.1:1/"));
            var dll = Updater.ComponentDir(env);
            var svc = TunnelConfig.InstallDir;
            // Every text ends with a newline and the log line; the helper asserts that tail and
            // returns the text without it.
            Func<string, int, string> text = (code, native) =>
            {
                var t = MainForm.ConnText(env, code, native);
                Assert.EndsWith("\n" + L.S("conn_log", env.LogPath), t);
                return t.Substring(0, t.LastIndexOf('\n'));
            };
            Assert.Equal(L.S("conn_e_download", "C1"), text("C1", 0));
            Assert.Equal(L.S("conn_e_blocked", "C2", dll), text("C2", 0));
            // `native` feeds into the text only for some codes: C3 shows it, and for C4 it picks
            // the text. With 6 the antivirus text names both folders; with 9 a plain install
            // failure is reported. The HTTP-like 403 and 503 for C9 and C10 do not appear in the
            // text.
            Assert.Equal(L.S("conn_e_elevate", "C3", 5), text("C3", 5));
            Assert.Equal(L.S("conn_e_install_av", "C4-6", dll, svc), text("C4-6", 6));
            Assert.Equal(L.S("conn_install_failed", "C4-9"), text("C4-9", 9));
            Assert.Equal(L.S("conn_e_service", "C5", svc), text("C5", 0));
            Assert.Equal(L.S("conn_e_noanswer", "C6"), text("C6", 0));
            Assert.Equal(L.S("conn_e_pipe", "C7"), text("C7", 0));
            Assert.Equal(L.S("conn_e_unreachable", "C8"), text("C8", 0));
            Assert.Equal(L.S("conn_e_refused", "C9"), text("C9", 403));
            Assert.Equal(L.S("conn_e_busy", "C10"), text("C10", 503));
            // A code with no text of its own falls back to the generic failure text.
            Assert.Equal(L.S("conn_failed", "E3"), text("E3", 0));
        }

        [Fact]
        public void The_elevated_install_answers_with_the_installers_code()
        {
            var dir = Launcher.Temp();
            // `--rfu-state` points at the temp folder, so the child process writes `launcher.log`
            // there for the assertion after it.
            var args = new[] { "--install-service", "--for-sid", "not-a-sid", "--dll", Path.Combine(dir, "wireguard.dll"), "--rfu-state", dir };
            // Runs the test assembly's own entry point as a separate process, so the install mode
            // goes through argument parsing and exit codes as it would in a real run.
            using (var p = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, Program.Join(args)) { UseShellExecute = false }))
            {
                // Allows a minute for the child to exit; a hang fails here instead of blocking the
                // run.
                Assert.True(p.WaitForExit(60000));
                // Refused before anything is copied: not elevated (2), or elevated with a user id that is no SID (9).
                Assert.Equal(TunnelInstaller.IsElevated() ? 9 : 2, p.ExitCode);
            }
            // The log line must match the exit code chosen above.
            Assert.Contains(TunnelInstaller.IsElevated() ? "install: bad user id" : "install: not elevated", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        }
    }
}
