/*
 * Drives PortalClient against a Standin portal through an account's life. The steps are the login
 * check, challenge and application, status while pending, approval by the admin call, sign-in that
 * stores the launcher token and tunnel configuration, and the launcher status and connect calls.
 * Apply is shared with PlayTests: it solves the proof-of-work challenge and waits past the minimum
 * fill time before sending, as the registration page does. Other tests check that a short proof of
 * work is refused, that feedback is stored with its files, and that the feedback window names a
 * missing screenshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AldaRio.Tests
{
    public class PortalTests
    {
        /// <summary>
        /// Shared by every test that applies; RulesTests shows this password breaks no rule.
        /// </summary>
        internal const string Password = "Tr0ub4dor&3";

        static Env NewEnv(string portal)
        {
            var dir = Launcher.Temp();
            return Env.Create(new[] { "--rfu-state", dir, "--rfu-dir", Path.Combine(dir, "game"), "--portal", portal });
        }

        /// <summary>
        /// The client file is just the text MZ, which is enough for tests that never start the
        /// game.
        /// </summary>
        static Standin Portal() { return new Standin(Standin.Release("1.0.0", "files/RFClient.exe", "MZ")); }

        /// <summary>Applies as the registration page does: a solved challenge, sent after the minimum fill time.</summary>
        internal static ApiResult Apply(PortalClient pc, string login, Func<string, string> nonceFor = null)
        {
            var ch = pc.Challenge();
            // nonceFor lets a test send its own nonce; by default the challenge is solved at the
            // number of bits the portal asks for.
            var nonce = (nonceFor ?? (c => PortalClient.Solve(c, int.Parse(ch.Str("bits")))))(ch.Str("challenge"));
            // Waits minFillSeconds plus one second; with Standin's --min-fill 1, that makes two
            // seconds per application.
            Thread.Sleep((int.Parse(ch.Str("minFillSeconds")) + 1) * 1000);
            return pc.Apply(new Dictionary<string, object>
            {
                { "login", login }, { "password", Password }, { "password2", Password }, { "email", login + "@mail.example" }, { "discord", "" },
                { "race", "cora" }, { "heard", "" }, { "lang", "en" }, { "agree", true }, { "website", "" }, { "challenge", ch.Str("challenge") }, { "nonce", nonce }
            });
        }

        [Fact]
        public void An_application_is_stored_approved_signed_in_and_hands_out_access_data()
        {
            using (var s = Portal())
            {
                var env = NewEnv(s.Url);
                var pc = new PortalClient(env);
                Assert.Equal("True", pc.LoginCheck("Carol1").Str("ok"));
                var applied = Apply(pc, "Carol1");
                Assert.True(applied.Ok, applied.Code);
                // The taken check ignores case: carol1 matches Carol1.
                Assert.Equal("login_taken", pc.LoginCheck("carol1").Str("code"));
                Assert.True(Secret.Save(env, "status_token", applied.Str("token")));
                Assert.Equal("pending", pc.Status(Secret.Load(env, "status_token")).Str("state"));
                // Before approval, the application token gets no tunnel configuration.
                Assert.Equal("no_vpn", pc.Vpn(applied.Str("token")).Code);

                s.Decide("carol1", "approved");
                // A login with surrounding spaces still signs in.
                var signIn = MainForm.SignIn(env, pc, " Carol1 ", Password);
                Assert.True(signIn.Ok && signIn.Stored);
                // Sign-in replaces the status token with vpn_conf and launcher_token.
                Assert.Null(Secret.Load(env, "status_token"));
                var conf = Secret.Load(env, "vpn_conf");
                Assert.NotNull(WgConf.Parse(conf, new[] { TunnelConfig.DefaultEndpoint }, false));
                var status = pc.LauncherStatus(Secret.Load(env, "launcher_token"));
                Assert.Equal("approved", status.Str("state"));
                // The key the portal reports matches the one taken from the stored configuration.
                Assert.Equal(MainForm.ConfKey(conf), (string)status.Obj("vpn")["key"]);
                Assert.Equal(conf, pc.LauncherConnect(Secret.Load(env, "launcher_token")).Str("conf"));
                Assert.Equal("bad_login", MainForm.SignIn(env, pc, "Carol1", "wrong!pw1").Code);
                // A token of the right length that the portal does not know is answered with
                // bad_token.
                Assert.Equal("bad_token", pc.LauncherStatus(new string('x', 43)).Code);
            }
        }

        [Fact]
        public void A_proof_of_work_that_falls_short_is_refused()
        {
            using (var s = Portal())
            {
                var pc = new PortalClient(NewEnv(s.Url));
                // The first nonce whose hash does not reach the bits asked for.
                var r = Apply(pc, "Dave1", c => Enumerable.Range(0, 1000).Select(n => n.ToString())
                    .First(n => System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.ASCII.GetBytes(c + ":" + n))[0] != 0));
                Assert.Equal(400, r.Status);
                Assert.Equal("challenge_invalid", r.Code);
                // The refusal names the field that caused it, so the form can mark it.
                Assert.Equal("challenge", r.Field);
            }
        }

        [Fact]
        public void Feedback_is_sent_with_its_screenshot_and_log_and_gets_a_number()
        {
            using (var s = Portal())
            {
                var env = NewEnv(s.Url);
                var pc = new PortalClient(env);
                Apply(pc, "Erin1");
                s.Decide("erin1", "approved");
                MainForm.SignIn(env, pc, "Erin1", Password);
                // A PNG signature followed by two bytes.
                var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 1, 2 };
                // The screenshot path contains a space, and the where field is null; both must
                // still upload.
                var r = pc.Feedback(new[]
                {
                    new KeyValuePair<string, string>("token", Secret.Load(env, "launcher_token")),
                    new KeyValuePair<string, string>("category", "bug"), new KeyValuePair<string, string>("title", "Grey button"),
                    new KeyValuePair<string, string>("text", "Play stays grey."), new KeyValuePair<string, string>("where", null)
                }, new[] { Tuple.Create("screenshot", "/tmp/a b.png", png), Tuple.Create("log", "Player.log", new byte[] { 65, 66 }) });
                Assert.True(r.Ok, r.Code);
                // The first feedback gets number 1 and is stored under feedback/1. The screenshot
                // is renamed screenshot-1.png, and the log keeps its name.
                Assert.Equal("1", r.Str("id"));
                var saved = Path.Combine(s.Data, "feedback", "1");
                Assert.Equal(png, File.ReadAllBytes(Path.Combine(saved, "screenshot-1.png")));
                Assert.Equal("AB", File.ReadAllText(Path.Combine(saved, "Player.log")));
                Assert.Contains("Grey button", File.ReadAllText(Path.Combine(saved, "fields.json")));

                // A screenshot that is gone when Send is pressed is named in the window; nothing is sent.
                using (var f = new FeedbackForm(env, pc, "1.0.0"))
                {
                    f.Show();
                    // Every text box is filled, so only the missing file can stop the send.
                    foreach (var t in f.Controls.OfType<TextBox>()) t.Text = "Gone";
                    f.Controls.OfType<ListBox>().Single().Items.Add(Path.Combine(s.Data, "gone.png"));
                    // The button is found by its localized caption.
                    f.Controls.OfType<Button>().Single(b => b.Text == L.P("fb.submit")).PerformClick();
                    Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == L.S("fb_badfile", "gone.png"));
                    // No folder 2 means nothing reached the portal.
                    Assert.False(Directory.Exists(Path.Combine(s.Data, "feedback", "2")));
                }
            }
        }
    }
}
