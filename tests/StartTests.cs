/*
 * Runs the launcher's own executable against a portal port nothing listens on. It checks that the
 * launcher ends as Offline and paints real controls into its screenshot. It also checks that a
 * saved secret is stored unreadably, is read by a new launcher process, and that a damaged secret
 * gives null with a reason.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace AldaRio.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_launcher_starts_paints_its_window_and_ends_by_itself()
        {
            var dir = Launcher.Temp();
            var png = Path.Combine(dir, "shot.png");
            // No listener at the portal address, so the launcher must end as Offline.
            var log = Launcher.Run(dir, "http://127.0.0.1:" + Launcher.ClosedPort() + "/", "--rfu-shot", png);
            Assert.Contains("result: Offline", log);
            using (var b = new Bitmap(png))
            {
                // The controls are painted, not only the form's background.
                var colours = Enumerable.Range(0, b.Width / 4).SelectMany(x => Enumerable.Range(0, b.Height / 4).Select(y => b.GetPixel(x * 4, y * 4))).Distinct().Count();
                Assert.True(b.Width > 600 && colours > 10, b.Width + " px, " + colours + " colours");
            }
        }

        [Fact]
        public void A_secret_outlives_the_process_and_a_damaged_one_reports_why()
        {
            var dir = Launcher.Temp();
            var env = Env.Create(Launcher.Args(dir, "http://127.0.0.1:" + Launcher.ClosedPort() + "/"));
            Assert.True(Secret.Save(env, "status_token", new string('A', 43)));
            // The token must not appear as plain text in the stored file.
            Assert.DoesNotContain(new string('A', 43), File.ReadAllText(Directory.GetFiles(dir, "status_token*").Single()));
            // A new launcher opens the status page with the stored token and asks the portal for it.
            var log = Launcher.Run(dir, env.Portal.ToString(), "--rfu-tab", "2", "--rfu-shot", Path.Combine(dir, "status.png"));
            Assert.Contains("portal api/status:", log);

            // Overwriting the file with four bytes makes Load give null and LastReadError start
            // with dpapi.
            File.WriteAllBytes(Directory.GetFiles(dir, "status_token*").Single(), new byte[] { 1, 2, 3, 4 });
            Assert.Null(Secret.Load(env, "status_token"));
            Assert.StartsWith("dpapi ", Secret.LastReadError);
        }
    }
}
