using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BelvaTia
{
    // The launcher's settings: launcher.ini beside the mod state, one Key=Value a line, UTF-8 without BOM.
    internal static class LauncherSettings
    {
        static string FilePath
        {
            get { return Path.Combine(ModUpdater.StateRoot(), "launcher.ini"); }
        }

        // Never null: an unset key reads as "", which callers split and compare as it is.
        internal static string Get(string key)
        {
            List<string> lines = ReadLines();
            int at = IndexOf(lines, key);
            return at < 0 ? "" : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        internal static bool GetBoolean(string key, bool fallback)
        {
            bool value;
            return Boolean.TryParse(Get(key), out value) ? value : fallback;
        }

        // The whole file is rewritten, so other keys and their order stay as they were.
        internal static void Set(string key, string value)
        {
            List<string> lines = ReadLines();
            int at = IndexOf(lines, key);
            if (at >= 0) lines[at] = key + "=" + value;
            else lines.Add(key + "=" + value);
            File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
        }

        static List<string> ReadLines()
        {
            string path = FilePath;
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
        }

        static int IndexOf(List<string> lines, string key)
        {
            return lines.FindIndex(delegate(string line)
            {
                int eq = line.IndexOf('=');
                return eq > 0 && line.Substring(0, eq).Trim() == key;
            });
        }
    }
}
