/*
 * Drives `Updater` end to end against `Standin`, a local server that serves a release folder
 * written by `Release`. Each test creates an `Env` with its own state folder and a game folder
 * that does not exist yet. It then runs check, install or repair and inspects the resulting state,
 * the placed files and `launcher.log`. Some tests first change the release folder or the game
 * folder to provoke one case: dropped files, damaged or mismatching content, duplicate paths, a
 * partial download, an existing local copy, or a newer launcher. Each `Updater` is used for a
 * single `Run`, except where `LastManifest` is read after the run.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AldaRio.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// 64 KiB of bytes from a fixed seed, so every test sees the same content and can compare
        /// placed files byte for byte.
        /// </summary>
        static readonly byte[] Raw = new byte[65536];
        static UpdaterTests() { new Random(7).NextBytes(Raw); }   // does not compress: served raw

        /// <summary>
        /// Writes a release with a client exe, a 4096-character `data.bin` made of `data[0]`,
        /// `raw.bin`, and an optional HD group holding a 2048-byte file, then returns its folder.
        /// Changing `data` changes `data.bin`, which lets a later version differ.
        /// </summary>
        static string Release(string version, string data = "A")
        {
            return Standin.Release(version, "files/RFClient.exe", "MZ-stand-in-client\n", "files/RFClient_Data/data.bin", new string(data[0], 4096),
                "files/RFClient_Data/raw.bin", Raw, "groups/hd_chars/RFClient_Data/hd/chars.bin", new string('B', 2048));
        }

        /// <summary>A launcher environment with its own state and a game folder that does not exist yet.</summary>
        static Env NewEnv(string portal, params string[] more)
        {
            // Extra arguments go after `--portal`, so tests can add options such as
            // `--rfu-scan-states`.
            var dir = Launcher.Temp();
            return Env.Create(new[] { "--rfu-state", Path.Combine(dir, "state"), "--rfu-dir", Path.Combine(dir, "game"), "--portal", portal }.Concat(more).ToArray());
        }

        static string Log(Env env) { return File.ReadAllText(env.LogPath); }

        [Fact]
        public void A_check_offers_the_install_which_then_verifies_and_places_every_file()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var env = NewEnv(s.Url);
                // On a missing install, a check only makes an offer: it reports the download size
                // and a disk need of at least `data.bin` plus `raw.bin` (4096 + 65536), and
                // creates no game folder.
                var offer = new Updater(env).Run(Mode.Check, true);
                Assert.Equal(State.NotInstalled, offer.State);
                Assert.True(offer.Download > 0 && offer.Disk >= 4096 + 65536);
                Assert.False(Directory.Exists(env.GameDir));
                Assert.Equal(State.Updated, new Updater(env).Run(Mode.Install, true).State);
                Assert.True(env.Installed);
                Assert.Equal(Raw, File.ReadAllBytes(Path.Combine(env.GameDir, "RFClient_Data", "raw.bin")));
                Assert.Equal(new string('A', 4096), File.ReadAllText(Path.Combine(env.GameDir, "RFClient_Data", "data.bin")));
                // The install writes `rfclient.ini` as well as the release files.
                Assert.Contains("port = ", File.ReadAllText(Path.Combine(env.GameDir, "rfclient.ini")));
                // The HD group is left out unless it is asked for.
                Assert.False(File.Exists(Path.Combine(env.GameDir, "RFClient_Data", "hd", "chars.bin")));
                Assert.Equal(State.UpToDate, new Updater(env).Run(Mode.Check, true).State);
            }
        }

        [Fact]
        public void An_update_fetches_changed_files_and_deletes_dropped_ones()
        {
            var env = NewEnv("http://127.0.0.1:1/");
            using (var s = new Standin(Release("1.0.0"))) { env.SetPortal(s.Url); new Updater(env).Run(Mode.Install, true); }
            var next = Release("1.1.0", "C");
            // Deleting `raw.bin` from 1.1.0 makes it a dropped file that the update must remove
            // from the game folder.
            File.Delete(Path.Combine(next, "files", "RFClient_Data", "raw.bin"));
            using (var s = new Standin(next))
            {
                env.SetPortal(s.Url);
                // On an existing install, a check with these arguments applies the update itself
                // and reports `Updated`.
                var r = new Updater(env).Run(Mode.Check, true);
                Assert.Equal(State.Updated, r.State);
                Assert.Equal(L.S("updated", "1.1.0"), r.Message);
                Assert.Equal(new string('C', 4096), File.ReadAllText(Path.Combine(env.GameDir, "RFClient_Data", "data.bin")));
                Assert.False(File.Exists(Path.Combine(env.GameDir, "RFClient_Data", "raw.bin")));
                Assert.Equal("1.1.0", Updater.ReadVersion(env.GameDir));
            }
        }

        [Fact]
        public void A_repair_hashes_every_file_and_fetches_a_damaged_one_again()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var env = NewEnv(s.Url);
                new Updater(env).Run(Mode.Install, true);
                var raw = Path.Combine(env.GameDir, "RFClient_Data", "raw.bin");
                var when = File.GetLastWriteTimeUtc(raw);
                // Overwrites the first byte in place, keeping the size but breaking the content.
                using (var f = File.OpenWrite(raw)) f.WriteByte(0xFF);
                File.SetLastWriteTimeUtc(raw, when);       // the hash cache alone would not notice
                // A plain check trusts the unchanged size and time and still reports up to date.
                Assert.Equal(State.UpToDate, new Updater(env).Run(Mode.Check, true).State);
                // Repair rehashes every file, finds the damaged one and fetches it again.
                Assert.Equal(State.Updated, new Updater(env).Run(Mode.Repair, true).State);
                Assert.Equal(Raw, File.ReadAllBytes(raw));
            }
        }

        [Fact]
        public void An_install_copies_what_another_local_copy_holds_instead_of_downloading_it()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var first = NewEnv(s.Url);
                // Saving the game folder in the first state is what lets the second env find this
                // copy when it scans that state.
                first.SaveGameDir(first.GameDir);
                new Updater(first).Run(Mode.Install, true);
                var second = NewEnv(s.Url, "--rfu-scan-states", first.StateDir);
                var offer = new Updater(second).Run(Mode.Check, true);
                // The offer names the first copy's folder as the local source.
                Assert.Equal(first.GameDir, offer.LocalFrom);
                Assert.Equal(State.Updated, new Updater(second).Run(Mode.Install, true).State);
                Assert.Contains("reuse: copied ", Log(second));
                // Every blob came from the local copy, so nothing is left to download.
                Assert.Contains("to download after the local copy: 0 blobs", Log(second));
                Assert.Equal(Raw, File.ReadAllBytes(Path.Combine(second.GameDir, "RFClient_Data", "raw.bin")));
            }
        }

        [Fact]
        public void The_HD_group_is_installed_when_wanted_and_removed_on_request()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var env = NewEnv(s.Url);
                new Updater(env).Run(Mode.Install, true);
                // Asking for the HD group in the state makes the next check install it and mention
                // it in the message.
                env.SetState("hd_textures", "1");
                var u = new Updater(env);
                var r = u.Run(Mode.Check, true);
                Assert.Equal(State.Updated, r.State);
                Assert.Contains(L.S("hd_installed"), r.Message);
                var chars = Path.Combine(env.GameDir, "RFClient_Data", "hd", "chars.bin");
                Assert.Equal(2048, new FileInfo(chars).Length);
                int removed; long bytes;
                // `RemoveGroup` returns 0 on success and reports how many files it removed. The
                // emptied `hd` folder goes too.
                Assert.Equal(0, Updater.RemoveGroup(env, Updater.FindGroup(env, u.LastManifest, Env.HdGroup), out removed, out bytes));
                Assert.Equal(1, removed);
                Assert.False(Directory.Exists(Path.GetDirectoryName(chars)));
            }
        }

        [Fact]
        public void A_new_launcher_is_swapped_in_restarted_and_the_old_copy_cleaned_up()
        {
            var dir = Launcher.Temp();
            var exe = Path.Combine(dir, "bin", "AldaRio.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The test assembly doubles as the launcher exe, copied into its own `bin` folder.
            File.Copy(typeof(Program).Assembly.Location, exe);
            // The offered exe is the same bytes plus one zero byte, so the swap can be seen by
            // comparing contents.
            File.WriteAllBytes(Path.Combine(dir, "offer.exe"), File.ReadAllBytes(exe).Concat(new byte[] { 0 }).ToArray());
            using (var s = new Standin(Release("1.0.0"), "--launcher-exe", Path.Combine(dir, "offer.exe"), "--launcher-version", "9.0.0.0"))
            {
                Launcher.RunExe(exe, dir, s.Url, "--rfu-shot", Path.Combine(dir, "shot.png"));
                var deadline = DateTime.UtcNow.AddSeconds(90);
                // Polls the log for up to 90 s until two `result:` lines appear: one from the run
                // that swaps itself and one from the restarted copy.
                while (DateTime.UtcNow < deadline && File.ReadAllText(Path.Combine(dir, "launcher.log")).Split('\n').Count(l => l.Contains("result:")) < 2)
                    System.Threading.Thread.Sleep(500);
                var log = File.ReadAllText(Path.Combine(dir, "launcher.log"));
                Assert.Contains("result: SelfUpdated", log);
                Assert.Contains("restart: " + exe + " started", log);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "offer.exe")), File.ReadAllBytes(exe));
                // Gives the restarted launcher time to delete the old copy before the folder is
                // checked.
                System.Threading.Thread.Sleep(3000);
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(exe), "AldaRio.exe.old*"));
            }
        }

        [Fact]
        public void The_install_folder_rules_and_the_stored_choice()
        {
            var env = NewEnv("http://127.0.0.1:1/");
            var dir = Launcher.Temp();
            // A folder that does not exist yet is acceptable (null means no objection).
            Assert.Null(Updater.CheckFolder(Path.Combine(dir, "new")));
            Assert.Equal(L.S("folder_root"), Updater.CheckFolder(Path.GetPathRoot(dir)));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
            // A non-empty folder is refused while it holds only unrelated files…
            Assert.Equal(L.S("folder_notempty"), Updater.CheckFolder(dir));
            File.WriteAllText(Path.Combine(dir, "RFClient.exe"), "MZ");
            // …but accepted once it contains a client exe, as an existing install.
            Assert.Null(Updater.CheckFolder(dir));
            env.SaveGameDir(dir);
            Assert.Equal(dir, Ini.Read(Path.Combine(env.StateDir, "state.ini"))["install_dir"]);
            // A new env without `--rfu-dir` takes the game folder from the stored `install_dir`.
            Assert.Equal(dir, Env.Create(new[] { "--rfu-state", env.StateDir, "--portal", "http://127.0.0.1:1/" }).GameDir);
        }

        [Fact]
        public void An_existing_copy_is_found_through_another_state_and_taken_when_picked()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var first = NewEnv(s.Url);
                first.SaveGameDir(first.GameDir);
                new Updater(first).Run(Mode.Install, true);
                var second = NewEnv(s.Url, "--rfu-scan-states", first.StateDir);
                // The second env knows nothing of the copy except through the scanned state, yet
                // picks it as the best install.
                Assert.Equal(first.GameDir, Installs.Best(second).Dir);
                var picked = Installs.Choose(first.GameDir);
                Assert.True(picked.Valid);
                Assert.Equal("1.0.0", picked.Version);
                // A state folder holds no client exe, so it is rejected with that problem code.
                Assert.Equal("noexe", Installs.Choose(second.StateDir).Problem);
            }
        }

        [Fact]
        public void The_server_choice_is_kept_in_the_state_and_a_fixed_portal_overrides_it()
        {
            var dir = Launcher.Temp();
            File.WriteAllText(Path.Combine(dir, "state.ini"), "server = kz\r\n");
            var env = Env.Create(new[] { "--rfu-state", dir });
            Assert.Equal("kz", env.Region);
            // The stored region decides the portal when no `--portal` is given; "kz" maps to the
            // second entry of `RegionUrls`.
            Assert.Equal(new Uri(Env.RegionUrls[1]), env.Portal);
            env = Env.Create(new[] { "--rfu-state", dir, "--portal", "http://127.0.0.1:1/" });
            Assert.True(env.ServerFixed);
            // An explicit portal fixes the server, and the distribution URL is the portal plus
            // `dist/`.
            Assert.Equal(new Uri("http://127.0.0.1:1/dist/"), env.Dist);
        }

        [Fact]
        public void A_manifest_with_a_protected_or_doubled_path_is_refused()
        {
            // Each case pairs a path added to the release with the text the refusal must contain.
            // `DATA.bin` only differs in case from the existing `data.bin`, so it counts as a
            // duplicate.
            foreach (var bad in new[] { new[] { "files/launcher.ini", "path launcher.ini" }, new[] { "files/RFClient_Data/DATA.bin", "duplicate" } })
            {
                var release = Release("1.0.0");
                File.WriteAllText(Path.Combine(release, bad[0]), "x");
                using (var s = new Standin(release))
                {
                    var env = NewEnv(s.Url);
                    var r = new Updater(env).Run(Mode.Check, true);
                    Assert.Equal(State.ServerError, r.State);
                    Assert.Contains(bad[1], r.Message);
                    // The refusal happens during the check, before any game folder is created.
                    Assert.False(Directory.Exists(env.GameDir));
                }
            }
        }

        [Fact]
        public void A_blob_that_does_not_match_its_hash_is_refused_and_nothing_is_placed()
        {
            var release = Release("1.0.0");
            using (var s = new Standin(release))
            {
                var raw = Enumerable.Repeat((byte)1, Raw.Length).ToArray();
                File.WriteAllBytes(Path.Combine(release, "files", "RFClient_Data", "raw.bin"), raw);
                var env = NewEnv(s.Url);
                var r = new Updater(env).Run(Mode.Install, true);
                Assert.Equal(State.DownloadFailed, r.State);
                Assert.Contains("content does not match", r.Message);
                // Not even the client exe is placed, so content is verified before any file goes
                // into the game folder.
                Assert.False(File.Exists(Path.Combine(env.GameDir, "RFClient.exe")));
            }
        }

        [Fact]
        public void A_partial_download_is_resumed_where_it_stopped()
        {
            using (var s = new Standin(Release("1.0.0")))
            {
                var env = NewEnv(s.Url);
                // A partial download is stored under `_update/tmp` as the blob's SHA-256 hex plus
                // `.part`. Seeding that file with the first 40000 bytes makes the install fetch
                // only the remaining 25536 of 65536.
                var sha = Updater.Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(Raw));
                var tmp = Path.Combine(env.GameDir, "_update", "tmp");
                Directory.CreateDirectory(tmp);
                File.WriteAllBytes(Path.Combine(tmp, sha + ".part"), Raw.Take(40000).ToArray());
                Assert.Equal(State.Updated, new Updater(env).Run(Mode.Install, true).State);
                Assert.Contains("resuming at 40000 of 65536 bytes", Log(env));
                Assert.Equal(Raw, File.ReadAllBytes(Path.Combine(env.GameDir, "RFClient_Data", "raw.bin")));
            }
        }
    }
}
