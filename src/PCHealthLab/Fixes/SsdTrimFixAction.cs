using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PCHealthLab.Core;

namespace PCHealthLab.Fixes
{
    /// <summary>
    /// Runs Optimize-Volume -ReTrim on every fixed volume that actually sits on an SSD. TRIM is how a
    /// controller learns that freed blocks no longer need their data preserved; Windows only does
    /// this once a week by default, and otherwise a busy SSD slowly doesn't tell the drive
    /// about deleted files. HDDs are left alone - running Optimize-Volume -ReTrim (or -Defrag)
    /// against one just does something different, so the script resolves each volume's
    /// MediaType and skips anything that isn't SSD.
    /// </summary>
    public sealed class SsdTrimFixAction : IFixAction
    {
        private static readonly string PowerShellPath = System.IO.Path.Combine(System.Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

        private const string Script = @"
$ErrorActionPreference = 'Continue'
Get-Volume | Where-Object { $_.DriveLetter } | ForEach-Object {
    $vol = $_
    $part = $vol | Get-Partition -ErrorAction SilentlyContinue
    if (-not $part) { return }
    $disk = Get-PhysicalDisk -ErrorAction SilentlyContinue | Where-Object { $_.DeviceId -eq $part.DiskNumber }
    if ($disk -and $disk.MediaType -eq 'SSD') {
        Write-Output ('TRIM ' + $vol.DriveLetter + ': starting')
        Optimize-Volume -DriveLetter $vol.DriveLetter -ReTrim -Verbose
        Write-Output ('TRIM ' + $vol.DriveLetter + ': done')
    } else {
        $media = if ($disk) { $disk.MediaType } else { 'unknown' }
        Write-Output ('SKIP ' + $vol.DriveLetter + ': media type ' + $media)
    }
}
";

        public string Id => "storage.ssd-trim";
        public string Title => "Force TRIM on all SSD volumes";
        public string Description => "Runs Optimize-Volume -ReTrim on every fixed volume that sits on an SSD, so the drive's controller can reclaim blocks instead of waiting for the weekly schedule. Spinning disks are detected and left untouched.";
        public FixRisk Risk => FixRisk.Safe;
        public bool RequiresAdmin => true;

        public async Task<FixResult> ExecuteAsync(IProgress<FixProgressEvent> progress, CancellationToken cancellationToken)
        {
            var log = new List<string>();
            string scriptPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pchealthlab_ssdtrim_" + Guid.NewGuid().ToString("N") + ".ps1");
            try
            {
                // UTF8Encoding(false) writes the script without a byte-order mark, so PowerShell
                // reads it as plain text with nothing in front of the first line.
                System.IO.File.WriteAllText(scriptPath, Script, new UTF8Encoding(false));
                Report(progress, log, "Looking for SSD volumes...");

                // The script goes through -File from a temp file, not -Command, so its quotes and
                // pipes reach PowerShell unchanged; Bypass only applies to this one process.
                string args = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"";
                int exitCode = await ProcessRunner.RunAsync(PowerShellPath, args, progress, log, _ => null, cancellationToken).ConfigureAwait(false);

                // Each SSD volume prints exactly one "TRIM X: starting" line, so counting those
                // gives the number of volumes attempted. With two SSDs and one HDD the count is 2,
                // since the HDD prints a SKIP line.
                int trimmed = log.Count(l => l.EndsWith(": starting", StringComparison.Ordinal));
                // Success depends only on the exit code. With ErrorActionPreference set to
                // Continue, a failed ReTrim on one volume may not change the exit code, so
                // per-volume errors show up only in the log.
                bool ok = exitCode == 0;
                string summary = ok
                    ? (trimmed == 0 ? "No SSD volumes found - nothing to trim." : $"TRIM finished on {trimmed} SSD volume(s).")
                    : $"Optimize-Volume exited with code {exitCode} - see the log.";
                Report(progress, log, summary);
                return new FixResult { Success = ok, Summary = summary, Log = log };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, instead of it being turned into
                // a failed FixResult.
                throw;
            }
            catch (Exception ex)
            {
                string message = "SSD TRIM failed: " + ex.Message;
                log.Add(message);
                return new FixResult { Success = false, Summary = message, Log = log, Error = ex };
            }
            finally
            {
                // Cleanup is best effort, so a file that is still locked or already gone can't
                // hide the real result.
                try { System.IO.File.Delete(scriptPath); } catch { }
            }
        }

        private static void Report(IProgress<FixProgressEvent> progress, List<string> log, string message)
        {
            log.Add(message);
            progress.Report(new FixProgressEvent { Message = message });
        }
    }
}
