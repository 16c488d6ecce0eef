/*
 * Opens LauncherForm and SetupForm on the shared UI thread and checks what they show and do. The
 * checks cover the version label, game folder, PLAY button, news, the check that runs on showing,
 * language choice, folder discovery, the PvP option, starting the game and copying the launch
 * line. Several checks poll with Until, because the check on showing and the news load finish
 * after the window appears.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BelvaTia.Tests
{
    // The launcher window and the settings dialog, shown as the program shows them.
    public class WindowTests
    {
        /// <summary>
        /// Every window here opens with TunnelNoSuggest already true on top of the reset settings.
        /// </summary>
        public WindowTests()
        {
            Scratch.Reset();
            LauncherSettings.Set("TunnelNoSuggest", "true");
        }

        [Fact]
        public void TheWindowShowsItsVersionTheSavedGameFolderPlayAndTheBuiltInNews()
        {
            string root = Scratch.CopyGame();
            LauncherSettings.Set("GamePath", root);
            using (Window w = new Window(() => new LauncherForm()))
            {
                Assert.NotNull(w.Find<Label>(l => l.Text.EndsWith("  •  v" + LauncherSelfUpdate.Current.ToString(3))));
                // The first TextBox found holds the saved game folder, and with a usable folder
                // the main button reads PLAY.
                Assert.Equal(root, w.Find<TextBox>(t => true).Text);
                Assert.NotNull(w.Find<Button>(b => b.Text == "PLAY"));
                string welcome = NewsService.Fallback()[0].Title;
                // NewsUrl is blank after Reset, so the built-in item is what appears.
                Assert.True(w.Until(() => w.Find<Label>(l => l.Text == welcome) != null));
            }
        }

        [Fact]
        public void TheCheckOnShowingInstallsTheModsPresetAndVersionTagAndTheServedNewsShows()
        {
            string root = Scratch.CopyGame(), script = Scratch.LoginScript(root);
            LauncherSettings.Set("GamePath", root);
            using (HttpsSite site = new HttpsSite())
            {
                site.Put("mod.txt", "a mod");
                // A one-file manifest and a one-item news list are both served locally, and the
                // window runs the update check by itself on showing.
                site.Put("manifest.txt", "SCMOD1\ndata/mod.txt\t" + Scratch.Sha256(site.Files["mod.txt"]) + "\t" + site.Url("mod.txt") + "\n");
                site.Put("news.json", "[{\"title\": \"Season two\", \"date\": \"\", \"summary\": \"\", \"url\": \"\"}]");
                LauncherSettings.Set("ModManifestUrl", site.Url("manifest.txt"));
                LauncherSettings.Set("NewsUrl", site.Url("news.json"));
                using (Window w = new Window(() => new LauncherForm()))
                {
                    Assert.True(w.Until(() => w.Find<Label>(l => l.Text == "FILES INSTALLED: 1") != null));
                    Assert.True(w.Until(() => w.Find<Label>(l => l.Text == "Season two") != null));
                }
            }
            // After the window closes, the mod file, the preset marker and the version tag are all
            // in the game folder.
            Assert.Equal("a mod", File.ReadAllText(Path.Combine(root, "data", "mod.txt")));
            string text = File.ReadAllText(script);
            Assert.Contains(SetupForm.Marker, text);
            Assert.Contains("-- SC Community launcher version", text);
        }

        [Fact]
        public void TheSavedLanguageChoosesTheTextsElseTheSystemLanguageDoes()
        {
            LauncherSettings.Set("Language", "RUSSIAN");
            using (Window w = new Window(() => new LauncherForm()))
            {
                Assert.NotNull(w.Find<Button>(b => b.Text == "УСТАНОВИТЬ ИГРУ"));
                // Only the two buttons at x 900 and 952 are checked: the first keeps the default
                // cursor and the second shows a hand.
                Assert.Equal(Cursors.Default, w.Find<Button>(b => b.Location.X == 900).Cursor);
                Assert.Equal(Cursors.Hand, w.Find<Button>(b => b.Location.X == 952).Cursor);
            }
            LauncherSettings.Set("Language", "");
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // With no saved language, a Russian UI culture gives RUSSIAN and any other, such
                // as German, gives ENGLISH; the culture is restored in finally.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                Assert.Equal("RUSSIAN", GameLanguage.GetConfigured());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("ENGLISH", GameLanguage.GetConfigured());
            }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }

        [Fact]
        public void ATypedGameFolderIsSavedOnlyOnceItIsUsable()
        {
            string root = Scratch.CopyGame();
            using (Window w = new Window(() => new LauncherForm()))
            {
                TextBox path = w.Find<TextBox>(t => true);
                Assert.NotNull(w.Find<Button>(b => b.Text == "INSTALL GAME"));
                // The text is changed on the UI thread. The parent folder holds no game and is not
                // saved, while the game folder itself is saved at once and PLAY replaces INSTALL
                // GAME.
                w.Do(() => path.Text = Path.GetDirectoryName(root));
                Assert.Equal("", LauncherSettings.Get("GamePath"));
                w.Do(() => path.Text = root);
                Assert.Equal(root, LauncherSettings.Get("GamePath"));
                Assert.NotNull(w.Find<Button>(b => b.Text == "PLAY"));
            }
        }

        [Fact]
        public void AGameInASteamLibraryIsFound()
        {
            string steam = Scratch.NewFolder("Steam"), library = Scratch.NewFolder("SteamLibrary");
            string root = Scratch.CopyGame(Path.Combine(library, "steamapps", "common", "Star Conflict"));
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            // Steam's registry path leads to libraryfolders.vdf, which names a second library. The
            // app manifest there gives the install folder, so the form finds the game with no
            // saved path.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_212070.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"212070\"\n\t\"installdir\"\t\t\"Star Conflict\"\n}\n");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
            try
            {
                using (Window w = new Window(() => new LauncherForm()))
                {
                    Assert.Equal(root, w.Find<TextBox>(t => true).Text);
                    Assert.NotNull(w.Find<Button>(b => b.Text == "PLAY"));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve"); }
        }

        [Fact]
        public void APvpOptionIsSavedAndAppliedToTheGameAtOnce()
        {
            string root = Scratch.CopyGame();
            LauncherSettings.Set("GamePath", root);
            using (Window w = new Window(() => new LauncherForm()))
            {
                // The check on showing rewrites the same script: the option is set once it is done.
                Assert.True(w.Until(() => w.Find<Label>(l => l.Text == "READY TO PLAY") != null));
                CheckBox longWait = w.Find<CheckBox>(c => c.Text.StartsWith("Wait longer"));
                // Ticking the box saves LongPvpWait and rewrites the script at once, so both are
                // checked after the window closes.
                w.Do(() => longWait.Checked = true);
            }
            Assert.Equal("true", LauncherSettings.Get("LongPvpWait"));
            Assert.Contains("lw.communityPvp = { longWait = true, soloVsSquads = false }", File.ReadAllText(Scratch.LoginScript(root)));
        }

        [Fact]
        public void PlayStartsTheGameThroughTheLaunchersGameModeAndCloses()
        {
            string root = Scratch.CopyGame(Scratch.NewFolder("StarConflict"));
            string record = Path.Combine(root, "win64", "game-args.txt");
            LauncherSettings.Set("GamePath", root);
            using (Window w = new Window(() => new LauncherForm()))
            {
                Button play = w.Find<Button>(b => b.Text == "PLAY");
                // The check on showing disables PLAY until it is done.
                Assert.True(w.Until(() => play.Enabled));
                // PLAY closes the window and starts the game through the game mode. The loop below
                // allows 30 seconds for the game copy to write its record, and a lone newline
                // means it got no arguments.
                w.Do(() => play.PerformClick());
                Assert.True(w.Closed);
            }
            for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
            Assert.Equal("\n", File.ReadAllText(record));
        }

        [Fact]
        public void TheSettingsDialogShowsAndCopiesTheSteamLineThatStartsThisLauncher()
        {
            using (Window w = new Window(() => new SetupForm()))
            {
                TextBox line = w.Find<TextBox>(t => t.Text.EndsWith(" %command%"));
                // The line is the quoted path of the running exe followed by " %command%". The
                // Copy button puts the same text on the clipboard, which is read back on the UI
                // thread.
                Assert.Equal(LauncherMode.QuoteArgument(LauncherSelfUpdate.ExePath) + " %command%", line.Text);
                Assert.EndsWith("SC-Launcher.exe", LauncherSelfUpdate.ExePath);
                Button copy = w.Find<Button>(b => b.Text == "Copy");
                Assert.Equal(line.Text, w.Do(() => { copy.PerformClick(); return Clipboard.GetText(); }));
            }
        }
    }
}
