using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>Starts the printer stand-in on 127.0.0.1:80 for the installer tests.</summary>
    public sealed class PrinterFixture : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Store = Path.Combine(Path.GetTempPath(), "printer-" + Guid.NewGuid().ToString("N"));
        private readonly Process _printer;

        public PrinterFixture()
        {
            _printer = InstallerTests.Start(Path.Combine(Root, "stubs", "printer", "bin", "Debug", "net48", "printer.exe"),
                "127.0.0.1 80 admin secret " + Store);
            _printer.StandardOutput.ReadLine();   // listening
        }

        public void Dispose()
        {
            _printer.Kill();
        }

        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "Security.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    public class InstallerTests : IClassFixture<PrinterFixture>
    {
        static readonly string Bin = Path.Combine(PrinterFixture.Root, "SamsungInstaller", "bin", "Debug", "net48");
        readonly PrinterFixture _printer;

        public InstallerTests(PrinterFixture printer)
        {
            _printer = printer;
        }

        internal static Process Start(string exe, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        static int Run(string arguments, out string output)
        {
            using (Process p = Start(Path.Combine(Bin, "SamsungInstaller.exe"), arguments))
            {
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        static string Entry(string par, string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(par))
            using (StreamReader r = new StreamReader(zip.GetEntry(name).Open()))
                return r.ReadToEnd();
        }

        static bool IsSigned(string par)
        {
            using (ZipArchive zip = ZipFile.OpenRead(par))
                return zip.Entries.Any(e => e.FullName.StartsWith("META-INF/") && e.FullName.EndsWith(".SF"));
        }

        const string Required = "-printerip 127.0.0.1 -username admin -password secret -servername srv -serverip 127.0.0.1";

        [Fact]
        public void Version1_BuildsSignsAndUploadsBothPackages()
        {
            string output;
            Assert.Equal(0, Run("-printerid T1 " + Required + " -secret s3cr3t -single 1 -ssl 1", out output));

            string uploaded = Path.Combine(_printer.Store, "Rixverex_signed.par");
            Assert.True(IsSigned(uploaded));
            Assert.Contains("http://srv/", Entry(uploaded, "app.xml"));

            string installer = Path.Combine(Bin, "Iixverex_signed.par");
            Assert.True(IsSigned(installer));
            string app = Entry(installer, "app.xml");
            Assert.Contains("<Url>https://127.0.0.1/console_release/samsung/index.php?printer_id=T1</Url>", app);
            Assert.Contains("<LoginPageUrl>https://srv/", app);
            Assert.Contains("<Secret>s3cr3t</Secret>\n        <AuthenticationProvider>", app);
            Assert.Contains("<CompatibleProvider>https://127.0.0.1/console_release/samsung/index.php?printer_id=T1</CompatibleProvider>", app);
            Assert.Contains("\"server\": \"127.0.0.1\"", Entry(installer, "config.json"));
            using (ZipArchive zip = ZipFile.OpenRead(installer))
                Assert.NotNull(zip.GetEntry("IconNormal.png"));

            // cleaned up
            Assert.False(File.Exists(Path.Combine(Bin, "ikvm.exe")));
            Assert.False(Directory.Exists(Path.Combine(Bin, "T1")));

            // a step that fails: a file stands where the printer's folder goes
            string taken = Path.Combine(Bin, "T4");
            File.WriteAllText(taken, "");
            try
            {
                Assert.Equal(1, Run("-printerid T4 " + Required, out output));
            }
            finally
            {
                File.Delete(taken);
            }
        }

        [Fact]
        public void Version2_BuildsSignsAndUploadsTheJavaPackage()
        {
            string output;
            Assert.Equal(0, Run("-version 2 -printerid T2 " + Required, out output));
            string uploaded = Path.Combine(_printer.Store, "ixverex.par");
            Assert.True(IsSigned(uploaded));
            Assert.Contains("com.ixverex.controlpanel.Main", Entry(uploaded, "app.xml"));

            // the printer refuses another password
            File.Delete(uploaded);
            Assert.Equal(0, Run("-version 2 -printerid T2 " + Required.Replace("secret", "wrong"), out output));
            Assert.Contains("401", output);
            Assert.False(File.Exists(uploaded));
        }

        [Fact]
        public void Usage()
        {
            string output;
            Assert.Equal(1, Run("", out output));
            Assert.StartsWith("Usage: SamsungInstaller.exe", output);
            Assert.Equal(1, Run("-help", out output));
            Assert.Equal(1, Run("-printerid T3", out output));
            Assert.Contains("An option is missing", output);
            Assert.Equal(1, Run("-printerid T3 -printerip", out output));
            Assert.Contains("Option lacks argument", output);
            Assert.Equal(1, Run("-bogus x", out output));
            Assert.Contains("Please type SamsungInstaller.exe -help for usage", output);
            Assert.Equal(0, Run("-version 3 -printerid T3 " + Required, out output));
            Assert.Contains("Not yet supported", output);
        }
    }
}
