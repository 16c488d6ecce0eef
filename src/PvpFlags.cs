using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvaTia
{
    // The PvP choices, written into the game's login script as one line above the server table.
    internal static class PvpFlags
    {
        const string Comment = "-- SC Community PvP flags";

        internal static bool LongWaitEnabled
        {
            get { return LauncherSettings.GetBoolean("LongPvpWait", false); }
        }

        internal static bool SoloVsSquadsEnabled
        {
            get { return LauncherSettings.GetBoolean("SoloVsSquads", false); }
        }

        internal static bool Ensure(string root)
        {
            return Ensure(root, LongWaitEnabled, SoloVsSquadsEnabled);
        }

        // With both off the script holds no flags line at all.
        internal static bool Ensure(string root, bool longWait, bool soloVsSquads)
        {
            string line = longWait || soloVsSquads
                ? "lw.communityPvp = { longWait = " + (longWait ? "true" : "false") + ", soloVsSquads = " + (soloVsSquads ? "true" : "false") + " } " + Comment
                : null;
            return SetTaggedLine(root, Comment, line);
        }

        /// <summary>
        /// Puts line where the earlier line ending in comment stood, else just above the
        /// lw.defaultServers table; a null line only removes it. False, with nothing changed, when
        /// the script is missing or has no such table. The file is written only when its text changes.
        /// </summary>
        internal static bool SetTaggedLine(string root, string comment, string line)
        {
            string lua = Path.Combine(root, @"data\ui\scripts\windows\loginwnd.lua");
            if (!File.Exists(lua)) return false;
            string text = File.ReadAllText(lua, Encoding.UTF8);
            Regex tagged = new Regex(@"(?m)^[^\r\n]*" + Regex.Escape(comment) + @"[^\r\n]*(\r?\n|$)");
            Match earlier = tagged.Match(text);
            string updated = tagged.Replace(text, "");
            Match table = Regex.Match(updated, @"(?m)^[ \t]*lw\.defaultServers\s*=");
            if (!table.Success) return false;
            // Removing lines only shifts what follows the first one, so its index still holds.
            if (line != null) updated = updated.Insert(earlier.Success ? earlier.Index : table.Index, line + "\r\n");
            if (updated != text) SetupForm.WriteUtf8(lua, updated);
            return true;
        }
    }

    // The launcher version, as a line in the login script above the server table.
    internal static class VersionTag
    {
        const string Comment = "-- SC Community launcher version";

        internal static void Ensure(string root, bool on)
        {
            PvpFlags.SetTaggedLine(root, Comment, on ? "lw.communityLauncher = \"" + LauncherSelfUpdate.Current.ToString(3) + "\" " + Comment : null);
        }
    }
}
