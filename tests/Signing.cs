/*
 * The constructor builds the root key, certificate and extension file in the keys folder once.
 * Each Sign call then issues a new signer certificate from that root and rewrites the target file.
 * Every tool run must exit with 0, or the test fails with the tool's output.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PCHealthLab.Tests
{
    /// <summary>
    /// A test code-signing root, put into the machine's trusted-roots.pem, and Authenticode
    /// signatures under it, made with openssl and osslsigncode.
    /// </summary>
    internal sealed class Signing
    {
        /// <summary>
        /// The working folder of every tool run, so the relative file names in the arguments
        /// resolve here.
        /// </summary>
        private readonly string _folder;

        public Signing(TestMachine machine)
        {
            _folder = machine.Path("keys");
            Directory.CreateDirectory(_folder);
            // A self-signed root valid for 30 days, marked as a CA that may sign other
            // certificates.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 30 -subj /CN=PCHealthLab-Test-Root -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            // Sign's x509 step reads this file, so signer certificates carry the code-signing
            // usage.
            File.WriteAllText(Path.Combine(_folder, "ext.cnf"), "extendedKeyUsage=codeSigning\nkeyUsage=digitalSignature\n");
            // File.Copy without overwrite throws if trusted-roots.pem already exists, so use one
            // Signing per TestMachine.
            File.Copy(Path.Combine(_folder, "root.pem"), machine.Path("trusted-roots.pem"));
        }

        /// <summary>Signs the file in place with a certificate for that common name under the test root.</summary>
        public void Sign(string file, string commonName)
        {
            // Each call makes a fresh key and request, replacing the previous signer files. The
            // subject is quoted so names with spaces stay one argument.
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj \"/CN=" + commonName + "\"");
            Run("openssl", "x509 -req -in signer.csr -CA root.pem -CAkey root.key -CAcreateserial -out signer.pem -days 30 -extfile ext.cnf");
            // osslsigncode writes to signed.tmp, which then replaces the original file and is
            // deleted.
            Run("osslsigncode", "sign -certs signer.pem -key signer.key -in \"" + file + "\" -out signed.tmp");
            File.Copy(Path.Combine(_folder, "signed.tmp"), file, true);
            File.Delete(Path.Combine(_folder, "signed.tmp"));
        }

        private void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Both streams go into the failure message, so a failed tool run shows its own
                // error.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + output);
            }
        }
    }
}
