/*
 * End-to-end test of the built PelveNor service under mono-service. It copies the build output to
 * a temporary folder and points its configuration at rclone serving a licence tree over WebDAV. It
 * then starts the service, checks the start log lines and that a dropped export reaches the
 * server, and finally stops it with kill on the pid read from the lock file and checks the stop
 * log line.
 */
using System;
using System.Diagnostics;
using System.IO;
using ObroVia.Tools.IO;
using Xunit;

namespace ObroVia.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void MonoService_StartRunsTheSync_AndTheStopCommandEndsIt()
        {
            var testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Reuses the last two folder names of the test output, its parent and itself, to find
            // PelveNor's matching output under PelveNor/bin.
            var built = Path.Combine(Sandbox.RepositoryRoot(), "PelveNor", "bin", testFolder.Parent.Name, testFolder.Name);
            var service = Sandbox.NewFolder();
            IOTools.DirectoryCopy(built, service, false);
            var remote = Sandbox.ServerTree(Sandbox.NewFolder(), "LIC44");
            using (var rclone = new Rclone("webdav", Path.GetDirectoryName(remote), Const.LoginWEBDVA, Const.PasswordWEBDVA))
            {
                var config = Path.Combine(service, "PelveNor.exe.config");
                // Replaces the default server URL in the copied configuration with rclone's URL on
                // its free port.
                File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8080/", rclone.Url));
                var exports = Path.Combine(service, Const.Path_SharedLocalDirectory, "Exports");
                Directory.CreateDirectory(exports);
                Directory.CreateDirectory(Path.Combine(service, Path.GetDirectoryName(Const.Path_LicenceFile)));
                File.WriteAllText(Path.Combine(service, Const.Path_LicenceFile), "[LICENCE]\nCLE1=LIC44\n");
                var lockFile = Path.Combine(service, "pelvenor.lock");
                var log = Path.Combine(service, "logs", DateTime.Now.ToString("yyyyMMdd") + "_BDKapp.log");
                Func<string, bool> logged = text => File.Exists(log) && File.ReadAllText(log).Contains(text);

                // mono-service returns once the daemon is launched: -l names the lock file later
                // read for the pid to kill, and -d sets the working directory.
                Process.Start("mono-service", $"-l:{lockFile} -d:{service} {service}/PelveNor.exe").WaitForExit();
                try
                {
                    Sandbox.WaitFor(() => logged("On demarre le WS local"));
                    Assert.True(logged("Le service de la synchro bdKapp démarre."));
                    File.WriteAllText(Path.Combine(exports, "20261213_export.txt"), "export");
                    Sandbox.WaitFor(() => File.Exists(Path.Combine(remote, "Exports", "20261213_export.txt")));
                }
                finally
                {
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
                Sandbox.WaitFor(() => !File.Exists(lockFile));
                Assert.True(logged("Le service de la synchro bdKapp stoppe."));
            }
        }
    }
}
