/*
 * Runs the game mode against a copy of stubs/game and checks the arguments it passes on, the exit
 * code it returns, the preset it installs and what it logs.
 */
using System;
using System.IO;
using Xunit;

namespace BelvaTia.Tests
{
    // The game mode that PLAY and Steam's launch options start.
    public class LauncherModeTests
    {
        public LauncherModeTests()
        {
            Scratch.Reset();
        }

        [Fact]
        public void TheGameStartsWithItsArgumentsAfterThePresetAndItsExitCodeIsReturned()
        {
            string root = Scratch.CopyGame();
            string game = Path.Combine(root, "win64", "game.exe");
            File.AppendAllText(game, "exit 7\n");
            LauncherSettings.Set(GameTunnel.DiagKey, "true");

            // The arguments cover spaces, embedded quotes and a trailing backslash, and each must
            // reach the game as one unchanged argument after the game path.
            int code = LauncherMode.Run(new[] { game, "-online", "two words", "say \"hi\"", @"C:\a dir\", @"C:\game\data" });

            Assert.Equal(7, code);
            Assert.Equal("<-online><two words><say \"hi\"><C:\\a dir\\><C:\\game\\data>\n", File.ReadAllText(Path.Combine(root, "win64", "game-args.txt")));
            Assert.Contains(SetupForm.Marker, File.ReadAllText(Scratch.LoginScript(root)));
            Assert.Contains("Tunnel: auto reports at 3 and 10 minutes", File.ReadAllText(Path.Combine(ModUpdater.StateRoot(), "launcher.log")));
        }
    }
}
