/*
 * Runs a Windows service that brings up a sing-box tunnel adapter and routes a fixed set of game
 * hosts through it. TunnelList.Load fetches a signed, tab-separated server list, falling back to a
 * signed local cache. TunnelService.Run then installs or reuses the sing-box component, checking
 * it against the list's SHA-256. It picks the first server that answers on TCP, writes client.json
 * and starts sing-box until the adapter appears. When the list has an HY2 row for the chosen
 * server, game UDP uses a hysteria2 outbound if a local probe gets a reply; otherwise the config
 * is rewritten without it. Progress and errors are reported through GameTunnel.WriteState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelvaTia
{
    /// <summary>
    /// One parsed tunnel list: the component version, its expected SHA-256 as upper-case hex, the
    /// download URLs, the SERVER rows and the HY2 rows.
    /// </summary>
    internal sealed class TunnelList
    {
        internal string Version;
        internal string Sha256;
        internal List<string> Urls = new List<string>();
        /// <summary>
        /// Each entry is the whole 8-field SERVER row with the tag at index 0. WriteConfig reads
        /// the host from 2, port 3, uuid 4, public key 5, short id 6 and server name 7.
        /// </summary>
        internal List<string[]> Servers = new List<string[]>();
        /// <summary>
        /// Keyed by the row's second field, which Run matches against server[1]; a later row with
        /// the same key replaces an earlier one.
        /// </summary>
        internal Dictionary<string, string[]> Hy2 = new Dictionary<string, string[]>();

        /// <summary>
        /// Tries the sources in order. A source counts only if the list and its .sig both download,
        /// the signature verifies and Parse accepts the text. If every source fails, the cached
        /// pair is verified again and parsed; any failure there is swallowed and the localized
        /// no-connection error is thrown.
        /// </summary>
        internal static TunnelList Load()
        {
            string cache = Path.Combine(GameTunnel.Dir, "tunnel.txt");
            foreach (string src in GameTunnel.ListSources)
            {
                try
                {
                    byte[] data;
                    byte[] sig;
                    using (WebClient wc = ModUpdater.NewClient())
                    {
                        data = wc.DownloadData(src);
                        // The .sig file is base64 text, decoded after trimming whitespace.
                        sig = Convert.FromBase64String(new UTF8Encoding(false).GetString(wc.DownloadData(src + ".sig")).Trim());
                    }
                    if (!ModUpdater.SignatureOk(data, sig)) { GameTunnel.Log("tunnel list signature failed: " + src); continue; }
                    TunnelList list = Parse(new UTF8Encoding(false).GetString(data));
                    // The cache is written only after Parse succeeds, so a signed but malformed
                    // list never replaces a working cache.
                    File.WriteAllBytes(cache, data);
                    File.WriteAllBytes(cache + ".sig", sig);
                    GameTunnel.Log("tunnel list from " + src);
                    return list;
                }
                catch (Exception ex) { GameTunnel.Log("tunnel list " + src + ": " + ex.Message); }
            }
            try
            {
                byte[] data = File.ReadAllBytes(cache);
                byte[] sig = Convert.FromBase64String(File.ReadAllText(cache + ".sig").Trim());
                if (ModUpdater.SignatureOk(data, sig))
                {
                    GameTunnel.Log("tunnel list from cache");
                    return Parse(new UTF8Encoding(false).GetString(data));
                }
            }
            catch { }
            throw new InvalidDataException(UiText.T("нет связи с сайтами туннеля", "cannot reach the tunnel sites"));
        }

        /// <summary>
        /// Only letters, digits, underscore, dot, colon and hyphen, so a field spliced into
        /// client.json as a JSON string cannot hold quotes, backslashes or spaces.
        /// </summary>
        private static readonly Regex Safe = new Regex("^[A-Za-z0-9_.:\\-]+$");

        private static TunnelList Parse(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "SCTUN1") throw new InvalidDataException("bad tunnel list");
            TunnelList l = new TunnelList();
            foreach (string raw in lines.Skip(1))
            {
                // Trim also strips tabs at either end, so an empty first or last field vanishes
                // and changes the field count checked below.
                string[] p = raw.Trim().Split('\t');
                // SERVER rows need exactly 8 fields and HY2 rows exactly 6, with the fields after
                // the tag passing Safe; the last HY2 field may hold only base64 characters.
                if (p[0] == "COMPONENT" && p.Length >= 4)
                {
                    l.Version = p[1];
                    l.Sha256 = p[2].ToUpperInvariant();
                    for (int i = 3; i < p.Length; i++) if (p[i].StartsWith("https://")) l.Urls.Add(p[i]);
                }
                else if (p[0] == "SERVER" && p.Length == 8 && p.Skip(1).All(x => Safe.IsMatch(x)))
                    l.Servers.Add(p);
                else if (p[0] == "HY2" && p.Length == 6 && p.Skip(1).Take(4).All(x => Safe.IsMatch(x)) && Regex.IsMatch(p[5], "^[A-Za-z0-9+/=]+$"))
                    l.Hy2[p[1]] = p;
            }
            // A usable list needs a 64-digit hex hash, at least one https URL and one SERVER row.
            // HY2 rows are optional.
            if (l.Sha256 == null || !Regex.IsMatch(l.Sha256, "^[0-9A-F]{64}$") || l.Urls.Count == 0 || l.Servers.Count == 0)
                throw new InvalidDataException("incomplete tunnel list");
            return l;
        }
    }

    /// <summary>
    /// All work runs on a background thread started by OnStart. box, server and runner are shared
    /// between that thread and OnStop, and stopping is volatile so the loops in Run and StartBox
    /// see OnStop's request.
    /// </summary>
    internal sealed class TunnelService : ServiceBase
    {
        private const int Hy2ProbePort = 47801;
        /// <summary>
        /// Appended after the game rules, so traffic to any other IPv4 or IPv6 address is dropped.
        /// </summary>
        private const string DropRest = "{\"ip_cidr\": [\"0.0.0.0/0\", \"::/0\"], \"action\": \"reject\", \"method\": \"drop\"}";
        private volatile bool stopping;
        private Process box;
        private string[] server;
        private Thread runner;

        internal TunnelService()
        {
            ServiceName = GameTunnel.ServiceName;
            CanStop = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // With "prepare" as the first argument, Run only checks that sing-box can bring up the
            // adapter, then reports ready without adding routes.
            bool prepareOnly = args != null && args.Length > 0 && args[0] == "prepare";
            runner = new Thread(() => Run(prepareOnly)) { IsBackground = true };
            runner.Start();
        }

        protected override void OnStop()
        {
            stopping = true;
            // Read before Run ends: the error or ready state that Run wrote before stopping itself
            // stays for the launcher to read.
            string state = GameTunnel.ReadState()[0];
            // Run is waited for, so a sing-box or routes it added after this point are cleaned up
            // too.
            if (runner != null) runner.Join();
            Cleanup();
            if (state != "error" && state != "ready") GameTunnel.WriteState("stopped", "");
        }

        /// <summary>
        /// State moves from checking through downloading and starting to up, or to ready in prepare
        /// mode. Any exception ends the run with error and the exception's message.
        /// </summary>
        private void Run(bool prepareOnly)
        {
            try
            {
                GameTunnel.WriteState("checking", "");
                TunnelList list = TunnelList.Load();
                EnsureComponent(list);
                GameTunnel.WriteState("starting", "");
                server = PickServer(list);
                if (server == null) throw new InvalidOperationException(UiText.T("серверы туннеля недоступны", "tunnel servers unreachable"));
                string[] hy;
                // hy stays null when the list has no HY2 row for this server's name, which
                // produces a config with only the vless outbound.
                list.Hy2.TryGetValue(server[1], out hy);
                WriteConfig(server, hy);
                FileInfo log = new FileInfo(GameTunnel.TunnelLog);
                // tunnel.log is deleted above 5 MiB (5,242,880 bytes), before sing-box starts and
                // opens it again.
                if (log.Exists && log.Length > 5 * 1024 * 1024) log.Delete();
                StartBox();
                string transport = "vless";
                if (hy != null)
                {
                    if (ProbeHy2()) transport = "hy2";
                    else
                    {
                        GameTunnel.Log("hysteria2 probe failed, game UDP falls back to vless");
                        // The config is rewritten without hysteria2 and sing-box is restarted.
                        // StartBox kills any leftover sing-box in any case.
                        try { box.Kill(); box.WaitForExit(5000); } catch { }
                        WriteConfig(server, null);
                        StartBox();
                    }
                }
                GameTunnel.Log("game UDP via " + transport);
                // Cleanup runs before ready is written, and ready is written before SelfStop, so
                // OnStop finds ready and leaves it in place.
                if (prepareOnly)
                {
                    Cleanup();
                    GameTunnel.WriteState("ready", "");
                    SelfStop();
                    return;
                }
                // The /32 routes are added to the active store only after the adapter is up;
                // Cleanup deletes the same set.
                foreach (string host in GameTunnel.GameHosts)
                    GameTunnel.RunTool("netsh.exe", "interface ipv4 add route prefix=" + host + "/32 interface=\"" + GameTunnel.AdapterName + "\" nexthop=0.0.0.0 metric=1 store=active");
                GameTunnel.WriteState("up", server[1] + (transport == "hy2" ? " + UDP" : ""));
                DateTime lastGame = DateTime.UtcNow;
                // Polls every 3 s. The loop ends on a stop request, on sing-box exiting (error
                // state), or once no process named "game" has been seen for over 180 s, which is
                // noticed 180 to 183 s after the game was last found.
                while (!stopping)
                {
                    Thread.Sleep(3000);
                    if (box.HasExited) { GameTunnel.WriteState("error", "sing-box exited " + box.ExitCode); break; }
                    if (Process.GetProcessesByName("game").Length > 0) lastGame = DateTime.UtcNow;
                    else if ((DateTime.UtcNow - lastGame).TotalSeconds > 180) { GameTunnel.Log("no game for 3 min, stopping"); break; }
                }
            }
            catch (Exception ex) { GameTunnel.WriteState("error", ex.Message); }
            // When OnStop started the shutdown, it cleans up once Run has ended.
            if (!stopping) { Cleanup(); SelfStop(); }
        }

        /// <summary>
        /// Up to 3 attempts. Each one kills leftover sing-box processes, starts a new one and waits
        /// up to 150 × 400 ms = 60 s for the adapter, stopping the wait early if sing-box exits. A
        /// stop request also ends the attempts with the same exception.
        /// </summary>
        private void StartBox()
        {
            for (int attempt = 1; attempt <= 3 && !stopping; attempt++)
            {
                GameTunnel.KillSingBox();
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(GameTunnel.Dir, "sing-box.exe"), "run -c client.json")
                {
                    WorkingDirectory = GameTunnel.Dir,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                box = Process.Start(psi);
                for (int i = 0; i < 150 && !GameTunnel.AdapterUp() && !box.HasExited; i++) Thread.Sleep(400);
                if (GameTunnel.AdapterUp() && !box.HasExited) { GameTunnel.Log("adapter up, attempt " + attempt); return; }
                GameTunnel.Log("adapter not up, attempt " + attempt + (box.HasExited ? ", sing-box exited " + box.ExitCode : ""));
                try { if (!box.HasExited) { box.Kill(); box.WaitForExit(5000); } } catch { }
                Thread.Sleep(2000);
            }
            throw new InvalidOperationException(UiText.T("не создался адаптер туннеля", "the tunnel adapter was not created"));
        }

        /// <summary>
        /// Run calls this and then returns, so the OnStop reached through Stop on this separate
        /// thread can finish its Join on the runner thread.
        /// </summary>
        private void SelfStop()
        {
            new Thread(() => { try { Stop(); } catch { } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs both after prepare and at stop, so it may try to delete routes that were never
        /// added. It kills this service's sing-box and then any other sing-box.
        /// </summary>
        private void Cleanup()
        {
            foreach (string host in GameTunnel.GameHosts)
                GameTunnel.RunTool("netsh.exe", "interface ipv4 delete route prefix=" + host + "/32 interface=\"" + GameTunnel.AdapterName + "\" store=active");
            try { if (box != null && !box.HasExited) { box.Kill(); box.WaitForExit(5000); } } catch { }
            GameTunnel.KillSingBox();
        }

        /// <summary>
        /// Returns early when sing-box.exe exists and the marker holds the list's hash. Otherwise
        /// it tries each URL until the zip's hash matches. From the zip it extracts only the two
        /// named files, matched by base name regardless of folder and overwritten in place. The
        /// marker is written last, so an interrupted install is retried next time.
        /// </summary>
        private static void EnsureComponent(TunnelList list)
        {
            string marker = Path.Combine(GameTunnel.Dir, "component.txt");
            if (File.Exists(Path.Combine(GameTunnel.Dir, "sing-box.exe"))
                && File.Exists(marker) && File.ReadAllText(marker).Trim() == list.Sha256) return;
            string zip = Path.Combine(GameTunnel.Dir, "component.zip");
            Exception last = null;
            foreach (string url in list.Urls)
            {
                try
                {
                    Download(url, zip);
                    string hash;
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fs = File.OpenRead(zip))
                        hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    if (hash != list.Sha256) throw new InvalidDataException("component hash mismatch from " + url);
                    // A running sing-box is killed so that its exe and dll can be overwritten.
                    GameTunnel.KillSingBox();
                    using (ZipArchive archive = ZipFile.OpenRead(zip))
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string name = Path.GetFileName(entry.FullName);
                            if (name == "sing-box.exe" || name == "libcronet.dll")
                                entry.ExtractToFile(Path.Combine(GameTunnel.Dir, name), true);
                        }
                    File.Delete(zip);
                    File.WriteAllText(marker, list.Sha256);
                    GameTunnel.Log("component " + list.Version + " installed from " + url);
                    return;
                }
                catch (Exception ex) { last = ex; GameTunnel.Log("component " + url + ": " + ex.Message); }
            }
            throw new InvalidDataException(UiText.T("не удалось скачать компонент туннеля", "could not download the tunnel component") + (last != null ? " (" + last.Message + ")" : ""));
        }

        /// <summary>
        /// Progress is written when a whole percentage first lands on a multiple of 5. One read
        /// that jumps past a multiple skips it. An unknown length (-1) keeps pct at 0, so only
        /// "downloading 0" is written.
        /// </summary>
        private static void Download(string url, string path)
        {
            // This setting is process-wide and affects every later request, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "SC-Launcher/" + LauncherSelfUpdate.Current.ToString(3);
            // 20 s to get the response, then 60 s allowed for each read.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 60000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream sin = resp.GetResponseStream())
            using (FileStream fs = File.Create(path))
            {
                long total = resp.ContentLength;
                long got = 0;
                byte[] buf = new byte[65536];
                int n;
                int last = -1;
                while ((n = sin.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    got += n;
                    int pct = total > 0 ? (int)(got * 100 / total) : 0;
                    if (pct != last && pct % 5 == 0) { GameTunnel.WriteState("downloading", pct.ToString()); last = pct; }
                }
            }
        }

        /// <summary>
        /// Connects to the local probe inbound, which the hysteria2 config routes to game-udp, and
        /// sends fixed bytes. Any reply within 6 s counts as success. There are two attempts; a
        /// connect that fails within 5 s uses continue and skips the 1 s pause.
        /// </summary>
        private static bool ProbeHy2()
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        if (!c.ConnectAsync("127.0.0.1", Hy2ProbePort).Wait(5000) || !c.Connected) continue;
                        NetworkStream s = c.GetStream();
                        s.ReadTimeout = 6000;
                        byte[] req = new byte[] { 3, 0, 0, 19, 14, 224, 0, 0, 0, 0, 0, 1, 0, 8, 0, 3, 0, 0, 0 };
                        s.Write(req, 0, req.Length);
                        byte[] buf = new byte[64];
                        if (s.Read(buf, 0, buf.Length) > 0) return true;
                    }
                }
                catch { }
                Thread.Sleep(1000);
            }
            return false;
        }

        /// <summary>
        /// Returns the first server, in list order, whose host and port accept a TCP connection
        /// within 4 s. A port that does not parse counts as unreachable; null if none connect.
        /// </summary>
        private static string[] PickServer(TunnelList list)
        {
            foreach (string[] s in list.Servers)
            {
                try
                {
                    using (TcpClient c = new TcpClient())
                        if (c.ConnectAsync(s[2], int.Parse(s[3])).Wait(4000) && c.Connected)
                        { GameTunnel.Log("server " + s[1] + " reachable"); return s; }
                }
                catch { }
                GameTunnel.Log("server " + s[1] + " unreachable");
            }
            return null;
        }

        /// <summary>
        /// Builds client.json by string concatenation without escaping, relying on Parse's field
        /// checks. With hysteria2 the MTU is 1150 instead of 1400. UDP to the game hosts and probe
        /// traffic go to game-udp, the rest of the game-host traffic goes to vless, and everything
        /// else is dropped. A port that int.Parse rejects makes Run fail with error.
        /// </summary>
        internal static void WriteConfig(string[] s, string[] hy)
        {
            // For hosts a and b this gives "a/32", "b/32", each quoted.
            string gameHosts = string.Join(", ", GameTunnel.GameHosts.Select(h => "\"" + h + "/32\""));
            // Ends with ",\n" so it fits between the vless and direct outbounds.
            string hy2Out = hy == null ? "" :
                "    {\"type\": \"hysteria2\", \"tag\": \"game-udp\", \"server\": \"" + s[2] + "\", \"server_port\": " + int.Parse(hy[2]) + ", \"password\": \"" + hy[3] + "\", \"up_mbps\": 20, \"down_mbps\": 20,\n" +
                "     \"obfs\": {\"type\": \"salamander\", \"password\": \"" + hy[4] + "\"},\n" +
                "     \"tls\": {\"enabled\": true, \"server_name\": \"" + s[7] + "\", \"alpn\": [\"h3\"], \"certificate_public_key_sha256\": [\"" + hy[5] + "\"]}},\n";
            // Starts with a comma because it follows the tun inbound inside the same array.
            string hy2Inbound = hy == null ? "" :
                ",\n    {\"type\": \"direct\", \"tag\": \"probe-hy2\", \"listen\": \"127.0.0.1\", \"listen_port\": " + Hy2ProbePort + ", \"override_address\": \"" + GameTunnel.GameHosts[0] + "\", \"override_port\": 3801}";
            string udpRules = hy == null ?
                "{\"ip_cidr\": [" + gameHosts + "], \"action\": \"route\", \"outbound\": \"game\"}" :
                "{\"inbound\": [\"probe-hy2\"], \"action\": \"route\", \"outbound\": \"game-udp\"}, "
                + "{\"ip_cidr\": [" + gameHosts + "], \"network\": [\"udp\"], \"action\": \"route\", \"outbound\": \"game-udp\"}, "
                + "{\"ip_cidr\": [" + gameHosts + "], \"action\": \"route\", \"outbound\": \"game\"}";
            string json =
"{\n" +
"  \"log\": {\"level\": \"warn\", \"timestamp\": true, \"output\": \"tunnel.log\"},\n" +
"  \"inbounds\": [\n" +
"    {\"type\": \"tun\", \"tag\": \"tun-in\", \"interface_name\": \"" + GameTunnel.AdapterName + "\", \"address\": [\"172.19.77.1/30\"], \"mtu\": " + (hy == null ? 1400 : 1150) + ", \"auto_route\": false, \"stack\": \"gvisor\"}" + hy2Inbound + "\n" +
"  ],\n" +
"  \"outbounds\": [\n" +
"    {\"type\": \"vless\", \"tag\": \"game\", \"server\": \"" + s[2] + "\", \"server_port\": " + int.Parse(s[3]) + ", \"uuid\": \"" + s[4] + "\", \"flow\": \"xtls-rprx-vision\", \"packet_encoding\": \"xudp\",\n" +
"     \"tls\": {\"enabled\": true, \"server_name\": \"" + s[7] + "\", \"utls\": {\"enabled\": true, \"fingerprint\": \"chrome\"},\n" +
"             \"reality\": {\"enabled\": true, \"public_key\": \"" + s[5] + "\", \"short_id\": \"" + s[6] + "\"}}},\n" +
hy2Out +
"    {\"type\": \"direct\", \"tag\": \"direct\"}\n" +
"  ],\n" +
"  \"route\": {\"rules\": [" + udpRules + ", " + DropRest + "], \"final\": \"direct\", \"auto_detect_interface\": true},\n" +
// The local control API that the support report's diagnostics read, with the secret in the form DiagSecret matches.
"  \"experimental\": {\"clash_api\": {\"external_controller\": \"127.0.0.1:" + GameTunnel.DiagPort + "\", \"secret\": \"" + GameTunnel.NewSecret() + "\"}}\n" +
"}\n";
            // Written without a BOM into the folder where sing-box runs with -c client.json.
            File.WriteAllText(Path.Combine(GameTunnel.Dir, "client.json"), json, new UTF8Encoding(false));
        }
    }
}
