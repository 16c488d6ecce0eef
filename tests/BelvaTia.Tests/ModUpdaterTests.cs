/*
 * Drives ModUpdater and LauncherSelfUpdate against a local HTTPS site. A manifest starts with
 * SCMOD1 and lists tab-separated path, SHA-256 and URL lines, plus an optional #LAUNCHER line with
 * a version, hash and URL for the launcher itself. The tests check that files are installed,
 * recorded and restored, that faulty manifests change nothing, and that mirrors fail over. They
 * also check that the launcher replaces its own exe only after a hash match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace BelvaTia.Tests
{
    // CHECK FOR UPDATES: the mod manifest, the mirrors and the launcher's own update.
    public class ModUpdaterTests
    {
        public ModUpdaterTests()
        {
            Scratch.Reset();
        }

        /// <summary>
        /// Builds one manifest line: for example "files.list", a 64-character uppercase hash and
        /// the site URL, joined by tabs.
        /// </summary>
        static string Entry(string path, byte[] data, string url)
        {
            return path + "\t" + Scratch.Sha256(data) + "\t" + url;
        }

        [Fact]
        public void AnUpdateAddsAndReplacesFilesAndRestoreUndoesIt()
        {
            string root = Scratch.CopyGame();
            string script = Scratch.LoginScript(root), original = File.ReadAllText(script);
            string added = Path.Combine(root, "data", "mods", "added.txt");
            using (HttpsSite site = new HttpsSite())
            {
                site.Put("added.txt", "a new mod file");
                site.Put("loginwnd.lua", "-- a modded script");
                // CRLF endings, a forward-slash path and a backslash path all have to parse. The
                // #LAUNCHER line names an older version and is not counted among the two installed
                // files.
                site.Put("manifest.txt", "SCMOD1\r\n#LAUNCHER\t0.1\t" + new string('0', 64) + "\t" + site.Url("old.exe") + "\r\n"
                    + Entry("data/mods/added.txt", site.Files["added.txt"], site.Url("added.txt")) + "\r\n"
                    + Entry(@"data\ui\scripts\windows\loginwnd.lua", site.Files["loginwnd.lua"], site.Url("loginwnd.lua")) + "\r\n");
                LauncherSettings.Set("ModManifestUrl", site.Url("manifest.txt"));

                Assert.Equal("FILES INSTALLED: 2", ModUpdater.ApplyConfigured(root));
                Assert.Equal("a new mod file", File.ReadAllText(added));
                Assert.Equal("-- a modded script", File.ReadAllText(script));
                string state = ModUpdater.StateRoot();
                // A new file is recorded by its backslash path in mod-added.txt, while a replaced
                // file has its previous content kept under both mod-originals and mod-backups.
                Assert.Equal(new[] { @"data\mods\added.txt" }, File.ReadAllLines(Path.Combine(state, "mod-added.txt")));
                Assert.Equal(original, File.ReadAllText(Directory.GetFiles(Path.Combine(state, "mod-originals"), "loginwnd.lua", SearchOption.AllDirectories).Single()));
                Assert.Equal(original, File.ReadAllText(Directory.GetFiles(Path.Combine(state, "mod-backups"), "loginwnd.lua", SearchOption.AllDirectories).Single()));

                // A second run with the same manifest finds every hash matching and writes
                // nothing.
                Assert.Equal("MODS ARE UP TO DATE", ModUpdater.ApplyConfigured(root));
            }
            // Restore runs after the site is gone, so it works from the saved state alone: it
            // deletes the added file and puts back the original script, counting 2.
            Assert.Equal(2, ModUpdater.RestoreOriginals(root));
            Assert.Equal(original, File.ReadAllText(script));
            Assert.False(File.Exists(added));
        }

        [Theory]
        [InlineData("not SCMOD1")]
        [InlineData("wrong SHA-256")]
        [InlineData("path with ..")]
        public void ABadManifestIsRefusedAndTheGameStaysAsItWas(string fault)
        {
            string root = Scratch.CopyGame();
            string list = Path.Combine(root, "files.list"), original = File.ReadAllText(list);
            using (HttpsSite site = new HttpsSite())
            {
                site.Put("files.list", "modded");
                // Each fault spoils one thing: the header, the hash (taken from other bytes), or a
                // path that climbs out of the game folder.
                byte[] hashed = fault == "wrong SHA-256" ? Encoding.UTF8.GetBytes("something else") : site.Files["files.list"];
                site.Put("manifest.txt", (fault == "not SCMOD1" ? "SCMOD2\n" : "SCMOD1\n")
                    + Entry(fault == "path with .." ? "../files.list" : "files.list", hashed, site.Url("files.list")) + "\n");
                LauncherSettings.Set("ModManifestUrl", site.Url("manifest.txt"));

                Assert.Throws<InvalidDataException>(() => ModUpdater.ApplyConfigured(root));
            }
            Assert.Equal(original, File.ReadAllText(list));
            // Besides the unchanged file, neither a file above the game folder nor a leftover
            // .scupdate.tmp may exist.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root), "files.list")));
            Assert.False(File.Exists(list + ".scupdate.tmp"));
        }

        [Fact]
        public void AnUnreachableMirrorFallsThroughAndTheOneThatAnsweredIsTriedFirst()
        {
            string root = Scratch.CopyGame();
            const string unreachable = "https://127.0.0.1:1/manifest.txt";
            using (HttpsSite site = new HttpsSite())
            {
                site.Put("manifest.txt", "SCMOD1\n");
                // Mirrors are separated by " | " here and by a tab later. The first mirror refuses
                // connections, so the second answers, and Sources then lists the one that answered
                // first.
                LauncherSettings.Set("ModManifestUrl", unreachable + " | " + site.Url("manifest.txt"));

                Assert.Equal("MODS ARE UP TO DATE", ModUpdater.ApplyConfigured(root));
                Assert.Equal(new[] { site.Url("manifest.txt"), unreachable }, ModUpdater.Sources());
            }
            LauncherSettings.Set("ModManifestUrl", unreachable + "\thttps://127.0.0.1:2/manifest.txt");
            // With no mirror answering, the failure is a ModNetworkException rather than an
            // InvalidDataException.
            Assert.Throws<ModNetworkException>(() => ModUpdater.ApplyConfigured(root));
        }

        [Fact]
        public void OnlyANewerLauncherLineOffersAReleaseAndAMalformedOneThrows()
        {
            string sha = new string('A', 64);
            using (HttpsSite site = new HttpsSite())
            {
                LauncherSettings.Set("ModManifestUrl", site.Url("manifest.txt"));
                site.Put("manifest.txt", "SCMOD1\n#LAUNCHER\t99.1\t" + sha + "\t" + site.Url("new.exe") + "\n");
                LauncherRelease release = LauncherSelfUpdate.FindNewer();
                // "99.1" comes back as 99.1.0.0. The 0.9 line is older than the running build and
                // gives null, and a plain http URL is refused as bad data.
                Assert.Equal(new Version(99, 1, 0, 0), release.Version);
                Assert.Equal(sha, release.Sha256);
                Assert.Equal(site.Url("new.exe"), release.Url.AbsoluteUri);

                site.Put("manifest.txt", "SCMOD1\n#LAUNCHER\t0.9\t" + sha + "\t" + site.Url("new.exe") + "\n");
                Assert.Null(LauncherSelfUpdate.FindNewer());

                site.Put("manifest.txt", "SCMOD1\n#LAUNCHER\t99.1\t" + sha + "\thttp://127.0.0.1/new.exe\n");
                Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.FindNewer());
            }
        }

        [Fact]
        public void TheSelfUpdateReplacesTheLauncherOnlyAfterTheHashCheckAndTheOldFileGoesAtStart()
        {
            string exe = LauncherSelfUpdate.ExePath;
            string old = Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".old.exe");
            byte[] build = File.ReadAllBytes(exe);
            using (HttpsSite site = new HttpsSite())
            {
                site.Files["SC-Launcher.exe"] = build;
                // The running exe is served back with a wrong hash first, so the refusal must
                // leave neither the .old.exe nor the download temp file.
                LauncherRelease release = new LauncherRelease { Version = new Version(99, 0, 0, 0), Sha256 = new string('0', 64), Url = new Uri(site.Url("SC-Launcher.exe")) };
                Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.Install(release));
                Assert.False(File.Exists(old));
                Assert.False(File.Exists(exe + ".download.tmp"));

                release.Sha256 = Scratch.Sha256(build);
                LauncherSelfUpdate.Install(release);
            }
            // With the matching hash, the exe is rewritten with the same bytes and the previous
            // one is moved aside as .old.exe. CleanupOld removes it, and the loop allows up to 10
            // seconds for that.
            Assert.Equal(build, File.ReadAllBytes(exe));
            Assert.True(File.Exists(old));
            LauncherSelfUpdate.CleanupOld();
            for (int i = 0; i < 100 && File.Exists(old); i++) System.Threading.Thread.Sleep(100);
            Assert.False(File.Exists(old));
        }
    }
}
