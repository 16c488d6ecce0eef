using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvaTia
{
    // The manifest lists game-relative paths with their SHA-256 and download URL. Originals are backed up where we find
    // a pristine copy; net-new files are recorded so "restore" removes exactly those.
    sealed class ModNetworkException : Exception   // every configured mirror was unreachable
    {
        internal ModNetworkException(Exception inner)
            : base(UiText.T("Не удалось связаться ни с основным сайтом, ни с зеркалом. Похоже, соединение блокирует или " +
                            "замедляет провайдер: попробуйте включить VPN и нажать «Проверить обновления». Играть можно и так: " +
                            "уже установленные моды остаются.",
                            "Could not reach the main site or the mirror. Your internet provider may be blocking or slowing the connection: " +
                            "try a VPN and press CHECK FOR UPDATES. You can still play: the mods installed earlier stay in place."), inner) { }
    }

    /// <summary>
    /// All state (pristine originals, the added-files list, timestamped backups) lives in one
    /// per-user folder outside the game directory.
    /// </summary>
    static class ModUpdater
    {
        // The bundled public key that manifest signatures are checked against.
        const string ManifestPublicKey =
            "<RSAKeyValue><Modulus>q/fLgwRxE5CzHA1zmay1mTuJgA5DychZymcIllm56dk6l7Z7yhPhokCs066tzOSAtf8LWnWREVjGtFPqrahEmHb84Gs9c0aeeoKxfOBoyGz2PQ6kyWr0+hUkym+yNDqCen2GP94zE7GEpOLwzMoA19Y/RI5/2POKN8ahrXZPZLV2ZQ8tJrQ9uUSn/DSawlZ1C1NciwRmJ3+gWUyZifdbbn6WfLMph9/G19kLVnwz9ioHR/mjHsLPjShkjNI128/ThZFv5fNt3qwba5S7uKjlzZrRwzW63Gu1ikX0xzxkn7fqTfZl7L6ls860kC6okDIdctYAEUaAa0GI4WDDxhUYVTr99xrdssq7eWj8LYd8M5Yu3lCKX+MxcPEZuBTJEyvmbMpOZC+ZVp+VVQPzCVroMepSjmvQZ7AkXDvpjJtjazmnfmA9QfYn2imkAseJz4ESkqHqxosVD+XnSS2fj65eIOGdkGF6z2GOZBSvhMKTt6rlQ9Xhi8oEKef0cMOV46On</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static bool SignatureOk(byte[] body, byte[] signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ManifestPublicKey);
                return rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        // One manifest, from an HTTPS URL (trusted by the OS store), or from a plain HTTP one. A plain HTTP manifest must
        // download a detached RSA-SHA256 .sig and verify it against the bundled public key before its lines are used.
        internal static string FetchManifest(Uri uri, out bool signedHttp)
        {
            signedHttp = false;
            // An HTTPS manifest is not signature-checked. signedHttp stays false, so its entries
            // must use HTTPS URLs too. Without a charset from the server it is read as UTF-8, as a
            // plain HTTP one is.
            if (uri.Scheme == Uri.UriSchemeHttps)
                using (WebClient client = NewClient()) { client.Encoding = Encoding.UTF8; return client.DownloadString(uri); }
            if (uri.Scheme != Uri.UriSchemeHttp)
                throw new InvalidDataException("Unsupported manifest URL: " + uri);
            byte[] body; string signatureText; byte[] signature;
            using (WebClient client = NewClient())
            {
                body = client.DownloadData(uri);
                // The signature sits at the manifest URL with ".sig" appended.
                signatureText = client.DownloadString(new Uri(uri.AbsoluteUri + ".sig"));
                try { signature = Convert.FromBase64String(signatureText.Trim()); }
                catch (FormatException) { throw new InvalidDataException("Manifest signature is not valid base64: " + uri); }
            }
            bool ok;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(ManifestPublicKey);
                // Verification covers the raw bytes before decoding, so the text returned is
                // exactly what was signed.
                ok = rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
            if (!ok) throw new InvalidDataException("Manifest signature check failed: " + uri);
            signedHttp = true;
            return new UTF8Encoding(false).GetString(body);
        }

        // The configured sources, MOST RECENTLY USED FIRST, so a mirror that is blocked on this network does not cost its
        // connect timeout on every check.
        internal static string[] Sources()
        {
            List<string> sources = LauncherSettings.Get("ModManifestUrl")
                .Split(new[] { ' ', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string last = LauncherSettings.Get("LastModSource");
            // A remembered source that is no longer configured is ignored rather than re-added.
            if (!String.IsNullOrEmpty(last) && sources.Remove(last)) sources.Insert(0, last);
            return sources.ToArray();
        }

        static void RememberSource(string source)
        {
            try { if (LauncherSettings.Get("LastModSource") != source) LauncherSettings.Set("LastModSource", source); }
            catch (Exception) { }   // an unwritable settings file only costs the optimisation, never the update
        }

        // Tries every configured source until one succeeds.
        internal static string ApplyConfigured(string gameRoot)
        {
            return ApplyConfigured(gameRoot, null);
        }

        // onSource tells the caller which mirror it is about to try, so the UI can say what is happening and how long it can take.
        internal static string ApplyConfigured(string gameRoot, Action<int, int> onSource)
        {
            string[] sources = Sources();
            // With no configured sources this returns an empty string, not an error.
            if (sources.Length == 0) return String.Empty;
            Exception lastFailure = null;
            bool allMirrorsWebFailures = true;   // the network message is only shown when every failure was a network one
            for (int i = 0; i < sources.Length; i++)
            {
                string manifestUrl = sources[i];
                if (onSource != null) onSource(i, sources.Length);
                try { string result = ApplyFrom(gameRoot, manifestUrl); RememberSource(manifestUrl); return result; }
                catch (WebException wex) { lastFailure = wex; continue; }                                         // unreachable or timed out: next source
                catch (IOException ioe) { lastFailure = ioe; if (!(ioe.InnerException is System.Net.Sockets.SocketException)) allMirrorsWebFailures = false; continue; }   // the WebClient's download body stream reports a DROPPED LINK as a plain IOException with the socket's error as the inner exception; any other IOException is not a network error.
                catch (InvalidDataException ide) { lastFailure = ide; allMirrorsWebFailures = false; continue; }   // a signature/manifest format problem can still affect one mirror only
            }
            // lastFailure is set here because the list is non-empty and every pass either returns
            // or records a failure.
            if (allMirrorsWebFailures) throw new ModNetworkException(lastFailure);
            throw lastFailure;
        }

        static string ApplyFrom(string gameRoot, string manifestUrl)
        {
            Uri manifestUri;
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out manifestUri))
                throw new InvalidDataException("Invalid ModManifestUrl");

            bool signedHttp;
            string manifest = FetchManifest(manifestUri, out signedHttp);
            string[] lines = manifest.Replace("\r\n", "\n").Split('\n');
            // The first line must read SCMOD1 after trimming. Entries start on the second line.
            if (lines.Length == 0 || lines[0].Trim() != "SCMOD1") throw new InvalidDataException("Unsupported mod manifest format");

            int applied = 0;
            for (int lineNumber = 1; lineNumber < lines.Length; lineNumber++)
            {
                string line = lines[lineNumber].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;   // the #LAUNCHER line belongs to the launcher's own update check
                string[] f = line.Split('\t');
                if (f.Length != 3) throw new InvalidDataException("Invalid mod manifest line " + (lineNumber + 1));
                // Forward slashes are accepted and turned into Windows separators before
                // validation, which splits on '\'.
                string relative = f[0].Replace('/', '\\');
                ValidateRelativePath(relative);
                string sha = f[1].Trim().ToUpperInvariant();
                if (!Regex.IsMatch(sha, "^[0-9A-F]{64}$")) throw new InvalidDataException("Invalid SHA-256 for " + relative);
                Uri url;
                if (!Uri.TryCreate(f[2].Trim(), UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttps && (!signedHttp || url.Scheme != Uri.UriSchemeHttp))) throw new InvalidDataException("Update URL must use HTTPS for " + relative);
                string target = Path.GetFullPath(Path.Combine(gameRoot, relative));
                // The trailing separator stops a sibling such as C:\Game2 from passing as inside
                // C:\Game.
                string rootPrefix = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path escapes the game directory: " + relative);
                // A file already matching its hash is skipped, so a repeated run downloads nothing
                // and reports the mods as up to date.
                if (File.Exists(target) && Sha256(target) == sha) continue;

                string download = target + ".scupdate.tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (WebClient client = NewClient()) client.DownloadFile(url, download);
                // The hash is checked before the game file is touched. A mismatch leaves the
                // target as it was.
                if (Sha256(download) != sha) { File.Delete(download); throw new InvalidDataException("Downloaded SHA-256 mismatch for " + relative); }

                if (File.Exists(target))
                {
                    string original = Path.Combine(OriginalsRoot(), relative);
                    // Only the first pristine copy is kept (no overwrite). A file this updater
                    // added earlier is never taken for an original.
                    if (!File.Exists(original) && !IsListedAsAdded(relative))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(original));
                        File.Copy(target, original, false);
                    }
                    // Every replaced version is also copied to a timestamped folder, separate from
                    // the single pristine original.
                    string backup = Path.Combine(StateRoot(), "mod-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss"), relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(target, backup, true);
                    File.Replace(download, target, null);
                }
                else
                {
                    // A net-new file is recorded once so restore can delete it. A path that
                    // already has a saved original is not recorded, because restore copies the
                    // original back.
                    if (!File.Exists(Path.Combine(OriginalsRoot(), relative)) && !IsListedAsAdded(relative))
                        File.AppendAllText(AddedListPath(), relative + Environment.NewLine, new UTF8Encoding(false));
                    File.Move(download, target);
                }
                applied++;
            }
            return applied == 0 ? UiText.T("МОДЫ АКТУАЛЬНЫ", "MODS ARE UP TO DATE") : UiText.T("УСТАНОВЛЕНО ФАЙЛОВ: ", "FILES INSTALLED: ") + applied;
        }

        /// <summary>
        /// Copies every saved original back, then deletes every file listed as added. It returns
        /// the combined count. Both the originals folder and the list are removed afterwards, so
        /// the next update takes a fresh pristine baseline.
        /// </summary>
        internal static int RestoreOriginals(string gameRoot)
        {
            int restored = 0;
            string rootPrefix = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string originalsRoot = OriginalsRoot();
            if (Directory.Exists(originalsRoot))
            {
                string sourcePrefix = Path.GetFullPath(originalsRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string source in Directory.GetFiles(originalsRoot, "*", SearchOption.AllDirectories))
                {
                    // The path relative to the originals folder is the same path relative to the
                    // game folder.
                    string relative = Path.GetFullPath(source).Substring(sourcePrefix.Length);
                    string target = Path.GetFullPath(Path.Combine(gameRoot, relative));
                    // A saved file that would resolve outside the game folder is skipped, not
                    // restored.
                    if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(source, target, true);
                    restored++;
                }
                Directory.Delete(originalsRoot, true);
            }
            string added = AddedListPath();
            if (File.Exists(added))
            {
                foreach (string relative in File.ReadAllLines(added, Encoding.UTF8))
                {
                    string clean = relative.Trim();
                    if (clean.Length == 0) continue;
                    // An unsafe line throws before the list is deleted, so the list stays for a
                    // later attempt.
                    ValidateRelativePath(clean);
                    string target = Path.GetFullPath(Path.Combine(gameRoot, clean));
                    if (target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) && File.Exists(target)) { File.Delete(target); restored++; }
                }
                File.Delete(added);
            }
            return restored;
        }

        static bool IsListedAsAdded(string relative)
        {
            string added = AddedListPath();
            if (!File.Exists(added)) return false;
            foreach (string line in File.ReadAllLines(added, Encoding.UTF8))
                if (String.Equals(line.Trim(), relative, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static string StateRoot()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Targem\StarConflict\community-server-preset");
            Directory.CreateDirectory(root); return root;
        }

        static string OriginalsRoot()
        {
            return Path.Combine(StateRoot(), "mod-originals");
        }

        static string AddedListPath()
        {
            return Path.Combine(StateRoot(), "mod-added.txt");
        }

        internal static WebClient NewClient()
        {
            // This is a process-wide setting. .NET Framework 4.5 does not offer TLS 1.2 unless
            // asked.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            WebClient client = new TimeoutWebClient();
            // ToString(3) needs Build to be 0 or more, which Normalize guarantees.
            client.Headers[HttpRequestHeader.UserAgent] = "SC-Launcher/" + LauncherSelfUpdate.Current.ToString(3);
            return client;
        }

        sealed class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                // 10 s to get a response, and 30 s for any single read or write on HTTP, so a
                // stalled body fails instead of hanging.
                request.Timeout = 10000;
                var http = request as HttpWebRequest;
                if (http != null) http.ReadWriteTimeout = 30000;
                return request;
            }
        }

        static void ValidateRelativePath(string path)
        {
            // Rejects empty paths, rooted paths, any ".." segment and any colon (drive letters,
            // alternate data streams).
            if (String.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Split('\\').Contains("..") || path.IndexOf(':') >= 0)
                throw new InvalidDataException("Unsafe update path: " + path);
        }

        static string Sha256(string path)
        {
            // Same 64-digit uppercase form as the manifest hashes, so plain string comparison
            // works.
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
}
