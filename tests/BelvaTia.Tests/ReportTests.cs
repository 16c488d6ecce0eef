/*
 * Checks three things: GameTunnel's support report, which writes diagnostics and then the launcher
 * log to a file on the desktop; the tunnel config that TunnelService writes; and the state file
 * after a service stop.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BelvaTia.Tests
{
    // The support report, the tunnel config whose control API its diagnostics read, and the state a
    // stopped tunnel service leaves.
    public class ReportTests
    {
        public ReportTests()
        {
            Scratch.Reset();
        }

        [Fact]
        public void TheReportOnTheDesktopHoldsTheDiagnosticsEachStatingItsFailureAndTheLogs()
        {
            LauncherMode.WriteLauncherLog("a launcher line");
            string path = GameTunnel.WriteReport();

            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(path));
            string report = File.ReadAllText(path);
            // The diagnostics section must come before the launcher.log section, and the log line
            // written just above appears after a bracketed prefix.
            int diagnostics = report.IndexOf("==== diagnostics\n"), logs = report.IndexOf("==== launcher.log");
            Assert.True(diagnostics >= 0 && diagnostics < logs);
            // No tunnel runs here, so each part states its failure; Mono's counters read zeros instead.
            foreach (string failure in new[] { "sing-box", "secret: ", "connections: ", "routes: ", "debug log: " })
                Assert.Contains("\n" + failure, report);
            Assert.Contains("] a launcher line", report);
        }

        [Fact]
        public void TheTunnelConfigOpensTheControlApiWithASecretThatTheReportReads()
        {
            // GameTunnel.Dir is a shared folder; had records whether it existed, so the finally
            // block removes only what this test created.
            bool had = Directory.Exists(GameTunnel.Dir);
            string config = Path.Combine(GameTunnel.Dir, "client.json");
            Directory.CreateDirectory(GameTunnel.Dir);
            try
            {
                TunnelService.WriteConfig(new[] { "SERVER", "riga", "127.0.0.1", "443", "uuid", "key", "ab", "sni.example" }, null);
                string json = File.ReadAllText(config);
                // Loading the file through the JSON reader into an XDocument fails on invalid
                // JSON, so this proves the output parses.
                XDocument.Load(JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(config), XmlDictionaryReaderQuotas.Max));
                Assert.Matches("\"experimental\": {\"clash_api\": {\"external_controller\": \"127.0.0.1:" + GameTunnel.DiagPort + "\", \"secret\": \"[0-9a-f]{32}\"}}", json);
                Assert.DoesNotContain("\nsecret: ", File.ReadAllText(GameTunnel.WriteReport()));
            }
            finally
            {
                if (had) File.Delete(config);
                else Directory.Delete(GameTunnel.Dir, true);
            }
        }

        [Fact]
        public void AServiceStopKeepsTheErrorOrReadyStateThatItsRunLeftForTheLauncherAndOtherwiseSaysStopped()
        {
            bool had = Directory.Exists(GameTunnel.Dir);
            Directory.CreateDirectory(GameTunnel.Dir);
            string before = File.Exists(GameTunnel.StateFile) ? File.ReadAllText(GameTunnel.StateFile) : null;
            try
            {
                // Each pair is the state written before Stop and the state expected after it:
                // error and ready survive, and anything else, such as up, becomes stopped.
                foreach (string[] states in new[] { new[] { "error", "error" }, new[] { "ready", "ready" }, new[] { "up", "stopped" } })
                {
                    GameTunnel.WriteState(states[0], "the reason");
                    new TunnelService().Stop();
                    Assert.Equal(states[1], GameTunnel.ReadState()[0]);
                }
            }
            finally
            {
                // The folder is removed if this test made it; otherwise a state file that existed
                // before is written back.
                if (!had) Directory.Delete(GameTunnel.Dir, true);
                else if (before != null) File.WriteAllText(GameTunnel.StateFile, before);
            }
        }
    }
}
