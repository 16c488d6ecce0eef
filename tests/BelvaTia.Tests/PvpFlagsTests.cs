/*
 * Checks that PvpFlags and VersionTag each keep one tagged line directly above "lw.defaultServers
 * =" in loginwnd.lua. The line is written when on, replaced in place when changed, removed when
 * off, and never written when the table cannot be found.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BelvaTia.Tests
{
    // The PvP flags and the version tag: lines of their own above the server table in loginwnd.lua.
    public class PvpFlagsTests
    {
        public PvpFlagsTests()
        {
            Scratch.Reset();
        }

        [Fact]
        public void TheSavedFlagsAreWrittenReplacedAndRemovedAboveTheServerTable()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root), plain = File.ReadAllText(script);

            // The three-argument form takes the flags directly and returns true once the line is
            // in place; the line ends in CRLF.
            Assert.True(PvpFlags.Ensure(root, true, false));
            Assert.Contains("\nlw.communityPvp = { longWait = true, soloVsSquads = false } -- SC Community PvP flags\r\nlw.defaultServers =", File.ReadAllText(script));

            LauncherSettings.Set("LongPvpWait", "true");
            LauncherSettings.Set("SoloVsSquads", "true");
            // The one-argument form reads LongPvpWait and SoloVsSquads from the settings, and the
            // old line is replaced rather than a second one added.
            Assert.True(PvpFlags.Ensure(root));
            string both = File.ReadAllText(script);
            Assert.Contains("lw.communityPvp = { longWait = true, soloVsSquads = true } -- SC Community PvP flags", both);
            Assert.Single(Regex.Matches(both, "communityPvp"));

            Assert.True(PvpFlags.Ensure(root, false, false));
            // With both flags off the line is removed, and the script text matches its original
            // exactly.
            Assert.Equal(plain, File.ReadAllText(script));
        }

        [Fact]
        public void TheVersionTagNamesThisLauncherBesideTheFlagsAndGoesWhenOff()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root), plain = File.ReadAllText(script);
            PvpFlags.Ensure(root, true, true);
            VersionTag.Ensure(root, true);
            string tagged = File.ReadAllText(script);
            // The tag holds the running version to three parts, for example 1.2.3, and sits beside
            // the flags line.
            Assert.Contains("lw.communityLauncher = \"" + LauncherSelfUpdate.Current.ToString(3) + "\" -- SC Community launcher version\r\n", tagged);

            // A second check leaves both lines where they stand.
            PvpFlags.Ensure(root, true, true);
            VersionTag.Ensure(root, true);
            Assert.Equal(tagged, File.ReadAllText(script));

            VersionTag.Ensure(root, false);
            PvpFlags.Ensure(root, false, false);
            Assert.Equal(plain, File.ReadAllText(script));
        }

        [Fact]
        public void AScriptWithoutTheServerTableOrNoScriptIsLeftAlone()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root);
            File.WriteAllText(script, "-- another client version\n");
            // Without the server table, Ensure returns false and neither helper writes. A missing
            // script also gives false rather than an exception, unlike EnsurePreset.
            Assert.False(PvpFlags.Ensure(root, true, true));
            VersionTag.Ensure(root, true);
            Assert.Equal("-- another client version\n", File.ReadAllText(script));

            File.Delete(script);
            Assert.False(PvpFlags.Ensure(root, true, true));
        }
    }
}
