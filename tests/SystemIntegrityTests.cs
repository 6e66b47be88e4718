/*
 * Tests SystemIntegrityDiagnosticModule on a fake System event log written as XML. At Long depth
 * it also uses a component-store marker file and system32 files checked against a SHA-256 list.
 * The quick test mixes events inside and outside the last seven days to check what is counted. The
 * long test runs once clean and once corrupted.
 */
using System;
using PCHealthLab.Core;
using PCHealthLab.Diagnostics;
using Xunit;
using static PCHealthLab.Tests.TestMachine;

namespace PCHealthLab.Tests
{
    public class SystemIntegrityTests
    {
        [Fact]
        public void QuickDepthReportsTheSystemLogEventsOfTheLastWeek()
        {
            using (var machine = new TestMachine())
            {
                // Nine days lies outside the seven-day window, so every event at this age must be
                // left out of the counts.
                var old = TimeSpan.FromDays(9);
                // Inside the window are one WHEA error, one bugcheck, two Kernel-Power 41 events,
                // and disk events 7 and 51. The older WHEA, Kernel-Power and disk 11 entries fall
                // outside it.
                string events =
                    Event("Microsoft-Windows-WHEA-Logger", 1, TimeSpan.FromDays(2), "A fatal hardware error has occurred.") +
                    Event("Microsoft-Windows-WHEA-Logger", 1, old, "older") +
                    Event("Microsoft-Windows-WER-SystemErrorReporting", 1001, TimeSpan.FromDays(3), "The bugcheck was: 0x00000124 (0x0, 0x1).") +
                    Event("Microsoft-Windows-Kernel-Power", 41, TimeSpan.FromDays(1), "") +
                    Event("Microsoft-Windows-Kernel-Power", 41, TimeSpan.FromDays(4), "") +
                    Event("Microsoft-Windows-Kernel-Power", 41, old, "") +
                    Event("disk", 7, TimeSpan.FromDays(5), "bad block") +
                    Event("disk", 51, TimeSpan.FromHours(5), "paging error") +
                    Event("disk", 11, old, "controller");
                // MAX is replaced by log.Length plus 20. The written text is then that original
                // length, minus 3, plus the digit count. For example, a log of 1500 characters
                // gets a cap of 1520 and ends up as 1501 characters, about 98.8 % full.
                string log = "<Events MaximumSizeInBytes='MAX'>" + events + "</Events>";
                // The cap sits just above the file's size: over 95 % full.
                machine.Write("eventlog/System.xml", log.Replace("MAX", (log.Length + 20).ToString()));

                var report = Run(new SystemIntegrityDiagnosticModule(), TestDepth.Quick);

                Assert.True(report.Success, report.Error);
                var whea = Find(report, "integrity.whea");
                Assert.StartsWith("1 hardware error(s) (WHEA) in the last 7 day(s)", whea.Title);
                Assert.Equal(FindingSeverity.Critical, whea.Severity);
                var bugcheck = Find(report, "integrity.bugcheck");
                Assert.EndsWith("(stop code 0x00000124)", bugcheck.Title);
                // The bugcheck's stop code is tied to the WHEA error counted above.
                Assert.StartsWith("Points back at the WHEA hardware error above", bugcheck.Detail);
                var shutdowns = Find(report, "integrity.unclean-shutdown");
                Assert.StartsWith("2 unclean shutdown(s)", shutdowns.Title);
                Assert.Equal(FindingSeverity.Warning, shutdowns.Severity);
                // Only IDs 51 and 7 count as disk driver errors here. The ID 11 event is outside
                // the window.
                Assert.StartsWith("2 disk driver error(s) (Event ID 51/7)", Find(report, "integrity.disk-errors").Title);
                var capacity = Find(report, "integrity.log-capacity.System");
                Assert.Equal(FindingSeverity.Critical, capacity.Severity);
                // A nearly full log offers the log cleanup fix.
                Assert.Equal(new[] { "logs.cleanup" }, capacity.RelatedFixActionIds);
            }
        }

        [Fact]
        public void LongDepthChecksTheComponentStoreAndSystemFiles()
        {
            using (var machine = new TestMachine())
            {
                // Gives the module a readable but empty System log with a large cap.
                machine.Write("eventlog/System.xml", "<Events MaximumSizeInBytes='100000'/>");
                machine.Write("system32/kernel.dll", "kernel");
                machine.Write("system32/shell.dll", "shell");
                // Each line is a lowercase hash, two spaces and a file name, in the layout
                // sha256sum prints.
                machine.Write("system-files.sha256", Sha256("kernel") + "  kernel.dll\n" + Sha256("shell") + "  shell.dll\n");

                var clean = Run(new SystemIntegrityDiagnosticModule(), TestDepth.Long);
                Assert.Equal(FindingSeverity.Ok, Find(clean, "integrity.component-store").Severity);
                Assert.Equal("sfc /verifyonly: no integrity violations", Find(clean, "integrity.sfc-verify").Title);

                // The empty marker file makes the store read as corrupt. The changed shell.dll no
                // longer matches its listed hash.
                machine.Write("component-store-corrupt", "");
                machine.Write("system32/shell.dll", "changed");
                var corrupt = Run(new SystemIntegrityDiagnosticModule(), TestDepth.Long);
                var store = Find(corrupt, "integrity.component-store");
                Assert.Equal("Windows component store is repairable", store.Title);
                // Both findings offer the same SFC and DISM repair fix.
                Assert.Equal(new[] { "os.sfc-dism-repair" }, store.RelatedFixActionIds);
                var files = Find(corrupt, "integrity.sfc-verify");
                Assert.Equal("sfc /verifyonly found corrupt system files", files.Title);
                Assert.Equal(FindingSeverity.Critical, files.Severity);
                Assert.Equal(new[] { "os.sfc-dism-repair" }, files.RelatedFixActionIds);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns the hex without dashes, in lowercase, to match the
        /// list format.
        /// </summary>
        private static string Sha256(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
    }
}
