/*
 * Integration tests that start the built InstallUtils binary as a child process and check its exit
 * code, its standard error, the batch file it writes and the keystore it changes. Each test
 * instance makes its own temp root in a field initializer and the constructor, and deletes it in
 * Dispose, so tests share no files. Certificate tests first build a product layout with
 * MakeLayout, using a real JDK's keytool. They then read the keystore entry back through that
 * keytool and compare its bytes with the exported host certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace InstallUtils.Tests
{
    // Runs the built InstallUtils as the installer does: from the bin folder of a product
    // layout made in a temp folder, which is also the program's TMPDIR.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Computed once per test run and upper-cased; it is the expected batch-file value, the CN
        /// of the generated host certificate and the alias InstallUtils must store it under.
        /// </summary>
        private static readonly string Fqdn = Dns.GetHostEntry(Dns.GetHostName()).HostName.ToUpper();
        private readonly string root = Directory.CreateTempSubdirectory("InstallUtils").FullName;
        private string Bin => Path.Combine(root, "product", "bin");
        private string Keystore => Path.Combine(root, "product", "etc", "keystore");
        private string Keytool => Path.Combine(root, "product", "jre", "bin", "keytool");
        private string CertHost => Path.Combine(root, "CertHost.der");

        public ProgramTests()
        {
            Directory.CreateDirectory(Bin);
            Directory.CreateDirectory(Path.GetDirectoryName(Keystore));
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Prefers JAVA_HOME; otherwise takes the first PATH directory containing keytool, follows
        /// links to the final target and goes up two levels, so /opt/jdk/bin/keytool gives
        /// /opt/jdk. First throws if no PATH entry has keytool.
        /// </summary>
        private static string JavaHome()
        {
            string home = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(home))
                return home;
            string keytool = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "keytool")).First(File.Exists);
            string real = File.ResolveLinkTarget(keytool, true)?.FullName ?? keytool;
            return Path.GetDirectoryName(Path.GetDirectoryName(real));
        }

        // ../jre, ../etc/keystore holding a key pair under keystoreAlias, and ../../CertHost.der
        private void MakeLayout(string keystoreAlias)
        {
            // The link makes the Keytool path resolve to the real JDK's keytool.
            Directory.CreateSymbolicLink(Path.Combine(root, "product", "jre"), JavaHome());
            // With alias "other" the FQDN entry is new to the keystore; with the FQDN as alias the
            // test checks that the existing entry is replaced.
            Run(Keytool, "-genkeypair", "-keystore", Keystore, "-storepass", "KEYSTORE_PASSWORD",
                "-alias", keystoreAlias, "-dname", "CN=old", "-keyalg", "RSA");
            string source = Path.Combine(root, "source.p12");
            // A separate source store makes the host key pair, so CertHost.der holds a certificate
            // that differs from the keystore's existing entry.
            Run(Keytool, "-genkeypair", "-keystore", source, "-storepass", "SOURCE_PASSWORD",
                "-alias", "host", "-dname", "CN=" + Fqdn, "-keyalg", "RSA");
            Run(Keytool, "-exportcert", "-keystore", source, "-storepass", "SOURCE_PASSWORD",
                "-alias", "host", "-file", CertHost);
        }

        /// <summary>
        /// Run ignores keytool's exit code, so a missing FQDN entry surfaces as ReadAllBytes
        /// failing on the absent file.
        /// </summary>
        private byte[] StoredCertificate()
        {
            string file = Path.Combine(root, "stored.der");
            Run(Keytool, "-exportcert", "-keystore", Keystore, "-storepass", "KEYSTORE_PASSWORD",
                "-alias", Fqdn, "-file", file);
            return File.ReadAllBytes(file);
        }

        private (int exitCode, string stderr) Run(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = Bin,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Every child process, including keytool, gets the test root as its temp folder.
            start.Environment["TMPDIR"] = root;
            using (Process p = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is drained, so a
                // full buffer on either pipe cannot block the child.
                var stderr = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, stderr.Result);
            }
        }

        /// <summary>
        /// Runs the InstallUtils binary copied next to the test assembly.
        /// </summary>
        private (int exitCode, string stderr) RunInstallUtils(string param) =>
            Run(Path.Combine(AppContext.BaseDirectory, "InstallUtils"), param);

        [Fact]
        public void SetFqdnWritesBatchFileWithUpperCasedFqdn()
        {
            Assert.Equal(0, RunInstallUtils("-SETFQDN").exitCode);
            Assert.Equal(new[] { "set FQDN=" + Fqdn }, File.ReadAllLines(Path.Combine(Bin, "InstallUtilsOut.bat")));
        }

        [Fact]
        public void AddCertificateImportsCertHostUnderFqdn()
        {
            MakeLayout("other");
            Assert.Equal(0, RunInstallUtils("-ADDCERTIFICATE").exitCode);
            Assert.Equal(File.ReadAllBytes(CertHost), StoredCertificate());
        }

        [Fact]
        public void AddCertificateMakesReadOnlyKeystoreWritableAndReplacesFqdnEntry()
        {
            MakeLayout(Fqdn);
            // Read-only keystore; the test requires InstallUtils to clear the flag before
            // importing.
            new FileInfo(Keystore).IsReadOnly = true;
            Assert.Equal(0, RunInstallUtils("-ADDCERTIFICATE").exitCode);
            Assert.False(new FileInfo(Keystore).IsReadOnly);
            Assert.Equal(File.ReadAllBytes(CertHost), StoredCertificate());
        }

        [Fact]
        public void AddCertificateWithoutKeytoolExitsOneAndReportsOnStandardError()
        {
            // No MakeLayout here, so ../jre/bin/keytool is absent and the error must name that
            // relative path.
            var (exitCode, stderr) = RunInstallUtils("-ADDCERTIFICATE");
            Assert.Equal(1, exitCode);
            Assert.Contains(Path.Combine("..", "jre", "bin", "keytool"), stderr);
        }
    }
}
