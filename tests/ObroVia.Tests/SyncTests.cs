/*
 * Tests of CalravanManager's synchronisation, each one run in a Sandbox against rclone serving a
 * licence tree over WebDAV. RunSync keeps the manager running until a condition on local or server
 * files holds, then stops it. The asserts then check the end state: exports and orders are
 * uploaded and removed locally, files still being written are left alone, and PDF_Bilan files are
 * filed into the client folder and listed under the BDKAPP PDF key of Const.PathVg5Ini.
 */
using System.IO;
using System.Threading.Tasks;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;
using Xunit;

namespace ObroVia.Tests
{
    public class SyncTests
    {
        private static readonly string ClientFolder = CalravanConfigurationManager.PathClientDirectoryVega;

        private static Task RunSync(string server, System.Func<bool> done)
        {
            // Wrapped in Task.Run because RunManager takes a Func<Task> while WaitFor blocks; its
            // TimeoutException fails the test after 30 s.
            return Sandbox.RunManager(server, () => Task.Run(() => Sandbox.WaitFor(done)));
        }

        [Fact]
        public async Task Start_SendsExportsThenOrders_AndFilesTheServersPdfsForVega()
        {
            using (var sandbox = new Sandbox("LIC42"))
            {
                var server = Sandbox.NewFolder();
                var remote = Sandbox.ServerTree(server, "LIC42");
                // The test expects 000012345_77_x_bilan.pdf at dos12345 under Ordonnances\77 as
                // bilan.pdf, while the GUID name, whose middle part is empty, goes straight into
                // its dos folder.
                File.WriteAllText(Path.Combine(remote, "PDF_Bilan", "000012345_77_x_bilan.pdf"), "numeric");
                File.WriteAllText(Path.Combine(remote, "PDF_Bilan", "6f9619ff-8b86-d011-b42d-00c04fc964ff__x_cr.pdf"), "guid");
                var local = Const.Path_SharedLocalDirectory;
                Directory.CreateDirectory(Path.Combine(local, "Exports"));
                Directory.CreateDirectory(Path.Combine(local, "Orders"));
                File.WriteAllText(Path.Combine(local, "Exports", "20261213_export.txt"), "export");
                File.WriteAllText(Path.Combine(local, "Orders", "20261213_order.txt"), "order");
                // This file holds only a space, and the asserts expect it to be removed locally
                // but never uploaded.
                File.WriteAllText(Path.Combine(local, "Orders", "20261213_empty.txt"), " ");
                // Path.Combine leaves the backslash in Ordonnances\\77 as it is, so the expected
                // path keeps it.
                var numeric = Path.Combine(ClientFolder, "dos12345", "Ordonnances\\77", "bilan.pdf");
                var guid = Path.Combine(ClientFolder, "dos6f9619ff-8b86-d011-b42d-00c04fc964ff", "cr.pdf");

                // Done once the order has reached the server and the PDF list splits into three
                // parts on ';', which is two paths plus the empty piece after the trailing ';'.
                await RunSync(server, () => File.Exists(Path.Combine(remote, "Orders", "20261213_order.txt"))
                    && File.Exists(Const.PathVg5Ini) && new IniFile(Const.PathVg5Ini).IniReadValue("BDKAPP", "PDF").Split(';').Length == 3);

                Assert.Equal("export", File.ReadAllText(Path.Combine(remote, "Exports", "20261213_export.txt")));
                Assert.False(File.Exists(Path.Combine(remote, "Orders", "20261213_empty.txt")));
                Assert.Empty(Directory.GetFiles(Path.Combine(local, "Exports")));
                Assert.Empty(Directory.GetFiles(Path.Combine(local, "Orders")));
                Assert.Empty(Directory.GetFiles(Path.Combine(remote, "PDF_Bilan")));
                Assert.Equal("numeric", File.ReadAllText(numeric));
                Assert.Equal("guid", File.ReadAllText(guid));
                var listed = new IniFile(Const.PathVg5Ini).IniReadValue("BDKAPP", "PDF");
                Assert.Contains(numeric + ";", listed);
                Assert.Contains(guid + ";", listed);
            }
        }

        [Fact]
        public async Task Start_LeavesAnExportStillBeingWritten_AndTheServersState()
        {
            using (var sandbox = new Sandbox("LIC45"))
            {
                var server = Sandbox.NewFolder();
                var remote = Sandbox.ServerTree(server, "LIC45");
                // This file is already on the server, and the run must leave it untouched.
                File.WriteAllText(Path.Combine(remote, "Exports", "20261212_export.txt"), "previous");
                var local = Const.Path_SharedLocalDirectory;
                Directory.CreateDirectory(Path.Combine(local, "Orders"));
                File.WriteAllText(Path.Combine(local, "Orders", "20261213_order.txt"), "order");
                var export = Path.Combine(local, "Exports", "20261213_export.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(export));
                // The program that writes the export still holds it open.
                using (var writer = new FileStream(export, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    writer.WriteByte((byte)'e');
                    writer.Flush();
                    // The sync runs while the writer still holds the export open with read-only
                    // sharing, so the export must be skipped; the order's arrival shows that a
                    // pass has run.
                    await RunSync(server, () => File.Exists(Path.Combine(remote, "Orders", "20261213_order.txt")));
                }

                Assert.Equal("previous", File.ReadAllText(Path.Combine(remote, "Exports", "20261212_export.txt")));
                Assert.False(File.Exists(Path.Combine(remote, "Exports", "20261213_export.txt")));
            }
        }

        [Fact]
        public async Task PdfIntegration_LetterReference_NameLeavingTheClientFolder_AndTheVg5List()
        {
            using (var sandbox = new Sandbox("LIC43"))
            {
                var server = Sandbox.NewFolder();
                Sandbox.ServerTree(server, "LIC43");
                var pdfs = Path.Combine(Const.Path_SharedLocalDirectory, "PDF_Bilan");
                Directory.CreateDirectory(pdfs);
                // A reference starting with a letter: the test expects A00012345 to be filed as
                // lettre.pdf under dosA2345.
                File.WriteAllText(Path.Combine(pdfs, "A00012345__x_lettre.pdf"), "letter");
                File.WriteAllText(Path.Combine(pdfs, "000012345__x_.."), "escape");
                // The existing ini has another section and a prior PDF list, which checks that new
                // paths are appended and other keys are kept.
                File.WriteAllText(Const.PathVg5Ini, "[Vega]\r\nVersion=5\r\n[BDKAPP]\r\nPDF=old.pdf;\r\n");
                var letter = Path.Combine(ClientFolder, "dosA2345", "lettre.pdf");

                await RunSync(server, () => File.Exists(letter) && new IniFile(Const.PathVg5Ini).IniReadValue("BDKAPP", "PDF") != "old.pdf;");

                Assert.Equal("old.pdf;" + letter + ";", new IniFile(Const.PathVg5Ini).IniReadValue("BDKAPP", "PDF"));
                Assert.Equal("5", new IniFile(Const.PathVg5Ini).IniReadValue("Vega", "Version"));
                // A name whose file part is ".." would land on the client folder itself: it stays.
                Assert.True(File.Exists(Path.Combine(pdfs, "000012345__x_..")));
            }
        }
    }
}
