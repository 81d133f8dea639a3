using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Security;
using App.Update;
using App.Startup;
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
            CommandLineArgs args = CommandLineArgs.Parse(new[] { "/Lang", "de", "/client", client, "/unknown", "/url", "http://127.0.0.1:8080/list" });
            Assert.False(args.IsRunFromTemp());
            Assert.Equal(client, args.GetClientPath());
            Assert.Equal("de", args.GetLanguage());
            Assert.Equal("http://127.0.0.1:8080/list", args.GetUpdateUrl());

            args.SetRunFromTemp(true);
            string line = "/temp /client \"" + client + "\" /lang de /url http://127.0.0.1:8080/list";
            Assert.Equal(line, args.ToCommandLine());
            // The same line as Windows splits it for the relaunched copy.
            CommandLineArgs relaunched = CommandLineArgs.Parse(new[] { "/temp", "/client", client, "/lang", "de", "/url", "http://127.0.0.1:8080/list" });
            Assert.True(relaunched.IsRunFromTemp());
            Assert.Equal(line, relaunched.ToCommandLine());
            Assert.Null(CommandLineArgs.Parse(new string[0]).GetClientPath());
        }

        [Fact]
        public void UpdateArchiveIsUnpackedAndABrokenOneRefused()
        {
            string archive = Path.Combine(folder, "update.zip");
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("sub/file.txt").Open()))
                writer.Write("content");
            string target = Directory.CreateDirectory(Path.Combine(folder, "unpacked")).FullName;

            Assert.True(VersionComparer.UnpackArchive(archive, target));
            Assert.Equal("content", File.ReadAllText(Path.Combine(target, "sub", "file.txt")));

            File.WriteAllText(archive, "not a zip archive");
            Assert.False(VersionComparer.UnpackArchive(archive, Path.Combine(folder, "other")));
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
