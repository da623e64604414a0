/*
 * Test helpers that give each test a temporary working folder holding the shared folder and
 * licence file, and build a licence's folder tree in a server folder. They also run
 * CalravanManager against rclone serving that folder and poll until a condition holds. Rclone
 * starts rclone serve on a free loopback port, waits until the port accepts connections and kills
 * the process on Dispose. The assembly attribute turns off test parallelization, because the
 * current directory and the Const fields set here are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroVia.Tests
{
    /// <summary>
    /// A working folder of its own, as the README's start prepares it: the shared folder (which
    /// Mono can't give rights to) and the licence file. The current directory goes back on Dispose.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the current directory, so Dispose can restore
        /// it.
        /// </summary>
        private readonly string _previous = Environment.CurrentDirectory;

        public Sandbox(string licence = "LIC42")
        {
            Folder = NewFolder();
            // Set before the folders below are created, so any relative Const paths resolve inside
            // the new folder.
            Environment.CurrentDirectory = Folder;
            Directory.CreateDirectory(Const.Path_SharedLocalDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(Const.Path_LicenceFile));
            // Writes an INI-style licence file whose LICENCE section has a CLE1 key holding the
            // licence, LIC42 by default.
            File.WriteAllText(Const.Path_LicenceFile, "[LICENCE]\r\nCLE1=" + licence + "\r\n");
        }

        public string Folder { get; }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previous;
        }

        public static string NewFolder()
        {
            // A GUID in N format, 32 hex digits without hyphens, keeps each folder name unique.
            var folder = Path.Combine(Path.GetTempPath(), "obrovia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A licence's tree on the server: Exports, Orders and PDF_Bilan.</summary>
        public static string ServerTree(string server, string licence)
        {
            foreach (var name in new[] { Const.NameExportDirectory, Const.NameOrdersDirectory, Const.NamePDFBilanDirectory })
            {
                Directory.CreateDirectory(Path.Combine(server, licence, name));
            }
            return Path.Combine(server, licence);
        }

        /// <summary>CalravanManager's Init and Start against a WebDAV server on folder, then Stop once whileRunning ends.</summary>
        public static async Task RunManager(string server, Func<Task> whileRunning)
        {
            using (var rclone = new Rclone("webdav", server, Const.LoginWEBDVA, Const.PasswordWEBDVA))
            {
                // Points the manager's server URL at rclone before Init, so the manager talks to
                // this local WebDAV server.
                Const.URLBDKappServer = rclone.Url;
                var manager = new CalravanManager();
                await manager.Init();
                manager.Start();
                try
                {
                    await whileRunning();
                }
                finally
                {
                    // Stop runs even when whileRunning throws or times out, and rclone is only
                    // killed after it, when the using block ends.
                    manager.Stop();
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read back and released so
            // rclone can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked every 100 ms, and by default a TimeoutException comes
                // after about 30 seconds.
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        /// <summary>The repository's root, found from the test assembly's folder.</summary>
        public static string RepositoryRoot()
        {
            // Walks up from the test output folder to the first ancestor that contains a stubs
            // folder.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return folder.FullName;
        }
    }

    /// <summary>rclone serving a folder on a free local port ("webdav" or "http"), with Basic auth.</summary>
    public sealed class Rclone : IDisposable
    {
        private readonly Process _process;

        public Rclone(string mode, string folder, string user, string password)
        {
            Port = Sandbox.FreePort();
            _process = Process.Start(new ProcessStartInfo("rclone",
                $"serve {mode} \"{folder}\" --addr 127.0.0.1:{Port} --user {user} --pass \"{password}\" --dir-cache-time 0s -q")
            { UseShellExecute = false });
            // Blocks until a TCP connect to the port succeeds, meaning rclone is listening, or
            // until WaitFor times out.
            Sandbox.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            });
        }

        public int Port { get; }

        public string Url => "http://127.0.0.1:" + Port + "/";

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
