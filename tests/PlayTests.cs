/*
 * Starts the game client built under stubs in each of the launcher's modes: direct to the address
 * in rfclient.ini, through the launcher's local relay ports, and over the client's own relay
 * connection with a ticket. Game publishes a release holding that client on a Standin portal and
 * installs it with Updater. It then applies, approves and signs in an account to get a token, and
 * Dispose stops the portal. The tests read RFClient.log and the launcher log for the addresses
 * each mode used. Other tests cover how relay answers are classified, which relay base address is
 * chosen, and the frame address rewriter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AldaRio.Tests
{
    public class PlayTests
    {
        /// <summary>A stand-in whose release ships the stand-in game client, and a launcher environment
        /// with that release installed and an approved account signed in.</summary>
        sealed class Game : IDisposable
        {
            public readonly Standin S;
            public readonly Env Env;
            public readonly string Token;
            /// <summary>
            /// Parses zone=N from the portal's output. If that line has not been printed yet, the
            /// match is empty and int.Parse throws.
            /// </summary>
            public int ZonePort => int.Parse(Regex.Match(S.Out.ToString(), @"zone=(\d+)").Groups[1].Value);

            /// <summary>
            /// relayClient adds the transport.json that ClientSupportsRelay is expected to find;
            /// more is passed on to the Standin process.
            /// </summary>
            public Game(bool relayClient = false, params string[] more)
            {
                var client = Path.Combine(Standin.Root(), "stubs", "RFClient", "bin", "Debug", "net48", "RFClient.exe");
                // The client bytes come from the built stub output, so that project must be built
                // before these tests run.
                var release = Standin.Release("1.0.0", "files/RFClient.exe", File.ReadAllBytes(client), "files/RFClient_Data/data.bin", "data");
                if (relayClient) Directory.CreateDirectory(Path.Combine(release, "files", "RFClient_Data", "StreamingAssets", "RfData"));
                if (relayClient) File.WriteAllText(Path.Combine(release, "files", "RFClient_Data", "StreamingAssets", "RfData", "transport.json"), "{\"relay\": 1}");
                S = new Standin(release, more);
                var dir = Launcher.Temp();
                Env = Env.Create(new[] { "--rfu-state", dir, "--rfu-dir", Path.Combine(dir, "game"), "--portal", S.Url });
                new Updater(Env).Run(Mode.Install, true);
                var pc = new PortalClient(Env);
                // The account is applied for, approved through the admin call and then signed in;
                // the token from that answer is what the relay calls present.
                PortalTests.Apply(pc, "Hank1");
                S.Decide("hank1", "approved");
                Token = MainForm.SignIn(Env, pc, "Hank1", PortalTests.Password).Str("token");
            }

            public string ClientLog => File.ReadAllText(Path.Combine(Env.GameDir, "RFClient.log"));
            public void Dispose() { S.Dispose(); }
        }

        [Fact]
        public void Direct_the_game_reaches_the_game_server_named_in_its_rfclient_ini()
        {
            using (var g = new Game())
            {
                Process game;
                // Null means the game started; the extra arguments are passed through to it.
                Assert.Null(Program.LaunchGame(g.Env, new[] { "-screen-width", "1280" }, out game));
                Assert.True(Program.GameKeepsRunning(g.Env, game));
                game.WaitForExit();
                Assert.Equal(0, game.ExitCode);
                Assert.Contains("start mode=ini target=127.0.0.1:", g.ClientLog);
                // The zone address the client reached must use the port the Standin printed.
                Assert.Contains("login ok zone=127.0.0.1:" + g.ZonePort, g.ClientLog);
                Assert.Contains("voice ok", g.ClientLog);
            }
        }

        [Fact]
        public void Through_the_web_relay_the_launcher_carries_login_zone_and_voice_with_its_own_addresses()
        {
            using (var g = new Game())
            {
                Process started = null;
                // Null means success, and the callback receives the started process.
                Assert.Null(Program.RunGameHttps(g.Env, HttpsTransport.BaseFor(g.Env, null), g.Token, new string[0], p => started = p));
                Assert.NotNull(started);
                var log = g.ClientLog;
                var launcher = File.ReadAllText(g.Env.LogPath);
                // The client must have used exactly the local login, zone and voice ports the
                // launcher logged.
                var ports = Regex.Match(launcher, @"local ports: login (\d+), zone (\d+), voice (\d+)").Groups;
                Assert.Contains("start mode=host target=127.0.0.1:" + ports[1].Value, log);
                Assert.Contains("login ok zone=127.0.0.1:" + ports[2].Value, log);
                Assert.Contains("zone ok voice=127.0.0.1:" + ports[3].Value, log);
                Assert.Contains("voice ok", log);
                // One connection each for login, zone and voice, and none failed.
                Assert.Contains("stopped (3 connections, 0 failed)", launcher);
            }
        }

        [Fact]
        public void With_its_own_relay_connection_the_game_gets_a_ticket_and_keeps_running()
        {
            using (var g = new Game(true))
            {
                Assert.True(HttpsTransport.ClientSupportsRelay(g.Env));
                var relay = HttpsTransport.BaseFor(g.Env, null);
                var ticket = HttpsTransport.GetTicket(g.Env, relay, g.Token);
                Assert.True(ticket.Ok, ticket.ToString());
                Process game;
                Assert.Null(Program.StartGameRelay(g.Env, relay, ticket.Ticket, new string[0], out game));
                game.WaitForExit();
                Assert.Contains("start mode=relay target=" + relay.AbsoluteUri, g.ClientLog);
                // The ticket is used but must never be written to the client's log.
                Assert.DoesNotContain(ticket.Ticket, g.ClientLog);
                Assert.Contains("voice ok", g.ClientLog);
            }
        }

        [Fact]
        public void The_relay_answers_are_sorted_into_refusals_and_fallbacks()
        {
            using (var g = new Game(false, "--tickets", "off"))
            {
                var relay = HttpsTransport.BaseFor(g.Env, null);
                Assert.True(HttpsTransport.Check(g.Env, relay, g.Token).Ok);
                // A well-formed but unknown token is a refusal: 401 with C9 and no fallback.
                var unknown = HttpsTransport.Check(g.Env, relay, new string('x', 43));
                Assert.Equal(401, unknown.Status);
                Assert.Equal("C9", unknown.ConnCode);
                Assert.False(unknown.Fallback);
                // The dist/ path, reached over ws, is not a relay; its 404 counts as a fallback.
                var notRelay = HttpsTransport.Check(g.Env, new Uri(g.S.Url.Replace("http:", "ws:") + "dist/"), g.Token);
                Assert.True(notRelay.Status == 404 && notRelay.Fallback);
                Assert.Equal("no_ticket", HttpsTransport.GetTicket(g.Env, relay, g.Token).Code);
                // No listener gives status 0, code C8 and a fallback.
                var none = HttpsTransport.Check(g.Env, new Uri("ws://127.0.0.1:" + Launcher.ClosedPort() + "/play/v1/"), g.Token);
                Assert.True(none.Status == 0 && none.Fallback);
                Assert.Equal("C8", none.ConnCode);
                // ConnCode here follows from Status alone.
                Assert.Equal("C10", new RelayCheck { Status = 429 }.ConnCode);
                // The game started, but not one stream opened: the player reads why.
                Assert.Equal(MainForm.ConnText(g.Env, "C9", 401), Program.RunGameHttps(g.Env, relay, new string('x', 43), new string[0], p => { }));
            }
        }

        [Fact]
        public void A_plain_relay_address_is_taken_on_loopback_only()
        {
            var env = Env.Create(new[] { "--rfu-state", Launcher.Temp(), "--portal", "http://portal.example/game/" });
            Assert.Null(HttpsTransport.BaseFor(env, null));
            Assert.Null(HttpsTransport.BaseFor(env, "ws://10.9.0.1/play/v1/"));
            Assert.Equal("wss://relay.example/play/v1/", HttpsTransport.BaseFor(env, "wss://relay.example/play/v1").AbsoluteUri);
            Assert.Equal("ws://127.0.0.1:8080/play/v1/", HttpsTransport.BaseFor(env, "ws://127.0.0.1:8080/play/v1/").AbsoluteUri);
            env.SetPortal("https://portal.example/game/");
            Assert.Equal("wss://portal.example/game/play/v1/", HttpsTransport.BaseFor(env, null).AbsoluteUri);
        }

        [Fact]
        public void The_address_rewriting_passes_its_self_test_and_gives_up_after_a_bad_length()
        {
            // SelfTest, given a log callback that does nothing, returns 0.
            Assert.Equal(0, HttpsTransport.SelfTest(s => { }));
            var f = FramePatcher.Gate(4000);
            var select = new byte[] { 11, 0, 0x15, 0x08, 0, 10, 9, 0, 1, 0x11, 0x27 };
            Assert.Equal(new byte[] { 127, 0, 0, 1, 0xA0, 0x0F }, f.Feed(select, 0, select.Length).Skip(5).ToArray());
            // After a frame whose length does not fit, the three bytes come back unchanged and
            // Desync is set; from then on even a valid frame passes through as it came.
            Assert.Equal(3, f.Feed(new byte[] { 3, 0, 1 }, 0, 3).Length);
            Assert.True(f.Desync);
            Assert.Equal(select, f.Feed(select, 0, select.Length));
        }
    }
}
