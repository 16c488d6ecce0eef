using System;
using System.Windows.Forms;
using System.ServiceProcess;

namespace BelvaTia
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Windows-service mode: run the game tunnel instead of the UI.
            if (args.Length == 1 && args[0] == GameTunnel.ServiceArg) {
                // Blocks until the service stops.
                ServiceBase.Run(new TunnelService());
                return 0;
            }
            if (args.Length == 1 && args[0] == GameTunnel.InstallArg) return GameTunnel.Install();
            if (args.Length == 1 && args[0] == GameTunnel.UninstallArg) return GameTunnel.Uninstall();

            // Clean up what a previous self-update left behind before anything else runs.
            LauncherSelfUpdate.CleanupOld();
            // Any other arguments run a command-line task and exit without showing the window.
            if (args.Length > 0) return LauncherMode.Run(args);
            Application.EnableVisualStyles();
            // Must run before any window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
            return 0;
        }
    }
}
