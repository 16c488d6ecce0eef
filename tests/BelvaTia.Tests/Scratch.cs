/*
 * Shared test helpers: Scratch resets per-user state and makes game copies, HttpsSite serves fixed
 * files over TLS on the loopback address, and Window runs forms on one shared UI thread that a
 * test drives through Invoke. Every test class calls Reset in its constructor. Since tests run one
 * at a time, the settings and the state folder never hold another test's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the per-user folders, the settings file and the launcher's own exe: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaTia.Tests
{
    // The per-user state between tests, and copies of the stand-in game. tests/run gives the run a
    // scratch home, so all of it stays off the machine.
    internal static class Scratch
    {
        // Settings, logs, backups and mod state start empty; English texts keep the checks stable.
        internal static void Reset()
        {
            // Compares the Personal folder with BELVATIA_TEST_HOME and throws before anything is
            // deleted, so a run outside tests/run never clears a real profile.
            if (Environment.GetFolderPath(Environment.SpecialFolder.Personal) != Environment.GetEnvironmentVariable("BELVATIA_TEST_HOME"))
                throw new InvalidOperationException("Run the tests with tests/run: they clear the per-user folders.");
            Directory.Delete(ModUpdater.StateRoot(), true);
            LauncherSettings.Set("Language", "ENGLISH");
        }

        internal static string Stubs
        {
            get
            {
                // Walks up from the test binaries' folder until a parent contains "stubs".
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        // A fresh copy of stubs/game, as a player's game folder: at root, or in a new folder.
        internal static string CopyGame(string root = null)
        {
            string source = Path.Combine(Stubs, "game");
            root = root ?? NewFolder("star conflict");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Strips the source prefix and its separator, so ".../stubs/game/win64/game.exe"
                // becomes "win64/game.exe" under root. File.Copy does not overwrite, so root must
                // not already hold these files.
                string target = Path.Combine(root, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        internal static string NewFolder(string name)
        {
            // Each call adds a new 32-digit Guid folder, so two calls with the same name never
            // collide; the path is only built here, not created.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "scratch", Guid.NewGuid().ToString("N"), name);
        }

        internal static string LoginScript(string root)
        {
            return Path.Combine(root, "data", "ui", "scripts", "windows", "loginwnd.lua");
        }

        internal static string Sha256(byte[] data)
        {
            // Gives the 64-character uppercase hex form, without dashes, that the manifests in
            // these tests carry.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }

    // An HTTPS site on 127.0.0.1 with the tests' own certificate, serving what a test puts in Files.
    internal sealed class HttpsSite : IDisposable
    {
        /// <summary>
        /// Keyed by path without the leading slash; tests may also store raw bytes here directly.
        /// </summary>
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Port 0 lets the system choose a free port, which Url reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "test");

        internal HttpsSite()
        {
            // This process trusts the tests' certificate; the launcher's own check is otherwise untouched.
            ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                return errors == SslPolicyErrors.None || cert.GetCertHashString() == certificate.Thumbprint;
            };
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal string Url(string path)
        {
            return "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + path;
        }

        internal void Put(string path, string text)
        {
            Files[path] = new UTF8Encoding(false).GetBytes(text);
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stop makes AcceptTcpClient throw, which ends this loop; each connection is
                // answered on the thread pool.
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(client); });
            }
        }

        void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    // Allows TLS 1.2 only, with no client certificate and no revocation check.
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                    // From a request line such as "GET /manifest.txt HTTP/1.1" this keeps
                    // "manifest.txt"; the headers are then read and skipped up to the blank line.
                    string path = reader.ReadLine().Split(' ')[1].TrimStart('/');
                    while (!String.IsNullOrEmpty(reader.ReadLine())) { }
                    byte[] body;
                    bool found = Files.TryGetValue(path, out body);
                    body = body ?? new byte[0];
                    // An unknown path gets 404 with an empty body. Connection: close with an exact
                    // Content-Length lets the client read the whole body and finish.
                    byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head);
                    ssl.Write(body);
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    // A window shown on the tests' one UI thread, as the program shows it; the test acts through Invoke.
    internal sealed class Window : IDisposable
    {
        // Mono posts every await continuation to the first UI thread, so all windows share one.
        static readonly Control ui = StartUiThread();
        readonly Form form;

        static Control StartUiThread()
        {
            Control marshal = null;
            Exception failure = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            // The thread sets a WindowsFormsSynchronizationContext and creates a handle for
            // marshal, which ties Invoke calls on it to this thread. ready is set even on failure,
            // so the caller learns of it at once instead of timing out.
            Thread thread = new Thread(delegate()
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    marshal = new Control();
                    marshal.CreateControl();
                }
                catch (Exception ex) { failure = ex; }
                ready.Set();
                // Application.Run pumps messages for the rest of the process; the thread is a
                // background STA thread, so it needs no shutdown.
                if (failure == null) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            if (!ready.Wait(60000)) throw new TimeoutException("the UI thread did not start");
            if (failure != null) throw new InvalidOperationException("the UI thread did not start", failure);
            return marshal;
        }

        internal Window(Func<Form> create)
        {
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // The form is created and shown on the UI thread. Shown is hooked before Show so the
            // event cannot be missed, and the test then waits up to a minute for it.
            form = (Form)ui.Invoke(new Func<Form>(delegate
            {
                Form created = create();
                created.Shown += delegate { shown.Set(); };
                created.Show();
                return created;
            }));
            Assert.True(shown.Wait(60000), "the window was not shown");
        }

        internal T Do<T>(Func<T> action)
        {
            // Invoke runs the action synchronously on the form's thread and rethrows its exception
            // in the test.
            return (T)form.Invoke(action);
        }

        internal void Do(Action action)
        {
            form.Invoke(action);
        }

        // Polls the UI thread until the condition holds, for at most a minute.
        internal bool Until(Func<bool> condition)
        {
            // 600 polls 100 ms apart make the minute, and a disposed form ends the wait early with
            // false.
            for (int i = 0; i < 600 && !form.IsDisposed; i++)
            {
                if (Do(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        internal bool Closed
        {
            get
            {
                // Waits up to 30 seconds (300 × 100 ms) for the form to be disposed.
                for (int i = 0; i < 300 && !form.IsDisposed; i++) Thread.Sleep(100);
                return form.IsDisposed;
            }
        }

        internal T Find<T>(Func<T, bool> match) where T : Control
        {
            // Searches depth-first through all nested controls on the UI thread and returns the
            // first match, or null.
            return Do(delegate { return All(form).OfType<T>().FirstOrDefault(match); });
        }

        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public void Dispose()
        {
            if (!form.IsDisposed) Do(form.Close);
        }
    }
}
