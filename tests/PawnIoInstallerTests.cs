/*
 * Tests PawnIoInstaller end to end against a local HTTP server. InstallServing serves one file at
 * the address named by PAWNIO_DOWNLOAD_URL, runs the install and returns its result. A correctly
 * signed installer must install and report its version. An unsigned installer, or one signed under
 * another subject, must be refused, leave no download in the temp folder and leave
 * HardwareSensors.PawnIoVersion null. Signing supplies the trusted test root and the signatures.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PCHealthLab.Diagnostics;
using Xunit;

namespace PCHealthLab.Tests
{
    public class PawnIoInstallerTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO";

        /// <summary>Serves the file once from 127.0.0.1 with PAWNIO_DOWNLOAD_URL pointing at it, then installs.</summary>
        private static PawnIoInstaller.Result InstallServing(string file)
        {
            // Binding to port 0 lets the system pick a free port. The probe is then stopped so
            // HttpListener can claim that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                var serve = Task.Run(() =>
                {
                    // GetContext blocks until the installer's request arrives, and only that first
                    // request is answered.
                    var context = listener.GetContext();
                    byte[] body = File.ReadAllBytes(file);
                    // The length is set before any body bytes are written, because HttpListener
                    // sends the headers once output begins.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                // The variable is set only after the listener is running, so the installer's
                // request finds a server waiting.
                Environment.SetEnvironmentVariable("PAWNIO_DOWNLOAD_URL", "http://127.0.0.1:" + port + "/PawnIO_setup.exe");
                try
                {
                    var result = PawnIoInstaller.InstallAsync(new Progress<string>(), CancellationToken.None).GetAwaiter().GetResult();
                    // Waiting on the serve task proves the installer really fetched the file. The
                    // test fails after 10 seconds if it never did.
                    Assert.True(serve.Wait(TimeSpan.FromSeconds(10)));
                    return result;
                }
                finally
                {
                    // Clearing the variable in finally keeps later tests from seeing this test's
                    // local address, even when the install throws.
                    Environment.SetEnvironmentVariable("PAWNIO_DOWNLOAD_URL", null);
                }
            }
        }

        /// <summary>
        /// Counts downloads left in the temp folder by their PawnIO_setup_*.exe pattern. The
        /// refusal test compares this count before and after an install attempt.
        /// </summary>
        private static int Downloads() => Directory.GetFiles(Path.GetTempPath(), "PawnIO_setup_*.exe").Length;

        [Fact]
        public void InstallsASignedInstallerFromTheConfiguredAddress()
        {
            using (var machine = new TestMachine())
            {
                string installer = machine.Path("PawnIO_setup.exe");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PawnIO_setup.exe"), installer);
                // The signer's common name is namazso, under the test root that Signing places in
                // trusted-roots.pem.
                new Signing(machine).Sign(installer, "namazso");
                try
                {
                    var result = InstallServing(installer);
                    Assert.True(result.Success, result.Message);
                    Assert.Equal("PawnIO installed (2.0.1).", result.Message);
                    Assert.Equal("2.0.1", HardwareSensors.PawnIoVersion);
                }
                finally
                {
                    // Removes the PawnIO Uninstall key afterwards. Passing false means no error is
                    // raised if the key does not exist.
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                }
            }
        }

        [Fact]
        public void RefusesAnUnsignedInstallerOrAForeignSigner()
        {
            using (var machine = new TestMachine())
            {
                string installer = machine.Path("PawnIO_setup.exe");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PawnIO_setup.exe"), installer);
                int before = Downloads();

                var unsigned = InstallServing(installer);
                Assert.False(unsigned.Success);
                // Only the start of the message is checked, because the text continues past the
                // status code.
                Assert.StartsWith("PawnIO install failed: WinVerifyTrust rejected the file (0x800B0100", unsigned.Message);
                Assert.Null(HardwareSensors.PawnIoVersion);
                Assert.Equal(before, Downloads());

                var signing = new Signing(machine);
                // Sign rewrites the same file in place, so the next download serves the previously
                // unsigned copy, now signed by a certificate named Someone Else.
                signing.Sign(installer, "Someone Else");
                var foreign = InstallServing(installer);
                Assert.False(foreign.Success);
                // This certificate chains to the trusted test root, so only its subject decides
                // the refusal. The message quotes the whole subject.
                Assert.Equal("PawnIO install failed: the installer is signed by \"CN=Someone Else\", not by namazso", foreign.Message);
                Assert.Null(HardwareSensors.PawnIoVersion);

                // A subject that merely contains the name is still a foreign signer.
                signing.Sign(installer, "Not namazso");
                Assert.Equal("PawnIO install failed: the installer is signed by \"CN=Not namazso\", not by namazso", InstallServing(installer).Message);
                Assert.Null(HardwareSensors.PawnIoVersion);
            }
        }
    }
}
