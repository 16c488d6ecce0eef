using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BelvaTia
{
    // A newer launcher build named by the manifest's #LAUNCHER line.
    internal sealed class LauncherRelease
    {
        internal Version Version;
        internal string Sha256;
        internal Uri Url;
    }

    // Updating the launcher itself: the new build replaces the running exe in its own folder.
    internal static class LauncherSelfUpdate
    {
        internal static Version Current
        {
            // Normalize so a version without build or revision compares equal to its four-part
            // form: 1.2 has Build -1 and becomes 1.2.0.0.
            get { return Normalize(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version); }
        }

        internal static string ExePath
        {
            // The launcher's own file: under Mono the process's main module is the runtime.
            get { return Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        }

        private static string OldPath
        {
            get { return Path.Combine(Path.GetDirectoryName(ExePath), Path.GetFileNameWithoutExtension(ExePath) + ".old.exe"); }
        }

        // The previous binary, set aside on update: delete it once we are no longer running off it.
        internal static void CleanupOld()
        {
            string old = OldPath;
            if (!File.Exists(old)) return;
            System.Threading.Tasks.Task.Run(delegate()
            {
                // Up to 30 attempts with 500 ms pauses, about 15 s, while the previous process may
                // still hold the file. It runs in the background so startup does not wait.
                for (int i = 0; i < 30 && File.Exists(old); i++)
                {
                    try { File.Delete(old); } catch (Exception) { System.Threading.Thread.Sleep(500); }
                }
            });
        }

        // A newer launcher release from the manifest's #LAUNCHER line, or null. The first manifest that can be read decides.
        // A bad line (short fields, unparsable version, non-HTTPS URL) THROWS: a release line that has clearly been edited
        // and got wrong must not look like "no update".
        internal static LauncherRelease FindNewer()
        {
            Exception launcherUnreadable = null;
            foreach (string source in ModUpdater.Sources())
            {
                Uri uri;
                // Mirrors with any other scheme are skipped here, the same ones FetchManifest
                // would reject.
                if (!Uri.TryCreate(source, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                    continue;
                string manifest;
                bool signed;
                try { manifest = ModUpdater.FetchManifest(uri, out signed); }
                catch (WebException wex) { launcherUnreadable = wex; continue; }          // this mirror is unreachable
                catch (InvalidDataException ide) { launcherUnreadable = ide; continue; }  // this mirror answered with a tampered body
                foreach (string line in manifest.Replace("\r\n", "\n").Split('\n'))
                {
                    string[] t = line.Trim().Split('\t');
                    if (t[0] != "#LAUNCHER") continue;
                    if (t.Length != 4) throw new InvalidDataException("Invalid #LAUNCHER line in the mod manifest");
                    string sha = t[2].Trim().ToUpperInvariant();
                    Version version;
                    Uri url;
                    if (!Version.TryParse(t[1].Trim(), out version) ||
                        !Regex.IsMatch(sha, "^[0-9A-F]{64}$") ||
                        !Uri.TryCreate(t[3].Trim(), UriKind.Absolute, out url) ||
                        (url.Scheme != Uri.UriSchemeHttps && (!signed || url.Scheme != Uri.UriSchemeHttp)))
                    {
                        throw new InvalidDataException("Invalid #LAUNCHER line in the mod manifest");
                    }
                    version = Normalize(version);
                    return version > Current ? new LauncherRelease { Version = version, Sha256 = sha, Url = url } : null;
                }
                // Reached after a readable manifest, so later mirrors are not consulted once one
                // answers.
                return null;
            }
            // A mirror error surfaces only when no mirror produced a manifest.
            if (launcherUnreadable != null) throw launcherUnreadable;
            return null;
        }

        // Can we write next to our own exe? (Program Files is not writable => updating in place is impossible.)
        internal static bool CanReplaceSelf()
        {
            try
            {
                string probe = Path.Combine(Path.GetDirectoryName(ExePath), ".sc-launcher-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        // Download to <exe>.download.tmp, verify the hash, then rename the running exe aside (Windows lets you rename
        // a running exe, it just cannot overwrite one) and move the download into place.
        internal static void Install(LauncherRelease release)
        {
            string current = ExePath;
            string staging = current + ".download.tmp";
            // A leftover from an interrupted download is removed first.
            if (File.Exists(staging)) File.Delete(staging);

            using (WebClient client = ModUpdater.NewClient())
                client.DownloadFile(release.Url, staging);

            string hash;
            using (var sha = SHA256.Create())
            using (var s = File.OpenRead(staging))
                hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            if (hash != release.Sha256)
            {
                File.Delete(staging);
                throw new InvalidDataException(UiText.T(
                    "контрольная сумма скачанного файла не совпала", "the downloaded file failed the SHA-256 check"));
            }

            // File.Move fails if the destination exists, so an earlier .old.exe that cleanup could
            // not delete must go first.
            if (File.Exists(OldPath)) File.Delete(OldPath);
            File.Move(current, OldPath);                  // we are still running off this (renaming a running exe is allowed)
            // If this move fails, the running binary is renamed back so the exe path is never left
            // empty.
            try { File.Move(staging, current); }          // into our own folder: never a cross-device move
            catch (Exception) { File.Move(OldPath, current); throw; }
        }

        private static Version Normalize(Version v)
        {
            // Build and Revision are -1 when absent. Clamping them to 0 lets comparisons and
            // ToString(3) work on any parsed version.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
