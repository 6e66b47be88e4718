/*
 * Reads the System event log for four kinds of fault Windows already recorded inside a look-back
 * window (7 days, or 30 at Long depth), flags the Application and System logs when they are close
 * to their size cap, then runs DISM /CheckHealth and, at Long depth only, sfc /verifyonly. Each
 * check becomes one or more Finding objects, and all of them are collected into a single
 * DiagnosticReport. The four event readers share QueryEvents, which returns hits newest first, so
 * each reader treats hits[0] as the latest event. The two external tools run through
 * ProcessRunner, and their captured output is lower-cased and matched against known phrases.
 * Cancellation always propagates to the caller, while any other exception ends the run with a
 * failed report that keeps the findings gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PCHealthLab.Core;
using PCHealthLab.Fixes;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// System Integrity &amp; Logs diagnostic: reads the System event log for the hardware-error
    /// (WHEA), blue-screen (bugcheck), unclean-shutdown (Kernel-Power 41) and disk driver events
    /// Windows itself already recorded - evidence a driver/software log never shows because the fault
    /// was below it (a hardware or kernel fault) - checks how full the Application and System logs are,
    /// runs DISM /CheckHealth on the OS component store and, at Long depth only, sfc /verifyonly on
    /// the protected system files.
    /// </summary>
    public sealed class SystemIntegrityDiagnosticModule : IDiagnosticModule
    {
        /// <summary>
        /// Match.Value takes the first eight-hex-digit literal in a message, so when several codes
        /// appear, the first one is the one reported.
        /// </summary>
        private static readonly Regex StopCodePattern = new Regex("0x[0-9A-Fa-f]{8}", RegexOptions.Compiled);
        /// <summary>
        /// Both tool paths are built from the system directory rather than resolved through PATH.
        /// </summary>
        private static readonly string DismPath = Path.Combine(Environment.SystemDirectory, "dism.exe");
        private static readonly string SfcPath = Path.Combine(Environment.SystemDirectory, "sfc.exe");
        /// <summary>
        /// Captures the digit run just before "% complete", in any letter case, for
        /// ParseSfcPercent.
        /// </summary>
        private static readonly Regex SfcPercentPattern = new Regex(@"(\d+)\s*%\s*complete", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string Id => "system-integrity";
        public string Name => "System Integrity & Logs";

        public async Task<DiagnosticReport> RunAsync(TestDepth depth, IProgress<string> progress, IProgress<MetricSample> metrics, CancellationToken cancellationToken)
        {
            var started = DateTime.Now;
            var findings = new List<Finding>();
            // The same window is used by all four event readers and is echoed in their titles as
            // whole days.
            var window = depth == TestDepth.Long ? TimeSpan.FromDays(30) : TimeSpan.FromDays(7);

            try
            {
                progress.Report($"Scanning the System log for the last {(int)window.TotalDays} day(s)...");
                // Each reader is a lazy iterator, so its event query runs only here, when AddRange
                // enumerates it. Each of these four readers always yields exactly one finding,
                // either Ok or a problem.
                findings.AddRange(ReadWheaErrors(window));
                findings.AddRange(ReadBugChecks(window));
                findings.AddRange(ReadKernelPower(window));
                findings.AddRange(ReadDiskErrors(window));

                progress.Report("Checking event log capacity...");
                // Yields between zero and two findings, one for each log at 85 % or more of its
                // cap.
                findings.AddRange(ReadLogCapacity());

                progress.Report("Checking the Windows component store...");
                // Always adds exactly one finding, because the helper turns every error except
                // cancellation into an Info finding.
                findings.Add(await CheckComponentStoreAsync(progress, cancellationToken).ConfigureAwait(false));

                if (depth == TestDepth.Long)
                {
                    progress.Report("Verifying protected system files (sfc /verifyonly - this takes a few minutes)...");
                    findings.Add(await VerifySystemFilesAsync(progress, cancellationToken).ConfigureAwait(false));
                }

                // Success is true even when a tool check was inconclusive or failed, because those
                // outcomes are reported as findings.
                return new DiagnosticReport { ModuleId = Id, ModuleName = Name, Started = started, Finished = DateTime.Now, Findings = findings, Success = true };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller sees the cancellation instead of a failed report.
                throw;
            }
            catch (Exception ex)
            {
                // Findings added before the failure are kept in the report.
                return new DiagnosticReport { ModuleId = Id, ModuleName = Name, Started = started, Finished = DateTime.Now, Findings = findings, Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// One event record reduced to the three fields the readers use; Message is null when the
        /// description could not be formatted.
        /// </summary>
        private sealed class LogHit
        {
            public DateTime When;
            public int EventId;
            public string Message;
        }

        /// <summary>
        /// Queries a log for events from one provider with specific event IDs inside the window.
        /// Returns newest-first. Any provider/log read failure (provider not registered on this
        /// machine, access error) is swallowed rather than crashing the module - a missing log
        /// just produces a clean result.
        /// </summary>
        private static List<LogHit> QueryEvents(string logName, string providerName, int[] eventIds, TimeSpan window)
        {
            var hits = new List<LogHit>();
            try
            {
                // Event XML stores SystemTime in UTC, so the cutoff is taken from UtcNow in
                // round-trip ("o") format for the XPath comparison.
                var since = (DateTime.UtcNow - window).ToString("o");
                // For example, {7, 11, 51} becomes "EventID=7 or EventID=11 or EventID=51". These
                // IDs are wrapped in parentheses below so the "or" chain does not bind with the
                // "and" terms.
                var idClause = string.Join(" or ", eventIds.Select(id => $"EventID={id}"));
                // The provider name goes directly inside single quotes; the callers here pass only
                // fixed provider names.
                var xpath = $"*[System[Provider[@Name='{providerName}'] and ({idClause}) and TimeCreated[@SystemTime>='{since}']]]";
                // ReverseDirection makes the reader return the newest events first, which every
                // caller's use of hits[0] relies on.
                var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    // ReadEvent returns null once no events are left, which ends the loop.
                    var record = reader.ReadEvent();
                    while (record != null)
                    {
                        // Each record is disposed as soon as its fields are copied into a LogHit.
                        using (record)
                        {
                            string message = null;
                            try { message = record.FormatDescription(); }
                            catch { /* description can fail when the provider's formatting DLL is missing - keep the event anyway */ }
                            // TimeCreated is nullable; a record without it is stamped with the
                            // current local time.
                            hits.Add(new LogHit { When = record.TimeCreated?.ToLocalTime() ?? DateTime.Now, EventId = record.Id, Message = message });
                        }
                        record = reader.ReadEvent();
                    }
                }
            }
            catch
            {
                // Provider isn't present on this system, or the log can't be read - nothing to report.
            }
            // If reading fails partway through, the hits collected before the failure are still
            // returned.
            return hits;
        }

        /// <summary>
        /// Any WHEA-Logger event 1 in the window is treated as Critical, regardless of the count.
        /// </summary>
        private static IEnumerable<Finding> ReadWheaErrors(TimeSpan window)
        {
            var hits = QueryEvents("System", "Microsoft-Windows-WHEA-Logger", new[] { 1 }, window);
            var days = (int)window.TotalDays;
            // No hits, whether none were logged or the query failed, gives a single Ok finding.
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "integrity.whea",
                    Title = $"No hardware errors (WHEA) in the last {days} day(s)",
                    Detail = "WHEA-Logger reports uncorrectable memory, CPU cache/interconnect and PCIe errors the hardware itself detected - none in this window.",
                    Severity = FindingSeverity.Ok
                };
                yield break;
            }

            // hits[0] is the newest event, so both the date and the excerpt describe the latest
            // error.
            yield return new Finding
            {
                Id = "integrity.whea",
                Title = $"{hits.Count} hardware error(s) (WHEA) in the last {days} day(s), latest {hits[0].When:g}",
                Detail = $"WHEA-Logger events mean the hardware itself flagged an uncorrectable error - failing RAM, a CPU cache/interconnect fault, or a PCIe link error, not a driver or software bug. {Excerpt(hits[0].Message)}",
                Severity = FindingSeverity.Critical
            };
        }

        /// <summary>
        /// Only the count, the latest event's date and a stop code taken from its message are
        /// reported.
        /// </summary>
        private static IEnumerable<Finding> ReadBugChecks(TimeSpan window)
        {
            // Event 1001 from Microsoft-Windows-WER-SystemErrorReporting is the blue-screen record
            // on Server 2008+/Win7+, which is what this app supports - Event 1003/BlueScreen
            // (System.evtx) is the older NT/2000/XP-era path and isn't checked here.
            var hits = QueryEvents("System", "Microsoft-Windows-WER-SystemErrorReporting", new[] { 1001 }, window);
            var days = (int)window.TotalDays;
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "integrity.bugcheck",
                    Title = $"No blue screens (BSOD) in the last {days} day(s)",
                    Detail = "No bugcheck reported by Windows Error Reporting in this window.",
                    Severity = FindingSeverity.Ok
                };
                yield break;
            }

            var latest = hits[0];
            // Match.Value is an empty string when nothing matches, so stopCode is "" both for a
            // null message and for a message without a hex code.
            var stopCode = latest.Message != null ? StopCodePattern.Match(latest.Message).Value : "";
            // An empty or unknown stop code yields an empty hint.
            var hint = StopCodeHint(stopCode);
            // The stop code is added to the title only when one was found, and the hint plus its
            // trailing space is left out when the hint is empty.
            yield return new Finding
            {
                Id = "integrity.bugcheck",
                Title = $"{hits.Count} blue screen(s) in the last {days} day(s), latest {latest.When:g}{(stopCode.Length > 0 ? $" (stop code {stopCode})" : "")}",
                Detail = $"{(hint.Length > 0 ? hint + " " : "")}{Excerpt(latest.Message)}",
                Severity = FindingSeverity.Critical
            };
        }

        private static string StopCodeHint(string stopCode)
        {
            // ToUpperInvariant turns "0x0000009c" into "0X0000009C", which is why every case label
            // uses a capital X.
            switch (stopCode.ToUpperInvariant())
            {
                case "0X0000009C":
                case "0X00000124":
                    return "Points back at the WHEA hardware error above - check that finding first.";
                case "0X0000007E":
                case "0X0000008E":
                case "0X000000D1":
                case "0X0000000A":
                    return "Classic driver-fault pattern - check for a recently updated driver, especially GPU, storage or network.";
                case "0X00000024":
                case "0X00000023":
                    return "NTFS file system corruption - worth a chkdsk, and see if the Storage module flagged the same disk.";
                case "0X000000F4":
                    return "A critical system process terminated unexpectedly - often failing storage or a corrupted system file.";
                case "0X0000001A":
                case "0X0000004E":
                    return "Memory management fault - worth a memory test (Windows Memory Diagnostic) if it repeats.";
                default:
                    // Covers both an unlisted code and the empty string passed when no code was
                    // found.
                    return "";
            }
        }

        private static IEnumerable<Finding> ReadKernelPower(TimeSpan window)
        {
            // Event 41 = "system rebooted without cleanly shutting down first" - a hard power-off
            // (reset button, power cut) or a hang bad enough that even the kernel's clean-shutdown
            // path couldn't run (hardware/driver fault), as opposed to a normal shutdown/reboot.
            var hits = QueryEvents("System", "Microsoft-Windows-Kernel-Power", new[] { 41 }, window);
            var days = (int)window.TotalDays;
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "integrity.unclean-shutdown",
                    Title = $"No unclean shutdowns in the last {days} day(s)",
                    Detail = "Kernel-Power 41 fires on every startup that follows an unclean shutdown - a hard reset, a hang, or power loss.",
                    Severity = FindingSeverity.Ok
                };
                yield break;
            }

            // The finding's severity grows with the count: 1 gives Info, 2 to 4 give Warning, and
            // 5 or more give Critical. For example, 3 unclean shutdowns give Warning with the
            // "repeated" detail text.
            var latest = hits[0];
            yield return new Finding
            {
                Id = "integrity.unclean-shutdown",
                Title = $"{hits.Count} unclean shutdown(s) in the last {days} day(s), latest {latest.When:g}",
                Detail = hits.Count == 1
                    ? "A single occurrence is often just a forced power-off by the user, not necessarily a fault."
                    : "Repeated unclean shutdowns point at unstable power (PSU, or a laptop battery/charger fault), an overclock, or a driver that hangs the system hard enough to need a forced restart.",
                Severity = hits.Count >= 5 ? FindingSeverity.Critical : hits.Count >= 2 ? FindingSeverity.Warning : FindingSeverity.Info
            };
        }

        private static IEnumerable<Finding> ReadDiskErrors(TimeSpan window)
        {
            // Event IDs 7 (bad block), 11 (controller error), 51 (paging/"page operation failed")
            // from the disk driver - a second, independent channel next to SMART: these fire when
            // the driver itself hits an I/O failure.
            var hits = QueryEvents("System", "disk", new[] { 7, 11, 51 }, window);
            // The query above reads provider "disk" for IDs 7, 11 and 51; any hit at all is
            // Critical.
            var days = (int)window.TotalDays;
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "integrity.disk-errors",
                    Title = $"No disk driver errors in the last {days} day(s)",
                    Detail = "No bad-block, controller or paging error logged by the storage driver itself in this window.",
                    Severity = FindingSeverity.Ok
                };
                yield break;
            }

            // Distinct keeps first-seen order over the newest-first hits, so IDs 51, 7, 51 produce
            // "51/7".
            var distinctIds = string.Join("/", hits.Select(h => h.EventId).Distinct());
            yield return new Finding
            {
                Id = "integrity.disk-errors",
                Title = $"{hits.Count} disk driver error(s) (Event ID {distinctIds}) in the last {days} day(s), latest {hits[0].When:g}",
                Detail = "The storage driver itself reported a bad block, a controller error or a paging failure - cross-check against the Storage & S.M.A.R.T. module's findings for the same drive.",
                Severity = FindingSeverity.Critical
            };
        }

        /// <summary>
        /// Collapses every run of whitespace, including line breaks, to one space, then cuts the
        /// result at maxLen. For example, a 300-character message becomes its first 220 characters
        /// plus "...". A null or blank message yields "".
        /// </summary>
        private static string Excerpt(string message, int maxLen = 220)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            var single = Regex.Replace(message.Trim(), @"\s+", " ");
            return single.Length <= maxLen ? single : single.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// Because this is a lazy iterator, the session is created and disposed only while AddRange
        /// enumerates it.
        /// </summary>
        private static IEnumerable<Finding> ReadLogCapacity()
        {
            // Application and System are the two logs deep Windows/driver history actually
            // accumulates in; other, often far smaller, logs are left out - a tool that flags
            // every tiny auxiliary log would just teach the user to ignore the finding.
            using (var session = new EventLogSession())
            {
                // Each log is handled on its own, so a failure on one does not stop the check of
                // the other.
                foreach (var logName in new[] { "Application", "System" })
                {
                    EventLogInformation info;
                    long max;
                    try
                    {
                        // The current file size comes from the log information, and the size cap
                        // comes from the log configuration.
                        info = session.GetLogInformation(logName, PathType.LogName);
                        using (var config = new EventLogConfiguration(logName, session))
                            max = config.MaximumSizeInBytes;
                    }
                    catch
                    {
                        // Log can't be read (channel disabled, access error) - skip it rather than
                        // degrade the whole report.
                        continue;
                    }
                    // Skips a log with an unknown size or a non-positive cap, which also keeps the
                    // division below from dividing by zero.
                    if (!info.FileSize.HasValue || max <= 0) continue;
                    long current = info.FileSize.Value;
                    // The division is done in double. For example, 17,000,000 of 20,000,000 bytes
                    // gives 85 %, which is Info, and 19,000,000 gives 95 %, which is Critical. The
                    // title shows sizes in decimal MB (divided by 1,000,000).
                    var percent = current * 100.0 / max;
                    // Logs below 85 % produce no finding at all, not even an Ok one.
                    if (percent < 85.0) continue;
                    yield return new Finding
                    {
                        Id = $"integrity.log-capacity.{logName}",
                        Title = $"{logName} event log is {percent:0} % full ({current / 1000000.0:0.0} of {max / 1000000.0:0.0} MB)",
                        Detail = "Near its size cap, Windows overwrites the oldest events to make room for new ones - older history for this log may already be gone. Run \"Back up and clear full event logs\" below to archive it and free it up now, or raise the size cap for a longer-term fix (wevtutil sl " + logName + " /ms:<bytes>).",
                        Severity = percent >= 95.0 ? FindingSeverity.Critical : FindingSeverity.Info,
                        RelatedFixActionIds = new[] { "logs.cleanup" }
                    };
                }
            }
        }

        /// <summary>
        /// Always returns exactly one finding with the same Id, chosen from the DISM output or from
        /// the exception.
        /// </summary>
        private static async Task<Finding> CheckComponentStoreAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            var log = new List<string>();
            // Forwards each process progress event's message to the module's string progress
            // reporter.
            var reporter = new Progress<FixProgressEvent>(e => progress.Report(e.Message));
            try
            {
                // The line parser passed here always returns null, so no percentage is taken from
                // DISM output.
                var exit = await ProcessRunner.RunAsync(DismPath, "/Online /Cleanup-Image /CheckHealth", reporter, log, _ => null, cancellationToken).ConfigureAwait(false);
                // The captured lines are joined and lower-cased so the phrase checks below ignore
                // letter case and line breaks.
                var joined = string.Join(" ", log).ToLowerInvariant();
                // The "no corruption" phrase is checked first, and only then "repairable".
                if (joined.Contains("no component store corruption detected"))
                    return new Finding { Id = "integrity.component-store", Title = "Windows component store: no corruption detected", Detail = "DISM /CheckHealth - a quick flag check, not a full scan.", Severity = FindingSeverity.Ok };
                if (joined.Contains("repairable"))
                    return new Finding { Id = "integrity.component-store", Title = "Windows component store is repairable", Detail = "DISM /CheckHealth found the corruption flag set. Run \"Run SFC and DISM repair\" below to fix it.", Severity = FindingSeverity.Warning, RelatedFixActionIds = new[] { "os.sfc-dism-repair" } };
                // Neither phrase was found, so the exit code and the last three captured lines are
                // shown for context.
                return new Finding { Id = "integrity.component-store", Title = $"Windows component store check inconclusive (exit code {exit})", Detail = $"DISM /CheckHealth did not return a recognised result: {Tail(log)}", Severity = FindingSeverity.Info };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failure to run DISM is reported as Info rather than failing the whole module.
                return new Finding { Id = "integrity.component-store", Title = "Windows component store check failed", Detail = ex.Message, Severity = FindingSeverity.Info };
            }
        }

        /// <summary>
        /// Same flow as the DISM check, but it parses sfc's percentage lines for progress and
        /// treats found violations as Critical.
        /// </summary>
        private static async Task<Finding> VerifySystemFilesAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            var log = new List<string>();
            var reporter = new Progress<FixProgressEvent>(e => progress.Report(e.Message));
            try
            {
                // ParseSfcPercent lets ProcessRunner pick percentage values out of sfc's output
                // lines.
                var exit = await ProcessRunner.RunAsync(SfcPath, "/verifyonly", reporter, log, ParseSfcPercent, cancellationToken).ConfigureAwait(false);
                var joined = string.Join(" ", log).ToLowerInvariant();
                if (joined.Contains("did not find any integrity violations"))
                    return new Finding { Id = "integrity.sfc-verify", Title = "sfc /verifyonly: no integrity violations", Detail = "Every protected system file checked out against its known-good hash.", Severity = FindingSeverity.Ok };
                // Either wording counts as corruption and links the finding to the same repair
                // action as the DISM check.
                if (joined.Contains("found corrupt files") || joined.Contains("found integrity violations"))
                    return new Finding { Id = "integrity.sfc-verify", Title = "sfc /verifyonly found corrupt system files", Detail = "Run \"Run SFC and DISM repair\" below to replace them.", Severity = FindingSeverity.Critical, RelatedFixActionIds = new[] { "os.sfc-dism-repair" } };
                // Any other output, including an empty log, gives an Info finding with the exit
                // code and the output tail.
                return new Finding { Id = "integrity.sfc-verify", Title = $"sfc /verifyonly finished (exit code {exit})", Detail = $"Result was not one of the two known outcomes: {Tail(log)}", Severity = FindingSeverity.Info };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Launch or run errors other than cancellation become an Info finding with the
                // exception message.
                return new Finding { Id = "integrity.sfc-verify", Title = "sfc /verifyonly failed", Detail = ex.Message, Severity = FindingSeverity.Info };
            }
        }

        /// <summary>
        /// Recognises an integer percentage in sfc's console output (e.g. "Verification 35% complete.")
        /// and returns just that integer, or null when the line carries none.
        /// </summary>
        private static int? ParseSfcPercent(string line)
        {
            // Given "Verification 35% complete." the match captures "35", which gives 35, while a
            // line with no "% complete" gives null.
            var m = SfcPercentPattern.Match(line);
            // int.TryParse also returns null when the captured digit run is too long to fit in an
            // int.
            return m.Success && int.TryParse(m.Groups[1].Value, out var pct) ? pct : (int?)null;
        }

        /// <summary>
        /// Joins at most the last three captured lines; an empty log yields an empty string.
        /// </summary>
        private static string Tail(List<string> log) =>
            string.Join(" ", log.Skip(Math.Max(0, log.Count - 3)));
    }
}
