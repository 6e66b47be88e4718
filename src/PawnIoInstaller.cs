/*
 * Fetches the installer over HTTP into a uniquely named temp file, validates its Authenticode
 * signature through WinVerifyTrust, then checks the signing certificate's simple name, and only
 * after both pass launches it with silent-install arguments. InstallAsync drives the sequence and
 * turns each outcome into a Result, while VerifySignature and WinVerifyTrustFile do the signature
 * work through hand-marshalled native structures. VerifySignature throws on any rejection, so the
 * process is never started for a file that failed either check. Cancellation is rethrown to the
 * caller, and every other exception becomes a failed Result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using PCHealthLab.Core;
using PCHealthLab.Fixes;

namespace PCHealthLab.Diagnostics
{
    // Downloads the PawnIO driver installer from its release page, checks its Authenticode signature and the signer's name,
    // and runs it silently. The driver is what the sensor readings (temperatures, voltages, fans) are read through.
    //
    // CLEANUP: the downloaded installer is deleted on every path, so no native driver binary stays behind in the temp directory.
    internal static class PawnIoInstaller
    {
        /// <summary>
        /// Resolves to the newest release asset, so the bytes fetched can change between runs; the
        /// signature and signer checks, not the URL, decide whether the file is run.
        /// </summary>
        public const string DownloadUrl = "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";
        public const string HomePage = "https://pawnio.eu/";
        public const string SourceRepository = "https://github.com/namazso/PawnIO";

        // PAWNIO_DOWNLOAD_URL, when set, points the download somewhere else than DownloadUrl.
        private static string SourceUrl => Environment.GetEnvironmentVariable("PAWNIO_DOWNLOAD_URL") ?? DownloadUrl;

        /// <summary>
        /// Compared case-insensitively against the certificate's simple name in VerifySignature;
        /// the rest of the subject is used only in messages.
        /// </summary>
        private const string ExpectedSigner = "namazso";
        /// <summary>
        /// Installer exit code counted as success that still needs a restart; 0 is plain success
        /// and any other code is a failure.
        /// </summary>
        private const int ErrorSuccessRebootRequired = 3010;

        /// <summary>
        /// Success with RebootRequired set means installed but not yet loadable. Every return path
        /// in InstallAsync sets Message, and its empty default keeps it from being null.
        /// </summary>
        public sealed class Result
        {
            public bool Success;
            public bool RebootRequired;
            public string Message = "";
        }

        /// <summary>
        /// Selects the generic Authenticode verify policy; copied to a local before the call
        /// because WinVerifyTrust takes it by reference.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Values copied into WINTRUST_DATA: no UI, no revocation lookup, a file path as the
        /// subject, and a verify call followed by a close call that releases the verify state.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, IntPtr data);

        public static async Task<Result> InstallAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            // A fresh GUID in the name keeps this run from colliding with a file left by another
            // run or instance.
            string installerPath = Path.Combine(Path.GetTempPath(), "PawnIO_setup_" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                progress.Report("Downloading PawnIO installer from " + SourceUrl + "...");
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(2);
                    // The user agent is the version text with leading 'v' and '.' characters
                    // removed, e.g. "v1.2" becomes "PCHealthLab/1.2".
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("PCHealthLab/" + MainForm.VersionText.TrimStart('v', '.'));
                    // ResponseHeadersRead returns once headers arrive, so the body streams
                    // straight into the file instead of being buffered in memory first.
                    using (HttpResponseMessage response = await http.GetAsync(SourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        // A non-success status throws before the file is created, and the generic
                        // catch reports it as a failed Result.
                        response.EnsureSuccessStatusCode();
                        // The stream is disposed before verification, so the signature check and
                        // the launch both see the complete, closed file.
                        using (FileStream output = File.Create(installerPath))
                        {
                            await response.Content.CopyToAsync(output).ConfigureAwait(false);
                        }
                    }
                }

                // Size is shown in whole kilobytes by integer division, e.g. 1,500,000 bytes shows
                // as 1464 KB.
                progress.Report("Downloaded " + (new FileInfo(installerPath).Length / 1024) + " KB, verifying the digital signature...");
                // Throws on any rejection, so the install step below is reached only for a file
                // whose signature and signer both passed.
                string signer = VerifySignature(installerPath);
                progress.Report("Signature OK: " + signer + ". Installing silently...");

                List<string> unusedOutputTail = new List<string>();
                // Each event from the runner is forwarded to the caller's progress as its bare
                // message text.
                IProgress<FixProgressEvent> lineProgress = new Progress<FixProgressEvent>(event_ => progress.Report(event_.Message));
                int exitCode = await ProcessRunner.RunAsync(
                    installerPath,
                    "-install -silent",
                    lineProgress,
                    unusedOutputTail,
                    unused => null,
                    cancellationToken).ConfigureAwait(false);

                if (exitCode == 0)
                {
                    // The version suffix is added only when HardwareSensors.PawnIoVersion is
                    // non-null.
                    return new Result { Success = true, Message = "PawnIO installed" + (HardwareSensors.PawnIoVersion != null ? " (" + HardwareSensors.PawnIoVersion + ")" : "") + "." };
                }
                if (exitCode == ErrorSuccessRebootRequired)
                {
                    return new Result { Success = true, RebootRequired = true, Message = "PawnIO installed, but Windows wants a restart before the driver can load." };
                }
                // Win32Exception supplies the system message text for the exit code, so a code
                // that matches a Win32 error reads as that error.
                return new Result { Success = false, Message = "PawnIO installer exited with code " + exitCode + ": " + new Win32Exception(exitCode).Message };
            }
            catch (OperationCanceledException)
            {
                // Propagate to the caller -- the finally below still deletes the installer on this path.
                throw;
            }
            catch (Exception ex)
            {
                return new Result { Success = false, Message = "PawnIO install failed: " + ex.Message };
            }
            finally
            {
                // CLEANUP: delete the downloaded installer on EVERY path -- success, failure, cancellation, or the verification
                // refusing to trust it -- so a native driver binary is never left behind in the temp directory. Best-effort: a
                // locked or already-gone file must not mask the real outcome this method returned or is about to throw.
                try
                {
                    if (File.Exists(installerPath)) File.Delete(installerPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the signer's subject and thumbprint for the progress line; throws
        /// InvalidOperationException when WinVerifyTrust returns nonzero or the simple name
        /// differs, and InstallAsync's catch turns that message into a failed Result.
        /// </summary>
        private static string VerifySignature(string path)
        {
            int result = WinVerifyTrustFile(path);
            if (result != 0)
            {
                // X8 prints the status as eight hex digits, e.g. a result of -1 appears as
                // 0xFFFFFFFF.
                throw new InvalidOperationException("WinVerifyTrust rejected the file (0x" + result.ToString("X8") + " - " + new Win32Exception(result).Message + ")");
            }

            // The signature is valid; now make sure it names the expected signer.
            using (X509Certificate2 signerCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
            {
                string signer = signerCertificate.Subject;
                // The subject's common name must be the expected name itself (case-insensitive); a
                // subject that merely contains it elsewhere does not pass.
                if (!string.Equals(signerCertificate.GetNameInfo(X509NameType.SimpleName, false), ExpectedSigner, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("the installer is signed by \"" + signer + "\", not by namazso");
                }
                return signer + " (thumbprint " + signerCertificate.Thumbprint + ")";
            }
        }

        /// <summary>
        /// Sequential Unicode layout matches the native file-info struct, so the path is marshalled
        /// as a pointer to a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and sizes must match the native WINTRUST_DATA exactly; cbStruct tells the
        /// native side how large the caller's structure is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Makes a verify call and then a close call on the same data block and returns only the
        /// verify result; the close call's result is ignored. Both native blocks are released in
        /// finally whatever happens.
        /// </summary>
        private static int WinVerifyTrustFile(string path)
        {
            WINTRUST_FILE_INFO fileInformation = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path,
            };
            IntPtr fileInformationPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            IntPtr trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            try
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // marshalled data to free.
                Marshal.StructureToPtr(fileInformation, fileInformationPtr, false);
                WINTRUST_DATA trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInformationPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                };
                Marshal.StructureToPtr(trustData, trustDataPtr, false);
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int verifyResult = WinVerifyTrust(IntPtr.Zero, ref action, trustDataPtr);
                // The verify call writes a state handle into hWVTStateData, so the block is read
                // back to carry that handle into the close call.
                trustData = Marshal.PtrToStructure<WINTRUST_DATA>(trustDataPtr);
                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                // Rewritten with the close action and the returned state handle, so the second
                // call releases the state the first one created.
                Marshal.StructureToPtr(trustData, trustDataPtr, true);
                WinVerifyTrust(IntPtr.Zero, ref action, trustDataPtr);
                return verifyResult;
            }
            finally
            {
                // The trust-data block needs only FreeHGlobal because its fields are plain values
                // and pointers; the file-info block also holds a marshalled string.
                Marshal.FreeHGlobal(trustDataPtr);
                // DestroyStructure frees the path string that StructureToPtr copied out.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInformationPtr);
                Marshal.FreeHGlobal(fileInformationPtr);
            }
        }

    }
}
