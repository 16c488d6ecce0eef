/*
 * Builds a dark-themed WinForms window that finds the game's install folder and adds or removes a
 * server preset in the game's loginwnd.lua. The folder is searched through Steam registry values,
 * library lists, app manifests and per-drive library folders. The main button reads the Lua file
 * through IsInstalled to choose between install and remove. A click goes to RunAction, which
 * refuses while game processes are running and then calls Install or Uninstall. Both paths rewrite
 * the file's defaultServers table with regular expressions and strip matching master-server lines
 * from user_config.xml files. Every step is reported in the read-only log box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BelvaTia {
    sealed class SetupForm : Form {
        internal const string ServerName = "Star Conflict Europe - Unofficial Server";
        /// <summary>
        /// The setting is read again on each access, so IsInstalled, ApplyPreset and
        /// RemoveLegacyServerAddress all see a changed value without a restart. A null, empty or
        /// whitespace setting falls back to the built-in host:port.
        /// </summary>
        internal static string ServerAddress { get { string s = LauncherSettings.Get("ServerAddress"); return string.IsNullOrWhiteSpace(s) ? "203.0.113.10:3801" : s; } }
        /// <summary>
        /// Marker is written as a Lua comment line above the inserted entry. RemovePreset matches
        /// any "-- SC Community Server Preset v" line, so marker lines with other version suffixes
        /// are removed as well.
        /// </summary>
        internal const string Marker = "-- SC Community Server Preset v0.6.5";
        readonly TextBox gamePath = new TextBox();
        readonly TextBox log = new TextBox();
        readonly Button primaryAction = new Button();

        public SetupForm() {
            Text = ServerName + UiText.T(" — настройки", " — settings");
            ClientSize = new Size(850, 647);
            MinimumSize = new Size(740, 612);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(12, 18, 27);
            ForeColor = Color.FromArgb(225, 232, 240);
            Icon = LoadAppIcon();

            var top = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(18, 29, 43) };
            Controls.Add(top);
            var picture = new PictureBox {
                Image = LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 14), Size = new Size(285, 84)
            };
            top.Controls.Add(picture);
            var title = new Label { Text = "COMMUNITY EDITION", Font = new Font("Segoe UI Semibold", 18f), ForeColor = Color.White, AutoSize = true, Location = new Point(333, 28) };
            top.Controls.Add(title);
            var subtitle = new Label { Text = UiText.T("Подключение к серверу сообщества", "Community server connection"), Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(143, 165, 188), AutoSize = true, Location = new Point(336, 67) };
            top.Controls.Add(subtitle);

            var summary = new Panel { Location = new Point(24, 134), Size = new Size(802, 74), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(22, 34, 48) };
            Controls.Add(summary);
            var serverLabel = new Label { Text = UiText.T("СЕРВЕР", "SERVER"), Font = new Font("Segoe UI Semibold", 8f), ForeColor = Color.FromArgb(88, 191, 235), AutoSize = true, Location = new Point(18, 12) };
            summary.Controls.Add(serverLabel);
            var serverName = new Label { Text = ServerName, Font = new Font("Segoe UI Semibold", 12f), ForeColor = Color.White, AutoSize = true, Location = new Point(17, 34) };
            summary.Controls.Add(serverName);
            var address = new Label { Text = ServerAddress, Font = new Font("Consolas", 11f), ForeColor = Color.FromArgb(151, 213, 238), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(610, 37) };
            summary.Controls.Add(address);

            var pathLabel = new Label { Text = UiText.T("Папка установленной игры", "Installed game folder"), ForeColor = Color.FromArgb(185, 199, 213), AutoSize = true, Location = new Point(24, 226) };
            Controls.Add(pathLabel);
            // The box starts with the first detected candidate that passes IsGameFolder, the first
            // candidate if none passes, or a fixed default path.
            gamePath.Text = FindGamePath();
            gamePath.Location = new Point(27, 250); gamePath.Size = new Size(680, 29); gamePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gamePath.BackColor = Color.FromArgb(27, 41, 56); gamePath.ForeColor = Color.White; gamePath.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(gamePath);
            var browse = new Button { Text = UiText.T("Обзор…", "Browse…"), Location = new Point(719, 248), Size = new Size(107, 33), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            StyleSecondaryButton(browse);
            browse.Click += (sender, e) => Browse();
            Controls.Add(browse);

            primaryAction.Location = new Point(27, 304); primaryAction.Size = new Size(240, 42);
            primaryAction.FlatStyle = FlatStyle.Flat; primaryAction.FlatAppearance.BorderSize = 0;
            primaryAction.ForeColor = Color.White; primaryAction.Font = new Font("Segoe UI Semibold", 9.5f); primaryAction.Cursor = Cursors.Hand;
            // The mode comes from a fresh IsInstalled check at click time, not from the label, so
            // a path typed by hand (which does not call RefreshState) is still judged by its own
            // file.
            primaryAction.Click += (sender, e) => RunAction(!IsInstalled());
            Controls.Add(primaryAction);
            var hint = new Label {
                Text = UiText.T("Перед установкой полностью закройте игру. Утилита изменяет только адрес сервера и не запрашивает данные учётной записи.", "Close the game before installation. This utility only changes the server address and never requests account credentials."),
                ForeColor = Color.FromArgb(143, 165, 188), Location = new Point(290, 304), Size = new Size(536, 45), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(hint);

            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Color.FromArgb(8, 14, 22); log.ForeColor = Color.FromArgb(166, 214, 232); log.BorderStyle = BorderStyle.FixedSingle; log.Font = new Font("Consolas", 9f);

            var steamHeading = new Label { Text = UiText.T("ЗАПУСК ЧЕРЕЗ STEAM", "LAUNCH FROM STEAM"), Font = new Font("Segoe UI Semibold", 8f), ForeColor = Color.FromArgb(88, 191, 235), AutoSize = true, Location = new Point(24, 366) };
            Controls.Add(steamHeading);
            var steamHint = new Label { Text = UiText.T("Steam → Библиотека → Star Conflict → Свойства → Общие → Параметры запуска: вставьте эту строку. Тогда кнопка «Играть» в Steam запускает игру через лаунчер. Если переместите лаунчер, скопируйте строку заново.", "Steam → Library → Star Conflict → Properties → General → Launch options: paste this line. Steam's Play button then starts the game through the launcher. If you move the launcher, copy the line again."), ForeColor = Color.FromArgb(143, 165, 188), Location = new Point(24, 388), Size = new Size(802, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(steamHint);
            // Steam replaces %command% with the game's own command line, so the launcher receives
            // it as arguments. QuoteArgument keeps a launcher path with spaces as one argument.
            var steamCommand = new TextBox { Text = LauncherMode.QuoteArgument(LauncherSelfUpdate.ExePath) + " %command%", ReadOnly = true, Font = new Font("Consolas", 9.5f), Location = new Point(27, 434), Size = new Size(680, 29), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(27, 41, 56), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(steamCommand);
            var copySteam = new Button { Text = UiText.T("Копировать", "Copy"), Location = new Point(719, 432), Size = new Size(107, 33), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            StyleSecondaryButton(copySteam);
            copySteam.Click += (sender, e) => { Clipboard.SetText(steamCommand.Text); copySteam.Text = UiText.T("Скопировано", "Copied"); WriteLog(UiText.T("Строка для Steam скопирована: ", "Steam line copied: ") + steamCommand.Text); };
            Controls.Add(copySteam);
            log.Location = new Point(27, 482); log.Size = new Size(799, 137); log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(log);
            // This must run after gamePath is filled, because the button's initial text and colour
            // depend on the detected folder.
            RefreshState();
            WriteLog(UiText.T("Готово к установке. Адрес и порт уже заполнены.", "Ready to install. The address and port are already filled in."));
        }

        static void StyleSecondaryButton(Button button) {
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(65, 89, 111); button.FlatAppearance.BorderSize = 1;
            button.BackColor = Color.FromArgb(26, 40, 55); button.ForeColor = Color.FromArgb(220, 229, 237); button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The image is copied into a new Bitmap because a GDI+ image made by FromStream needs its
        /// stream kept open; the copy lets the resource stream be disposed. A missing resource
        /// gives null and leaves the PictureBox empty.
        /// </summary>
        static Image LoadLogo() {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SCLogo.png")) {
                if (s != null) using (Image original = Image.FromStream(s)) return new Bitmap(original);
            }
            return null;
        }

        /// <summary>
        /// The icon is cloned so the resource stream can be disposed. A missing resource falls back
        /// to the system application icon.
        /// </summary>
        static Icon LoadAppIcon() {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SCAppIcon.ico")) {
                if (s != null) using (Icon icon = new Icon(s)) return (Icon)icon.Clone();
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Candidates are collected in priority order. For each Steam root come the manifest-based
        /// folder, then the default common folder, then the same two for each library path listed
        /// in libraryfolders.vdf. After those comes a SteamLibrary folder on every ready drive. The
        /// first candidate that IsGameFolder accepts wins.
        /// </summary>
        internal static string FindGamePath() {
            var candidates = new List<string>();
            foreach (string steamRoot in FindSteamRoots()) {
                AddCandidate(candidates, FindGameFromManifest(Path.Combine(steamRoot, "steamapps")));
                AddCandidate(candidates, Path.Combine(steamRoot, @"steamapps\common\star conflict"));
                string vdf = Path.Combine(steamRoot, @"steamapps\libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                // A read or parse failure skips only this root's library list; candidates already
                // added stay in the list.
                try {
                    string text = File.ReadAllText(vdf);
                    // VDF text escapes backslashes by doubling them, so a captured value written
                    // as D:\\Games in the file becomes D:\Games after Replace.
                    foreach (Match match in Regex.Matches(text, "\"path\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase)) {
                        string library = match.Groups[1].Value.Replace(@"\\", @"\");
                        AddCandidate(candidates, FindGameFromManifest(Path.Combine(library, "steamapps")));
                        AddCandidate(candidates, Path.Combine(library, @"steamapps\common\star conflict"));
                    }
                } catch { }
            }
            // IsReady skips drives with no media, which would otherwise throw when their root is
            // used.
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                if (!drive.IsReady) continue;
                AddCandidate(candidates, Path.Combine(drive.RootDirectory.FullName, @"SteamLibrary\steamapps\common\star conflict"));
            }
            foreach (string candidate in candidates) if (IsGameFolder(candidate)) return candidate;
            // An invalid first candidate is still returned, so the user sees a plausible path to
            // correct with Browse.
            return candidates.Count > 0 ? candidates[0] : @"C:\Program Files (x86)\Steam\steamapps\common\star conflict";
        }
        /// <summary>
        /// Registry.GetValue returns null when a key is missing, and Convert.ToString turns that
        /// into an empty string, which AddCandidate drops. SteamExe holds a file path, so its
        /// directory is used. The two Program Files folders are always appended last, and
        /// duplicates are removed by AddCandidate.
        /// </summary>
        static IEnumerable<string> FindSteamRoots() {
            var result = new List<string>();
            string[] keys = { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam" };
            foreach (string key in keys) {
                AddCandidate(result, Convert.ToString(Registry.GetValue(key, "SteamPath", null)));
                AddCandidate(result, Convert.ToString(Registry.GetValue(key, "InstallPath", null)));
                string steamExe = Convert.ToString(Registry.GetValue(key, "SteamExe", null));
                if (!string.IsNullOrWhiteSpace(steamExe)) AddCandidate(result, Path.GetDirectoryName(steamExe));
            }
            AddCandidate(result, @"C:\Program Files (x86)\Steam");
            AddCandidate(result, @"C:\Program Files\Steam");
            return result;
        }
        /// <summary>
        /// Returns steamapps\common\&lt;installdir&gt; from the first appmanifest_*.acf whose appid
        /// equals the fixed id. The two regexes are matched independently within the same file. It
        /// returns null when the folder is missing, no manifest matches, or any I/O error stops the
        /// scan.
        /// </summary>
        static string FindGameFromManifest(string steamApps) {
            if (!Directory.Exists(steamApps)) return null;
            try {
                foreach (string manifest in Directory.GetFiles(steamApps, "appmanifest_*.acf")) {
                    string text = File.ReadAllText(manifest);
                    Match id = Regex.Match(text, "\"appid\"\\s*\"212070\"", RegexOptions.IgnoreCase);
                    Match dir = Regex.Match(text, "\"installdir\"\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    if (id.Success && dir.Success) return Path.Combine(steamApps, "common", dir.Groups[1].Value);
                }
            } catch { }
            return null;
        }
        /// <summary>
        /// Input is trimmed of whitespace and surrounding quotes, then made absolute with
        /// GetFullPath, which also normalises separators. For example, " \"c:/steam\" " becomes
        /// c:\steam. Paths that GetFullPath rejects are silently skipped, and the duplicate check
        /// ignores case.
        /// </summary>
        static void AddCandidate(List<string> paths, string path) {
            if (string.IsNullOrWhiteSpace(path)) return;
            try {
                path = Path.GetFullPath(path.Trim().Trim('"'));
                if (!paths.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) paths.Add(path);
            } catch { }
        }
        /// <summary>
        /// A folder counts as the game only if loginwnd.lua exists at the fixed relative path and
        /// either files.list or a win64 directory is also present.
        /// </summary>
        internal static bool IsGameFolder(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
            return File.Exists(Path.Combine(path, @"data\ui\scripts\windows\loginwnd.lua")) && (File.Exists(Path.Combine(path, "files.list")) || Directory.Exists(Path.Combine(path, "win64")));
        }

        void Browse() {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = UiText.T("Выберите папку Star Conflict", "Select the Star Conflict folder");
                dialog.SelectedPath = gamePath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) { gamePath.Text = dialog.SelectedPath; RefreshState(); }
            }
        }
        /// <summary>
        /// Returns true only when the file contains the current ServerAddress and either ServerName
        /// or the older server name. Any exception, such as a blank or invalid path, yields false,
        /// so the button offers install. If the address setting changes after an install, this
        /// returns false, and a new install replaces the old entry through RemovePreset.
        /// </summary>
        bool IsInstalled() {
            try { string lua = Path.Combine(Path.GetFullPath(gamePath.Text.Trim()), @"data\ui\scripts\windows\loginwnd.lua"); return File.Exists(lua) && File.ReadAllText(lua, Encoding.UTF8).IndexOf(ServerAddress, StringComparison.Ordinal) >= 0 && (File.ReadAllText(lua, Encoding.UTF8).IndexOf(ServerName, StringComparison.Ordinal) >= 0 || File.ReadAllText(lua, Encoding.UTF8).IndexOf("Star Conflict Europe Unofficial server", StringComparison.Ordinal) >= 0); } catch { return false; }
        }
        /// <summary>
        /// Red means the preset is detected and the click will remove it; blue means the click will
        /// install it.
        /// </summary>
        void RefreshState() {
            bool installed = IsInstalled();
            primaryAction.Text = installed ? UiText.T("УДАЛИТЬ МОДИФИКАЦИЮ", "REMOVE MODIFICATION") : UiText.T("УСТАНОВИТЬ", "INSTALL");
            primaryAction.BackColor = installed ? Color.FromArgb(158, 62, 65) : Color.FromArgb(21, 139, 188);
        }
        /// <summary>
        /// Checks run in a fixed order: no game process, then a resolvable path, then an existing
        /// loginwnd.lua. Any exception from these checks or from Install/Uninstall is logged and
        /// shown in a dialog, and RefreshState is skipped.
        /// </summary>
        void RunAction(bool installing) {
            try {
                if (IsGameRunning()) throw new InvalidOperationException(UiText.T("Сначала полностью закройте Star Conflict.", "Close Star Conflict first."));
                string root = Path.GetFullPath(gamePath.Text.Trim());
                string lua = Path.Combine(root, @"data\ui\scripts\windows\loginwnd.lua");
                if (!File.Exists(lua)) throw new FileNotFoundException(UiText.T("Не найден файл игры", "Game file was not found"), lua);
                if (installing) Install(lua); else Uninstall(root, lua);
                RefreshState();
            } catch (Exception ex) { WriteLog(UiText.T("ОШИБКА: ", "ERROR: ") + ex.Message); MessageBox.Show(this, ex.Message, UiText.T("Операция не выполнена", "Operation failed"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// The structure check runs before the backup, so an unsupported file is left untouched and
        /// no backup folder is created. The backup is taken before the file is written. ApplyPreset
        /// repeats the same header check.
        /// </summary>
        void Install(string loginFile) {
            string text = File.ReadAllText(loginFile, Encoding.UTF8);
            // The header must be "lw.defaultServers =" on its own line with "{" alone on the next,
            // as in lw.defaultServers =\r\n{\r\n. A brace on the same line as the assignment is
            // rejected.
            if (!Regex.IsMatch(text, @"(?m)^[ \t]*lw\.defaultServers\s*=\s*\r?\n[ \t]*\{\s*\r?\n")) throw new InvalidDataException(UiText.T("Структура loginwnd.lua не распознана. Возможно, версия клиента изменилась.", "The loginwnd.lua structure is not supported. The client version may have changed."));
            string backup = CreateBackup(loginFile);
            text = ApplyPreset(text);
            WriteUtf8(loginFile, text);
            RemoveLegacyServerAddress();
            WriteLog(UiText.T("Установлено: ", "Installed: ") + ServerName + " (" + ServerAddress + ").");
            WriteLog(UiText.T("Резервная копия: ", "Backup: ") + backup);
            MessageBox.Show(this, UiText.T("Настройка установлена. При следующем запуске сервер будет выбран автоматически.", "The preset is installed. The server will be selected automatically on the next launch."), UiText.T("Готово", "Done"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Original files are restored and the two flag helpers are called with false before
        /// loginwnd.lua is edited. Unlike Install, no backup is taken here, and the file is written
        /// only when the text actually changed.
        /// </summary>
        void Uninstall(string root, string loginFile) {
            int restored = ModUpdater.RestoreOriginals(root);
            PvpFlags.Ensure(root, false, false);
            VersionTag.Ensure(root, false);
            WriteLog(UiText.T("Возвращено исходных файлов игры: ", "Game files restored: ") + restored + ".");
            string text = File.ReadAllText(loginFile, Encoding.UTF8);
            string updated = RestoreBuiltInServers(RemovePreset(text));
            if (updated != text) WriteUtf8(loginFile, updated);
            RemoveLegacyServerAddress();
            WriteLog(UiText.T("Настройка сервера удалена.", "Server preset removed."));
            MessageBox.Show(this, UiText.T("Запись Community Server удалена.", "The Community Server entry has been removed."), UiText.T("Готово", "Done"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Removes every marker line of any version, plus single-line entries of the form { name =
        /// "&lt;one of three names&gt;", address = "&lt;anything&gt;" }, followed by a newline.
        /// Names are regex-escaped so spaces and dashes match literally.
        /// </summary>
        internal static string RemovePreset(string text) {
            text = Regex.Replace(text, @"(?m)^[ \t]*-- SC Community Server Preset v[^\r\n]*\r?\n", "");
            foreach (string name in new[] { ServerName, "Star Conflict Community Edition", "Star Conflict Europe Unofficial server" }) {
                string escaped = Regex.Escape(name);
                text = Regex.Replace(text, @"(?m)^[ \t]*\{[ \t]*name[ \t]*=[ \t]*\""" + escaped + @"\""[ \t]*,[ \t]*address[ \t]*=[ \t]*\""[^\""\r\n]*\""[ \t]*\},[ \t]*\r?\n", "");
            }
            return text;
        }
        /// <summary>
        /// Calling this again replaces the entry instead of adding a second one, because old
        /// presets and the built-in localhost/server rows are removed first. The marker and entry
        /// are then inserted right after the table's opening brace, which makes the community
        /// server the first listed entry. Only the first table header is replaced.
        /// </summary>
        internal static string ApplyPreset(string text) {
            text = RemovePreset(text);
            // The name may be localhost or server and the address localhost or empty, in any
            // combination, so both built-in rows are matched.
            text = Regex.Replace(text, @"(?m)^[ \t]*\{[ \t]*name[ \t]*=[ \t]*""(localhost|server)""[ \t]*,[ \t]*address[ \t]*=[ \t]*""(localhost)?""[ \t]*\},[ \t]*\r?\n", "");
            // The entry always uses a tab indent and CRLF endings, whatever style the rest of the
            // file uses.
            string entry = "\t" + Marker + "\r\n\t{ name = \"" + ServerName + "\", address = \"" + ServerAddress + "\" },\r\n";
            Regex tableHeader = new Regex(@"(?m)^([ \t]*lw\.defaultServers\s*=\s*\r?\n[ \t]*\{\s*\r?\n)");
            if (!tableHeader.IsMatch(text)) throw new InvalidDataException("Unsupported loginwnd.lua structure");
            return tableHeader.Replace(text, "$1" + entry, 1);
        }
        /// <summary>
        /// Existing built-in rows are removed first so repeated calls do not duplicate them; both
        /// rows are then placed at the top of the table. Unlike ApplyPreset, a missing header is
        /// not an error: Replace returns the text unchanged.
        /// </summary>
        internal static string RestoreBuiltInServers(string text) {
            text = Regex.Replace(text, @"(?m)^[ \t]*\{[ \t]*name[ \t]*=[ \t]*""(localhost|server)""[ \t]*,[ \t]*address[ \t]*=[ \t]*""(localhost)?""[ \t]*\},[ \t]*\r?\n", "");
            string entries = "\t{ name = \"localhost\", address = \"localhost\" },\r\n\t{ name = \"server\", address = \"\" },\r\n";
            Regex tableHeader = new Regex(@"(?m)^([ \t]*lw\.defaultServers\s*=\s*\r?\n[ \t]*\{\s*\r?\n)");
            return tableHeader.Replace(text, "$1" + entries, 1);
        }
        /// <summary>
        /// Each backup goes into a folder named after the local time to the second. Two backups
        /// made in the same second share a folder, and the overwrite flag lets the later copy
        /// replace the earlier one. The folder path is returned for the log.
        /// </summary>
        internal static string CreateBackup(string loginFile) {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Targem\StarConflict\community-server-preset");
            string folder = Path.Combine(root, "backups", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(folder);
            File.Copy(loginFile, Path.Combine(folder, "loginwnd.lua"), true);
            return folder;
        }
        /// <summary>
        /// In both user_config.xml locations, this deletes whole &lt;net_masterServerAddress
        /// val="..."/&gt; lines whose value is empty or exactly the current ServerAddress; lines
        /// with other addresses are kept. It returns how many files were rewritten. I/O errors are
        /// not caught here and reach RunAction's handler.
        /// </summary>
        internal static int RemoveLegacyServerAddress() {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] files = { Path.Combine(local, @"Targem\StarConflict\user_config.xml"), Path.Combine(docs, @"My Games\StarConflict\user_config.xml") };
            Regex line = new Regex(@"(?m)^[ \t]*<net_masterServerAddress\s+val=""(" + Regex.Escape(ServerAddress) + @")?""\s*/>[ \t]*\r?\n");
            int changed = 0;
            foreach (string file in files) {
                if (!File.Exists(file)) continue;
                string source = File.ReadAllText(file, Encoding.UTF8);
                string updated = line.Replace(source, "");
                if (updated != source) { WriteUtf8(file, updated); changed++; }
            }
            return changed;
        }
        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, so the Lua and XML files do not gain a
        /// BOM at the start.
        /// </summary>
        internal static void WriteUtf8(string path, string text) { File.WriteAllText(path, text, new UTF8Encoding(false)); }
        /// <summary>
        /// Both process names are checked because either one counts as the game running. A match
        /// makes RunAction refuse to edit the files.
        /// </summary>
        static bool IsGameRunning() { return Process.GetProcessesByName("game").Length > 0 || Process.GetProcessesByName("StarConflict").Length > 0; }
        /// <summary>
        /// Each line gets an HH:mm:ss prefix. AppendText also scrolls the box to the newest line.
        /// </summary>
        void WriteLog(string message) { log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine); }
    }
}
