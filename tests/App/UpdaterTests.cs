using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Security;
using FhQevcVrwhdl8WYfsG;
using M6rGMZXBNmvuQqZ649;
using Xunit;

namespace Tests.App
{
    // The updater's steps that run without WPF.
    public class UpdaterTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CommandLineIsRebuiltForTheRelaunchWithTheTempSwitch()
        {
            const string client = @"C:\Program Files\VPN Client\client.exe";
            CommandLineArgs args = CommandLineArgs.VASMVSqRk(new[] { "/Lang", "de", "/client", client, "/unknown", "/url", "http://127.0.0.1:8080/list" });
            Assert.False(args.KVFFMHwcL());
            Assert.Equal(client, args.a0iQjYm3U());
            Assert.Equal("de", args.MJAR6sDWx());
            Assert.Equal("http://127.0.0.1:8080/list", args.eH2mqCJTj());

            args.R7Q6dCa2v(true);
            string line = "/temp /client \"" + client + "\" /lang de /url http://127.0.0.1:8080/list";
            Assert.Equal(line, args.vqG97ufjm());
            // The same line as Windows splits it for the relaunched copy.
            CommandLineArgs relaunched = CommandLineArgs.VASMVSqRk(new[] { "/temp", "/client", client, "/lang", "de", "/url", "http://127.0.0.1:8080/list" });
            Assert.True(relaunched.KVFFMHwcL());
            Assert.Equal(line, relaunched.vqG97ufjm());
            Assert.Null(CommandLineArgs.VASMVSqRk(new string[0]).a0iQjYm3U());
        }

        [Fact]
        public void UpdateArchiveIsUnpackedAndABrokenOneRefused()
        {
            string archive = Path.Combine(folder, "update.zip");
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("sub/file.txt").Open()))
                writer.Write("content");
            string target = Directory.CreateDirectory(Path.Combine(folder, "unpacked")).FullName;

            Assert.True(VersionComparer.DvGYUAweg(archive, target));
            Assert.Equal("content", File.ReadAllText(Path.Combine(target, "sub", "file.txt")));

            File.WriteAllText(archive, "not a zip archive");
            Assert.False(VersionComparer.DvGYUAweg(archive, Path.Combine(folder, "other")));
        }

        [Fact]
        public void FileIsLockedOnlyWhileHeldOpen()
        {
            string path = Path.Combine(folder, "client.exe");
            Assert.False(CodeSignatureChecker.IsFileLocked(path));
            File.WriteAllText(path, "x");
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(CodeSignatureChecker.IsFileLocked(path));
            Assert.False(CodeSignatureChecker.IsFileLocked(path));
        }

        [Fact]
        public void UnsignedFileFailsTheCertificateCheck()
        {
            // The updater's own assembly is a program file without an Authenticode signature.
            string file = typeof(CommandLineArgs).Assembly.Location;
            Assert.False(CodeSignatureChecker.VerifyCertificate(file, "CN=Test", "00"));
        }
    }
}
