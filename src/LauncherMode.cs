using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BelvaTia
{
    /// <summary>
    /// The command-line game mode: args[0] is the game's executable and the rest are its own
    /// arguments, as PLAY passes win64\game.exe and Steam's "&lt;launcher&gt;" %command% passes the
    /// game's whole command line.
    /// </summary>
    internal static class LauncherMode
    {
        internal static int Run(string[] args)
        {
            string game = Path.GetFullPath(args[0]);
            // The game folder is the one above win64.
            string root = Path.GetDirectoryName(Path.GetDirectoryName(game));
            // A preset that cannot be applied is only logged: the game still starts.
            try { EnsurePreset(root); }
            catch (Exception ex) { WriteLauncherLog("Preset not applied: " + ex.Message); }
            GameTunnel.StartForGame();
            Process process;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(game, String.Join(" ", args.Skip(1).Select(QuoteArgument)));
                start.WorkingDirectory = Path.GetDirectoryName(game);
                start.UseShellExecute = false;
                process = Process.Start(start);
            }
            catch (Exception ex)
            {
                WriteLauncherLog("Could not start the game " + game + ": " + ex.Message);
                MessageBox.Show(UiText.T("Не удалось запустить игру: ", "Could not start the game: ") + ex.Message, "SC Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            using (process)
            {
                GameTunnel.StartAutoReports();
                process.WaitForExit();
                GameTunnel.StopAfterGame();
                return process.ExitCode;
            }
        }

        // The server preset as SetupForm installs it, without dialogs, and only when the script would change.
        internal static void EnsurePreset(string root)
        {
            string lua = Path.Combine(root, @"data\ui\scripts\windows\loginwnd.lua");
            if (!File.Exists(lua)) throw new FileNotFoundException(UiText.T("Не найден файл игры", "Game file was not found"), lua);
            string text = File.ReadAllText(lua, Encoding.UTF8);
            // ApplyPreset throws for a script it does not recognise, before any backup or write.
            string updated = SetupForm.ApplyPreset(text);
            if (updated == text) return;
            SetupForm.CreateBackup(lua);
            SetupForm.WriteUtf8(lua, updated);
            SetupForm.RemoveLegacyServerAddress();
        }

        // launcher.log lies beside the mod state, where the support report reads it.
        internal static void WriteLauncherLog(string message)
        {
            File.AppendAllText(Path.Combine(ModUpdater.StateRoot(), "launcher.log"), "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, new UTF8Encoding(false));
        }

        // Quoted for a Windows command line, so the argument arrives whole. A backslash is quoted too:
        // Mono reads an unquoted one as an escape.
        internal static string QuoteArgument(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"', '\\' }) < 0) return arg;
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes are literal unless a quote follows: then each is doubled and the quote escaped.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote.
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
