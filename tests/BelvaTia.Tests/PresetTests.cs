/*
 * Checks how LauncherMode.EnsurePreset writes the server preset into loginwnd.lua, backs the
 * script up and clears a saved master server address. Also checks how SetupForm takes the preset
 * out again.
 */
using System;
using System.IO;
using Xunit;

namespace BelvaTia.Tests
{
    // The server preset in loginwnd.lua, as CHECK FOR UPDATES, the game mode and the settings dialog edit it.
    public class PresetTests
    {
        public PresetTests()
        {
            Scratch.Reset();
        }

        [Fact]
        public void ThePresetIsInstalledOnceAndItsRemovalBringsTheBuiltInServersBack()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root);
            // A per-user game config names the preset's address beside another setting, and
            // EnsurePreset must drop only the address line.
            string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Targem", "StarConflict", "user_config.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "<config>\n  <net_masterServerAddress val=\"" + SetupForm.ServerAddress + "\"/>\n  <net_other val=\"1\"/>\n</config>\n");

            LauncherMode.EnsurePreset(root);
            string installed = File.ReadAllText(script);
            // The marker line ends in CRLF and is followed by the server entry, the built-in
            // "localhost" entry is gone, and exactly one backup folder is made.
            Assert.Contains("\t" + SetupForm.Marker + "\r\n\t{ name = \"" + SetupForm.ServerName + "\", address = \"" + SetupForm.ServerAddress + "\" },", installed);
            Assert.DoesNotContain("\"localhost\"", installed);
            Assert.Single(Directory.GetDirectories(Path.Combine(ModUpdater.StateRoot(), "backups")));
            Assert.Equal("<config>\n  <net_other val=\"1\"/>\n</config>\n", File.ReadAllText(config));

            // Up to date: the script is not written again.
            DateTime stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An old write time is set so that any rewrite of the script would show as a changed
            // timestamp.
            File.SetLastWriteTimeUtc(script, stamp);
            LauncherMode.EnsurePreset(root);
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(script));

            string removed = SetupForm.RestoreBuiltInServers(SetupForm.RemovePreset(installed));
            Assert.DoesNotContain(SetupForm.ServerName, removed);
            Assert.DoesNotContain("SC Community Server Preset", removed);
            // Removing the preset and restoring the built-in servers brings back the localhost and
            // empty-address entries, with the mixed LF and CRLF endings shown.
            Assert.Contains("lw.defaultServers =\n{\n\t{ name = \"localhost\", address = \"localhost\" },\r\n\t{ name = \"server\", address = \"\" },\r\n}", removed);
        }

        [Fact]
        public void AnUnrecognisedScriptIsRefusedBeforeAnyBackupAndAMissingOneThrows()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root);
            File.WriteAllText(script, "lw.defaultServers = { }\n");
            // A script whose server table lacks the expected form is refused before any backup
            // folder exists, and a missing script throws FileNotFoundException.
            Assert.Throws<InvalidDataException>(() => LauncherMode.EnsurePreset(root));
            Assert.False(Directory.Exists(Path.Combine(ModUpdater.StateRoot(), "backups")));

            File.Delete(script);
            Assert.Throws<FileNotFoundException>(() => LauncherMode.EnsurePreset(root));
        }
    }
}
