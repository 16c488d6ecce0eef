/*
 * Manages a Windows service that runs its own copy of the launcher executable, and the
 * launcher-side control of it around a game session. Install, Uninstall and RunElevated register,
 * refresh and remove the service with sc.exe and icacls, and ServiceOutdated compares file hashes
 * to tell when the service copy must be replaced. The service and the launcher share state only
 * through files under Dir: state.txt, written by WriteState and read by ReadState, Describe and
 * StartForGame, plus service.log and tunnel.log. StartForGame must run before StopAfterGame,
 * because the static startedForGame flag set by the first gates the second. WriteReport gathers
 * settings, adapters, sing-box counters, the local diagnostics API output and log tails into a
 * text file on the desktop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BelvaTia
{
    internal static class GameTunnel
    {
        internal const bool TestBuild = false;
        /// <summary>
        /// Set only after StartForGame gets the service started, so StopAfterGame stops only a
        /// service this launcher process started.
        /// </summary>
        internal static bool startedForGame;
        /// <summary>
        /// Settings key read with a false default: when off, StartForGame does nothing and the
        /// tunnel setting is reported as False.
        /// </summary>
        internal const string SettingKey = "RuTunnel";
        /// <summary>
        /// Settings key for the diagnostics option; StartAutoReports returns at once unless it is
        /// on.
        /// </summary>
        internal const string DiagKey = "RuTunnelDiag";

        internal const string ServiceName = "SCGameTunnel";
        internal const string ServiceArg = "--tunnel-service";
        internal const string InstallArg = "--tunnel-install";
        internal const string UninstallArg = "--tunnel-uninstall";
        internal const string AdapterName = "sc-game-tunnel";
        /// <summary>
        /// Local port of the tunnel's diagnostics HTTP endpoint, used both by DiagRequest and by
        /// the raw socket that reads the debug log.
        /// </summary>
        internal const int DiagPort = 47802;
        /// <summary>
        /// Under the machine-wide application data folder, so the service account and every user
        /// resolve the same path.
        /// </summary>
        internal static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SC-Tunnel"); } }
        internal static string StateFile { get { return Path.Combine(Dir, "state.txt"); } }
        internal static string ServiceLog { get { return Path.Combine(Dir, "service.log"); } }
        internal static string TunnelLog { get { return Path.Combine(Dir, "tunnel.log"); } }
        internal static readonly string[] GameHosts = new string[] { "203.0.113.10", "203.0.113.20" };
        internal static readonly string[] ListSources = new string[] { "https://mirror1.example/tunnel/tunnel.txt", "https://mirror2.example/tunnel/tunnel.txt" };

        /// <summary>
        /// Writes one tab-separated line to a temporary file, then deletes the old state file and
        /// moves the new one in, so a reader never sees a half-written line; a reader in the short
        /// gap between delete and move gets "none" from ReadState. Any file error is ignored, but
        /// the state is still logged.
        /// </summary>
        internal static void WriteState(string state, string detail)
        {
            try
            {
                string tmp = StateFile + ".tmp";
                // The timestamp is UTC in the sortable "s" format with no zone suffix, which is
                // why StartForGame parses it with AssumeUniversal.
                File.WriteAllText(tmp, state + "\t" + (detail ?? "") + "\t" + DateTime.UtcNow.ToString("s") + "\t" + LauncherSelfUpdate.Current.ToString(3), new UTF8Encoding(false));
                if (File.Exists(StateFile)) File.Delete(StateFile);
                File.Move(tmp, StateFile);
            }
            catch { }
            Log("state " + state + " " + detail);
        }

        /// <summary>
        /// The file is opened with read, write and delete sharing so that reading does not block
        /// the service from rewriting or replacing it. A missing or unreadable file gives { "none",
        /// "" }.
        /// </summary>
        internal static string[] ReadState()
        {
            try
            {
                using (FileStream fs = new FileStream(StateFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
                {
                    // state, detail, timestamp, launcher version.
                    string[] fields = r.ReadToEnd().Trim().Split('\t');
                    // A line with only one field is padded with an empty detail so callers can
                    // always index s[1]; only two fields are guaranteed, so s[2] must be
                    // length-checked, as StartForGame does.
                    return fields.Length >= 2 ? fields : new string[] { fields[0], "" };
                }
            }
            catch { return new string[] { "none", "" }; }
        }

        /// <summary>
        /// Appends a local-time stamped line to service.log and swallows every error, so logging
        /// can never break the caller.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                FileInfo fi = new FileInfo(ServiceLog);
                // Once the log passes 1 MiB it is deleted and started afresh rather than rotated,
                // so older entries are lost.
                if (fi.Exists && fi.Length > 1024 * 1024) fi.Delete();
                File.AppendAllText(ServiceLog, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Runs a console tool hidden, logs its command line, exit code and combined output
        /// flattened to one line, and returns the exit code, or -1 if the process could not be
        /// started.
        /// </summary>
        internal static int RunTool(string exe, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    // Both streams are read to end before this wait, so the wait normally returns
                    // at once; the 30 s limit applies only after the output has closed.
                    p.WaitForExit(30000);
                    Log(exe + " " + args + " -> " + p.ExitCode + " " + output.Trim().Replace("\r", " ").Replace("\n", " "));
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log(exe + " failed: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// True only when an interface named exactly like the tunnel adapter exists and is Up;
        /// enumeration errors count as down.
        /// </summary>
        internal static bool AdapterUp()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == AdapterName && n.OperationalStatus == OperationalStatus.Up);
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks the service up by its service name among all installed services; errors count as
        /// not installed.
        /// </summary>
        internal static bool Installed()
        {
            try { return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName); }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 when the service exists afterwards, 2 when the sc.exe steps ran but no service
        /// is registered, and 1 on an exception; tool failures themselves are only logged by
        /// RunTool.
        /// </summary>
        internal static int Install()
        {
            // Admin. Copies the launcher itself in as the service, run with --tunnel-service.
            try
            {
                Directory.CreateDirectory(Dir);
                // Removes inherited permissions and grants full control to the well-known SIDs for
                // LocalSystem and Administrators, and read and execute to Users, so ordinary users
                // can read state and logs but not replace the service executable.
                RunTool("icacls.exe", "\"" + Dir + "\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX");
                string svc = Path.Combine(Dir, "SC-Tunnel-Service.exe");
                // The running service holds its executable open, so it is stopped and given two
                // seconds before the copy overwrites the file.
                if (Installed()) { RunTool("sc.exe", "stop " + ServiceName); Thread.Sleep(2000); }
                File.Copy(LauncherSelfUpdate.ExePath, svc, true);
                // Builds a binPath whose value itself contains quotes around the executable path,
                // so a path with spaces still works; sc.exe gets "\"...\\SC-Tunnel-Service.exe\"
                // --tunnel-service".
                string bin = "\"\\\"" + svc + "\\\" " + ServiceArg + "\"";
                // An existing registration is reconfigured instead of created again, which lets
                // Install double as the refresh step after ServiceOutdated reports true.
                if (Installed())
                    RunTool("sc.exe", "config " + ServiceName + " binPath= " + bin + " start= demand");
                else
                    RunTool("sc.exe", "create " + ServiceName + " binPath= " + bin + " start= demand DisplayName= \"SC Game Tunnel\"");
                RunTool("sc.exe", "description " + ServiceName + " \"Star Conflict EU: game-only tunnel (only the game server's traffic). Installed by SC Launcher.\"");
                // Started on demand only; authenticated users may start and stop it.
                RunTool("sc.exe", "sdset " + ServiceName + " D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRCRPWP;;;AU)");
                // Resets the shared state so Describe shows ready right after installation.
                WriteState("installed", "");
                return Installed() ? 0 : 2;
            }
            catch (Exception ex) { Log("install failed: " + ex); return 1; }
        }

        /// <summary>
        /// Compares SHA-256 hashes of the installed service copy and the running launcher
        /// executable. A missing copy counts as outdated, but any read error returns false, so a
        /// locked or unreadable file does not cause a reinstall.
        /// </summary>
        internal static bool ServiceOutdated()
        {
            // The service runs its own copy of the launcher. If that copy differs from the
            // launcher the user is running, the service is outdated and must be refreshed.
            try
            {
                string svc = Path.Combine(Dir, "SC-Tunnel-Service.exe");
                if (!File.Exists(svc)) return true;
                byte[] svcHash, launcherHash;
                using (SHA256 sha = SHA256.Create())
                {
                    using (FileStream fs = new FileStream(svc, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        svcHash = sha.ComputeHash(fs);
                    using (FileStream fs = new FileStream(LauncherSelfUpdate.ExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        launcherHash = sha.ComputeHash(fs);
                }
                return !svcHash.SequenceEqual(launcherHash);
            }
            catch { return false; }
        }

        /// <summary>
        /// Stops the service and waits three seconds, kills tunnel processes started from Dir,
        /// deletes the registration and then the whole directory; a directory that cannot be
        /// removed is ignored and the result is still 0.
        /// </summary>
        internal static int Uninstall()
        {
            try
            {
                if (Installed()) { RunTool("sc.exe", "stop " + ServiceName); Thread.Sleep(3000); }
                KillSingBox();
                if (Installed()) RunTool("sc.exe", "delete " + ServiceName);
                Thread.Sleep(1000);
                try { Directory.Delete(Dir, true); } catch { }
                return 0;
            }
            catch (Exception ex) { Log("uninstall failed: " + ex); return 1; }
        }

        /// <summary>
        /// 16 random bytes from the cryptographic generator become 32 lowercase hex characters, the
        /// form DiagSecret's pattern accepts.
        /// </summary>
        internal static string NewSecret()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads client.json from Dir and pulls the secret with a pattern that requires exactly one
        /// space after the colon; no match gives an empty string, while a missing file throws to
        /// the caller.
        /// </summary>
        static string DiagSecret()
        {
            Match m = Regex.Match(File.ReadAllText(Path.Combine(Dir, "client.json")), "\"secret\": \"([0-9a-f]+)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        static HttpWebRequest DiagRequest(string path, string secret, int timeout)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + DiagPort + path);
            // Setting no proxy keeps this loopback request from being sent through a system-wide
            // proxy.
            req.Proxy = null;
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            req.Headers["Authorization"] = "Bearer " + secret;
            return req;
        }

        /// <summary>
        /// Takes at least 23 seconds: three for the CPU sample and twenty for the debug log. Each
        /// section catches its own errors and writes the message instead, so one failing source
        /// does not hide the others.
        /// </summary>
        static void AppendDiagnostics(StringBuilder b)
        {
            b.AppendLine("==== diagnostics");
            try
            {
                using (PerformanceCounter cpu = new PerformanceCounter("Process", "% Processor Time", "sing-box", true))
                {
                    // The first NextValue of a rate counter has no earlier sample and returns 0,
                    // so one sample is taken and discarded before waiting three seconds.
                    cpu.NextValue();
                    Thread.Sleep(3000);
                    float raw = cpu.NextValue();
                    Func<string, float> ctr = delegate(string name)
                    {
                        using (PerformanceCounter c = new PerformanceCounter("Process", name, "sing-box", true))
                            return c.NextValue();
                    };
                    // The raw counter is a percentage of one core, so on 8 logical processors a
                    // reading of 40 prints as 40.0% of one core and 5.0% of all 8. Byte counters
                    // are divided by 1048576 to give MB.
                    b.AppendLine(string.Format("sing-box: cpu {0:0.0}% of one core ({1:0.0}% of all {2}), private MB {3:0}, working set MB {4:0}, threads {5}, handles {6}",
                        raw, raw / Environment.ProcessorCount, Environment.ProcessorCount,
                        ctr("Private Bytes") / 1048576f, ctr("Working Set") / 1048576f, ctr("Thread Count"), ctr("Handle Count")));
                }
            }
            catch (Exception ex) { b.AppendLine("sing-box counters: " + ex.Message); }
            string secret = "";
            // On failure the secret stays empty and both diagnostic requests still go out, so
            // their own error replies show up in the report.
            try { secret = DiagSecret(); } catch (Exception ex) { b.AppendLine("secret: " + ex.Message); }
            try
            {
                HttpWebRequest req = DiagRequest("/connections", secret, 5000);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string body = sr.ReadToEnd();
                    // Bodies longer than 12000 characters are cut to that length and marked with
                    // an ellipsis to keep the report bounded.
                    b.AppendLine("connections json (" + body.Length + " chars): " + (body.Length > 12000 ? body.Substring(0, 12000) + " …" : body));
                }
            }
            catch (Exception ex) { b.AppendLine("connections: " + ex.Message); }
            try
            {
                string routes = RunCapture("route.exe", "print -4");
                // Keeps only IPv4 route table lines whose first column starts with one of the
                // listed prefixes, so the report shows the default and tunnel-related routes
                // without the full table.
                foreach (string line in routes.Split('\n'))
                    if (Regex.IsMatch(line, "^\\s+(0\\.0\\.0\\.0|57\\.131\\.|146\\.59\\.|194\\.195\\.|155\\.133\\.|128\\.0\\.0\\.0)"))
                        b.AppendLine("route: " + line.Trim());
            }
            catch (Exception ex) { b.AppendLine("routes: " + ex.Message); }
            b.AppendLine("==== tunnel debug log, 20 s");
            // A raw socket, read for 20 s, because the log endpoint keeps the connection open.
            int n = 0;
            try
            {
                using (TcpClient tc = new TcpClient())
                {
                    if (!tc.ConnectAsync("127.0.0.1", DiagPort).Wait(3000))
                        throw new IOException("no answer on 127.0.0.1:" + DiagPort);
                    NetworkStream stream = tc.GetStream();
                    byte[] req = Encoding.ASCII.GetBytes("GET /logs?level=debug HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer " + secret + "\r\n\r\n");
                    stream.Write(req, 0, req.Length);
                    StringBuilder sb = new StringBuilder();
                    byte[] buf = new byte[8192];
                    DateTime until = DateTime.UtcNow.AddSeconds(20);
                    // DataAvailable is polled every 100 ms instead of blocking in Read, so the
                    // loop ends at the 20 s deadline even when the server sends nothing; a
                    // zero-byte read means the server closed the connection and ends it early.
                    while (DateTime.UtcNow < until)
                    {
                        if (!stream.DataAvailable)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        int read = stream.Read(buf, 0, buf.Length);
                        if (read <= 0) break;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, read));
                    }
                    // Only the HTTP status line and lines starting with "{" are kept, which drops
                    // the chunk-size lines between them. At most 600 are written, but n counts
                    // every matching line, so the total printed below can exceed 600.
                    foreach (string line in sb.ToString().Split('\n'))
                        if (line.StartsWith("{") || line.StartsWith("HTTP/"))
                            if (n++ < 600) b.AppendLine(line.TrimEnd('\r'));
                }
            }
            catch (Exception ex) { b.AppendLine("debug log: " + ex.Message); }
            b.AppendLine("(" + n + " log lines in 20 s)");
        }

        /// <summary>
        /// Captures standard output only and waits at most ten seconds after it has been read;
        /// unlike RunTool, start failures throw to the caller.
        /// </summary>
        static string RunCapture(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); return o; }
        }

        /// <summary>
        /// Only sing-box processes whose executable lies under Dir are killed. A process whose
        /// module path cannot be read throws and is skipped, and so is left running.
        /// </summary>
        internal static void KillSingBox()
        {
            foreach (Process p in Process.GetProcessesByName("sing-box"))
            {
                try { if (p.MainModule.FileName.StartsWith(Dir, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } }
                catch { }
            }
        }

        /// <summary>
        /// Starts the launcher again with the given argument through the runas verb, which asks for
        /// elevation, waits for it and returns its exit code; -1 means the elevation prompt was
        /// declined.
        /// </summary>
        internal static int RunElevated(string arg)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(LauncherSelfUpdate.ExePath, arg);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
            }
            catch (System.ComponentModel.Win32Exception) { return -1; } // UAC declined
        }

        /// <summary>
        /// Returns true as soon as a start has been requested, not when the service is running, so
        /// callers must watch the state file for the real outcome. A service stopping is given up
        /// to 15 s to reach Stopped first, since Start on a stopping service fails.
        /// </summary>
        internal static bool StartService(string arg)
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running) return true;
                    if (sc.Status == ServiceControllerStatus.StopPending)
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    // A non-null argument is handed to the service as a start parameter;
                    // StartForGame passes null.
                    if (arg == null) sc.Start();
                    else sc.Start(new string[] { arg });
                    return true;
                }
            }
            catch (Exception ex) { LauncherMode.WriteLauncherLog("Tunnel: start failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Any status other than Stopped, including start and stop pending, counts as running;
        /// errors such as a missing service count as not running.
        /// </summary>
        internal static bool ServiceRunning()
        {
            try { using (ServiceController sc = new ServiceController(ServiceName)) return sc.Status != ServiceControllerStatus.Stopped; }
            catch { return false; }
        }

        internal static void StopService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    // Only a Running service is asked to stop, and the call does not wait for it
                    // to reach Stopped.
                    if (sc.Status == ServiceControllerStatus.Running) sc.Stop();
                }
            }
            catch (Exception ex) { LauncherMode.WriteLauncherLog("Tunnel: stop failed: " + ex.Message); }
        }

        /// <summary>
        /// Without the service installed the status is off; otherwise the state written by the
        /// service picks the text, and "none" or any unknown state shows as ready.
        /// </summary>
        internal static string Describe()
        {
            if (!Installed()) return UiText.T("выключен", "off");
            // The service writes the state. Read it back.
            string[] s = ReadState();
            switch (s[0])
            {
                case "installed": case "stopped": case "ready": return UiText.T("готов", "ready");
                case "checking": return UiText.T("проверка…", "checking…");
                case "downloading": return UiText.T("скачиваем " + s[1] + " %", "downloading " + s[1] + " %");
                case "starting": return UiText.T("запуск…", "starting…");
                case "up": return UiText.T("работает (" + s[1] + ")", "running (" + s[1] + ")");
                case "error": return UiText.T("ошибка: ", "error: ") + s[1];
                default: return UiText.T("готов", "ready");
            }
        }

        internal static void StartAutoReports()
        {
            // Only with the diagnostics setting on. The reports wait minutes, so they run in the
            // background while the game mode waits for the game.
            if (!LauncherSettings.GetBoolean(DiagKey, false)) return;
            LauncherMode.WriteLauncherLog("Tunnel: auto reports at 3 and 10 minutes");
            // A background thread, so a pending report does not keep the process alive once the
            // launcher exits.
            new Thread(WriteAutoReports) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocks the caller for up to about 90 seconds. Each failure or timeout warns in a modal
        /// box and returns, so the game is started either way.
        /// </summary>
        internal static void StartForGame()
        {
            try
            {
                if (!LauncherSettings.GetBoolean(SettingKey, false)) return;
                if (!Installed()) return;
                DateTime since = DateTime.UtcNow;
                if (!StartService(null))
                {
                    Warn(UiText.T("Не удалось запустить туннель. Игра стартует без него.", "Could not start the tunnel. The game starts without it."));
                    return;
                }
                startedForGame = true;
                // Time of the last start request; it limits restarts of a stopped service to one
                // every three seconds.
                DateTime nudged = DateTime.UtcNow;
                // Up to 90 s for the service to report up. Restart a service that stopped.
                while ((DateTime.UtcNow - since).TotalSeconds < 90)
                {
                    // After a restart the window start is moved to no earlier than 60 s ago, so at
                    // least 30 s remain before the 90 s limit: at 80 s elapsed since becomes now
                    // minus 60, leaving 30 s. Moving it forward also makes states written before
                    // the restart count as stale.
                    if (!ServiceRunning() && (DateTime.UtcNow - nudged).TotalSeconds > 3) { StartService(null); nudged = DateTime.UtcNow; since = since > DateTime.UtcNow.AddSeconds(-60) ? since : DateTime.UtcNow.AddSeconds(-60); }
                    string[] s = ReadState();
                    // A state counts only if its UTC timestamp is at most two seconds before the
                    // window start, so an "up" or "error" left over from an earlier run is
                    // ignored; missing or unparsable timestamps are never fresh.
                    DateTime t; bool fresh = s.Length > 2 && DateTime.TryParse(s[2], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t) && t >= since.AddSeconds(-2);
                    if (fresh && s[0] == "up") { LauncherMode.WriteLauncherLog("Tunnel: up via " + s[1]); return; }
                    if (fresh && s[0] == "error") { Warn(UiText.T("Туннель не запустился: ", "The tunnel did not start: ") + s[1] + UiText.T("\nИгра стартует без него.", "\nThe game starts without it.")); return; }
                    Thread.Sleep(500);
                }
                Warn(UiText.T("Туннель не поднялся за 90 секунд. Игра стартует без него.", "The tunnel did not come up in 90 seconds. The game starts without it."));
            }
            catch (Exception ex) { LauncherMode.WriteLauncherLog("Tunnel: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing unless this process started the service. The tunnel stays up while another
        /// launcher process exists or while a process named game appears during about 15 seconds of
        /// checks, 30 polls at 500 ms, and is stopped otherwise.
        /// </summary>
        internal static void StopAfterGame()
        {
            if (!startedForGame) return;
            // Leave the service up while another launcher copy is running.
            if (OtherLauncherRunning())
            {
                LauncherMode.WriteLauncherLog("Tunnel: another launcher copy is running, tunnel stays on");
                return;
            }
            // Leave the tunnel up while a game process is still running.
            for (int w = 0; w < 30; w++)
            {
                if (Process.GetProcessesByName("game").Length > 0)
                {
                    LauncherMode.WriteLauncherLog("Tunnel: a game is still running, tunnel stays on");
                    return;
                }
                Thread.Sleep(500);
            }
            StopService();
            LauncherMode.WriteLauncherLog("Tunnel: stopped after the game");
        }

        /// <summary>
        /// Looks for another process with this process's name and a different id; errors count as
        /// none.
        /// </summary>
        static bool OtherLauncherRunning()
        {
            try
            {
                using (Process me = Process.GetCurrentProcess())
                    return Process.GetProcessesByName(me.ProcessName).Any(p => p.Id != me.Id);
            }
            catch { return false; }
        }

        static void Warn(string text)
        {
            LauncherMode.WriteLauncherLog("Tunnel: " + text.Replace("\n", " "));
            // A modal box, so the calling thread waits here until the user closes it.
            MessageBox.Show(text, "SC Launcher", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Only the first game host is probed, with six seconds each for connecting and reading. A
        /// refused or timed-out connection throws inside the wait and the catch also reports
        /// blocked.
        /// </summary>
        internal static bool LooksBlocked()
        {
            // Sends a connection request to the game server on port 3801; no answer
            // or a failed connection counts as blocked.
            try
            {
                using (TcpClient t = new TcpClient())
                {
                    if (!t.ConnectAsync(GameHosts[0], 3801).Wait(6000) || !t.Connected) return true;
                    NetworkStream s = t.GetStream();
                    s.ReadTimeout = 6000;
                    byte[] req = new byte[] { 3, 0, 0, 19, 14, 224, 0, 0, 0, 0, 0, 1, 0, 8, 0, 3, 0, 0, 0 };
                    s.Write(req, 0, req.Length);
                    byte[] resp = new byte[64];
                    int n = s.Read(resp, 0, resp.Length);
                    // Any reply byte means the server answered; a closed connection reads 0 and
                    // counts as blocked, and a read timeout throws to the catch.
                    return n <= 0;
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Builds the report in memory and returns its path on the desktop. Through
        /// AppendDiagnostics it takes more than 20 seconds, which is why the automatic reports run
        /// on a background thread.
        /// </summary>
        internal static string WriteReport()
        {
            StringBuilder r = new StringBuilder();
            r.AppendLine("SC Launcher support report " + DateTime.Now.ToString("s") + ", launcher " + LauncherSelfUpdate.Current.ToString(3) + ", " + Environment.OSVersion);
            r.AppendLine("tunnel setting: " + LauncherSettings.GetBoolean(SettingKey, false) + ", service installed: " + Installed() + ", state: " + String.Join(" | ", ReadState()));
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    r.AppendLine("adapter: " + n.Name + " | " + n.Description + " | " + n.OperationalStatus);
            }
            catch { }
            AppendDiagnostics(r);
            // Appends the last N lines of a file, opened with full sharing so the live writers are
            // not blocked. A file ending in a newline splits into one extra empty element, so a
            // 500-line file gives 501 elements and the last 120 are kept, the final one empty.
            Action<string, string, int> tail = delegate(string title, string path, int lines)
            {
                r.AppendLine("==== " + title + " (" + path + ")");
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string[] all = sr.ReadToEnd().Replace("\r\n", "\n").Split('\n');
                        foreach (string l in all.Skip(Math.Max(0, all.Length - lines))) r.AppendLine(l);
                    }
                }
                catch (Exception ex) { r.AppendLine("(" + ex.Message + ")"); }
            };
            tail("launcher.log", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Targem\StarConflict\community-server-preset\launcher.log"), 80);
            tail("service.log", ServiceLog, 120);
            tail("tunnel.log", TunnelLog, 120);
            // The name carries the local time to the minute, so a second report in the same minute
            // overwrites the first.
            string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SC-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt");
            File.WriteAllText(dest, r.ToString(), new UTF8Encoding(false));
            return dest;
        }

        /// <summary>
        /// The sleeps are 3 then 7 minutes, so reports fall at 3 and 10 minutes after start; the
        /// first check that finds no process named game ends the thread without a report.
        /// </summary>
        static void WriteAutoReports()
        {
            // After 3 and 10 minutes, as long as the game is running.
            foreach (int minutes in new int[] { 3, 10 })
            {
                Thread.Sleep((minutes == 3 ? 3 : 7) * 60000);
                if (Process.GetProcessesByName("game").Length == 0) return;
                try { LauncherMode.WriteLauncherLog("Tunnel: auto report " + WriteReport()); }
                catch (Exception ex) { LauncherMode.WriteLauncherLog("Tunnel: auto report failed: " + ex.Message); }
            }
        }
    }

}
