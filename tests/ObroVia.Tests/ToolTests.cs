/*
 * Unit tests of the tool classes: IniFile reading and writing, the MD5 helper, log cleanup by age,
 * directory copy with and without subfolders, and resolving MessageSaveEvent through
 * ObroViaModule.
 */
using System;
using System.IO;
using System.Text;
using Autofac;
using ObroVia.Events;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;
using Xunit;

namespace ObroVia.Tests
{
    public class ToolTests
    {
        [Fact]
        public void IniFile_ReadsAndWritesThroughTheKernel32StandIn()
        {
            var path = Path.Combine(Sandbox.NewFolder(), "VG5.ini");
            var ini = new IniFile(path);
            // A missing file reads as an empty string rather than throwing.
            Assert.Equal("", ini.IniReadValue("BDKAPP", "PDF"));

            ini.IniWriteValue("BDKAPP", "PDF", "a.pdf;");
            ini.IniWriteValue("Vega", "Version", "5");
            ini.IniWriteValue("bdkapp", "Other", "x");
            ini.IniWriteValue("bdkapp", "pdf", "a.pdf;b.pdf;");

            // Section and key names match case-insensitively and keep their first spelling. A new
            // key is appended to its section, and lines end with \n only.
            Assert.Equal("[BDKAPP]\nPDF=a.pdf;b.pdf;\nOther=x\n[Vega]\nVersion=5\n", File.ReadAllText(path));
            Assert.Equal("a.pdf;b.pdf;", ini.IniReadValue("bdkapp", "Pdf"));
            // Reading a key from a section that lacks it gives an empty string, even when another
            // section has that key.
            Assert.Equal("", ini.IniReadValue("Vega", "PDF"));
        }

        [Fact]
        public void Hashage_MD5_OfKnownBytes()
        {
            var file = Path.Combine(Sandbox.NewFolder(), "abc.txt");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("abc"));
            // The hash is expected as 32 uppercase hex digits, and a missing file raises
            // FileNotFoundException.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Hashage.MD5(file));
            Assert.Throws<FileNotFoundException>(() => Hashage.MD5(file + ".missing"));
        }

        [Fact]
        public void CleanLog_RemovesOnlyLogsOlderThanNbDayKeepLog()
        {
            // CleanLog is expected to look in the log folder under the application base directory.
            var logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Const.DirectoryLog);
            Directory.CreateDirectory(logs);
            // Logs are named yyyyMMdd_BDKapp.log, so with NbDayKeepLog at 10 the 11-day-old log is
            // removed and the 9-day-old one stays.
            var old = Path.Combine(logs, DateTime.Now.AddDays(-11).ToString("yyyyMMdd") + "_BDKapp.log");
            var kept = Path.Combine(logs, DateTime.Now.AddDays(-9).ToString("yyyyMMdd") + "_BDKapp.log");
            File.WriteAllText(old, "");
            File.WriteAllText(kept, "");
            CalravanConfigurationManager.NbDayKeepLog = 10;

            NLogManager.CleanLog();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void DirectoryCopy_WithAndWithoutSubfolders()
        {
            var source = Sandbox.NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            var flat = Path.Combine(Sandbox.NewFolder(), "flat");
            var deep = Path.Combine(Sandbox.NewFolder(), "deep");

            IOTools.DirectoryCopy(source, flat, false);
            IOTools.DirectoryCopy(source, deep, true);

            Assert.Equal("a", File.ReadAllText(Path.Combine(flat, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(flat, "sub")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(deep, "sub", "b.txt")));
            // Copying again onto files that already exist throws IOException instead of
            // overwriting them.
            Assert.Throws<IOException>(() => IOTools.DirectoryCopy(source, deep, true));
        }

        [Fact]
        public void ObroViaModule_ResolvesMessageSaveEvent()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<ObroViaModule>();
            using (var container = builder.Build())
            {
                Assert.NotNull(container.Resolve<MessageSaveEvent>());
            }
        }
    }
}
