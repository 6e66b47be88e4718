/*
 * Runs a fixed series of Windows security checks and an autostart inventory, and gathers the
 * resulting Finding objects into one DiagnosticReport. RunAsync calls each check in turn and
 * appends its findings to a shared list, reporting a progress message before each group. One list
 * of autostart entries, built from the registry, the startup folders and scheduled tasks, feeds
 * both the entry and signature findings and the heavy-process check. WMI and registry reads go
 * through helpers that turn failures into empty lists or nulls, so a missing source usually yields
 * an Info finding instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PCHealthLab.Core;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Antivirus state, firewall, UAC, RDP, guest account, pending reboot, BitLocker and the full autostart inventory.
    /// The Authenticode check of autostart targets only runs for a "Long" test depth.
    /// </summary>
    public sealed class SecurityAutoStartDiagnosticModule : IDiagnosticModule
    {
        public string Id { get { return "security-autostart"; } }
        public string Name { get { return "Security & AutoStart"; } }

        /// <summary>
        /// The depth only decides whether autostart signatures are checked, and the cancellation
        /// token is only passed to the scheduled-task and BitLocker read.
        /// </summary>
        public async Task<DiagnosticReport> RunAsync(TestDepth depth, IProgress<string> progress, IProgress<MetricSample> metrics, CancellationToken cancellationToken)
        {
            // Local time; it is used as Started in both the success and the failure report.
            DateTime started = DateTime.Now;
            var findings = new List<Finding>();
            try
            {
                progress.Report("Checking Windows Defender and Firewall...");
                // Each check is a lazy iterator, so AddRange runs it here and any exception it
                // throws lands in the catch below.
                findings.AddRange(DefenderFindings());
                findings.AddRange(FirewallFindings());
                progress.Report("Checking UAC and other security settings...");
                findings.AddRange(UacFinding());
                findings.AddRange(RdpFindings());
                findings.AddRange(GuestAccountFinding());
                findings.AddRange(PendingRebootFinding());

                progress.Report("Reading autostart entries...");
                // The registry result must be a List, because the startup-folder and task entries
                // are appended to that same list.
                var entries = AutoStartScanner.ReadRegistryAutoStart();
                entries.AddRange(AutoStartScanner.ReadStartupFolders());
                // One awaited call returns both the task entries and the BitLocker volumes. The
                // volumes are only used for findings, not added as autostart entries.
                var (tasks, volumes) = await AutoStartScanner.ReadTasksAndBitLockerAsync(cancellationToken).ConfigureAwait(false);
                entries.AddRange(tasks);
                findings.AddRange(BitLockerFindings(volumes));

                // Only Long depth enables the Authenticode check of each target file.
                bool includeSignatureCheck = depth == TestDepth.Long;
                findings.AddRange(AutoStartFindings(entries, includeSignatureCheck));

                progress.Report("Checking which autostart programs are using CPU and RAM right now...");
                // Runs after the autostart findings because it needs the complete entry list to
                // match process names against.
                findings.AddRange(HeavyProcessFindings(entries));

                return new DiagnosticReport
                {
                    ModuleId = Id, ModuleName = Name, Started = started, Finished = DateTime.Now,
                    Findings = findings, Success = true
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Findings gathered before the failure are kept, and only the exception message is
                // recorded.
                return new DiagnosticReport
                {
                    ModuleId = Id, ModuleName = Name, Started = started, Finished = DateTime.Now,
                    Findings = findings, Success = false, Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Defender's own engine status plus the Security Center product list. When Defender's real-time protection
        /// is off but Security Center reports another active product, that is reported as the expected setup.
        /// </summary>
        static IEnumerable<Finding> DefenderFindings()
        {
            // An empty result covers both a missing Defender namespace and a failed query, and
            // both lead to the fallback branch below.
            var defender = QueryAll(@"root\Microsoft\Windows\Defender", "SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge, ComputerState FROM MSFT_MpComputerStatus");
            // Products whose display name contains "Defender" are dropped, so only other products
            // remain. A product with no name passes the filter, because "" has no match, and is
            // listed as "?".
            var securityCenterAv = QueryAll(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct")
                .Where(p => (Str(p, "displayName") ?? "").IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(p => (Name: Str(p, "displayName") ?? "?", OnAndCurrent: IsAntivirusProductActive(p)))
                .ToList();
            // Security Center can report the same product more than once, so the active names are deduplicated.
            var activeAvs = securityCenterAv.Where(p => p.OnAndCurrent).Select(p => p.Name).Distinct().ToList();

            // Defender unreadable: Ok if another product is active, Info if Security Center lists
            // nothing, Warning if products are listed but none is active.
            if (defender.Count == 0)
            {
                yield return activeAvs.Count > 0
                    ? new Finding { Id = "security.antivirus", Title = "Real-time protection is provided by " + string.Join(", ", activeAvs), Detail = "Windows Defender's own status could not be read (a third-party product has taken over that role), but Security Center reports " + string.Join(", ", activeAvs) + " as active and up to date.", Severity = FindingSeverity.Ok }
                    : securityCenterAv.Count == 0
                        ? new Finding { Id = "security.antivirus", Title = "Could not determine antivirus status", Detail = "Neither Windows Defender's status nor the Security Center product list answered.", Severity = FindingSeverity.Info }
                        : new Finding { Id = "security.antivirus", Title = "Antivirus registered but not reporting as active: " + string.Join(", ", securityCenterAv.Select(p => p.Name)), Severity = FindingSeverity.Warning, Detail = "Security Center knows about this product but its own state flag says it is off or out of date." };
                yield break;
            }
            // Only the first status row is read.
            var status = defender[0];
            bool? enabled = Bool(status, "AntivirusEnabled");
            bool? realTime = Bool(status, "RealTimeProtectionEnabled");
            uint? signatureAge = U32(status, "AntivirusSignatureAge");

            // A null, unreadable flag does not count as off. Only an explicit false on either flag
            // switches to the off branches.
            bool realTimeOff = enabled == false || realTime == false;
            if (realTimeOff && activeAvs.Count > 0)
            {
                yield return new Finding { Id = "security.antivirus", Title = "Real-time protection is provided by " + string.Join(", ", activeAvs) + " (Windows Defender is off)", Detail = "Windows Defender's own real-time protection is off, but Security Center reports " + string.Join(", ", activeAvs) + " as the active, up-to-date antivirus - the expected setup once a third-party product takes over.", Severity = FindingSeverity.Ok };
            }
            else if (realTimeOff)
            {
                yield return new Finding { Id = "security.antivirus", Title = "Real-time antivirus protection is off", Detail = "Windows Defender reports antivirus or real-time protection disabled, and Security Center does not report any other active antivirus" + (securityCenterAv.Count > 0 ? " (" + string.Join(", ", securityCenterAv.Select(p => p.Name)) + " is registered but not reporting as active)" : "") + " - the machine has no active protection at all.", Severity = FindingSeverity.Critical };
            }
            else
            {
                yield return new Finding { Id = "security.antivirus", Title = "Real-time antivirus protection is on", Detail = "Windows Defender reports antivirus and real-time protection both enabled.", Severity = FindingSeverity.Ok };
            }

            // The signature-age finding is left out only when Defender is off and another product
            // is active. In every other case Defender's definition age is reported.
            if (!realTimeOff || activeAvs.Count == 0)
            {
                // Ages 0 to 14 are Ok, 15 to 29 Warning, and 30 or more Critical; for example, an
                // age of 20 gives a Warning. A null age produces no signature finding at all.
                if (signatureAge is uint age && age > 14)
                    yield return new Finding { Id = "security.antivirus-signatures", Title = "Antivirus definitions are " + age + " day(s) old", Detail = "Signature updates normally land at least daily - this stale suggests Windows Update or the Defender update task is not running.", Severity = age >= 30 ? FindingSeverity.Critical : FindingSeverity.Warning };
                else if (signatureAge is uint current)
                    yield return new Finding { Id = "security.antivirus-signatures", Title = "Antivirus definitions are up to date (" + current + " day(s) old)", Severity = FindingSeverity.Ok };
            }
        }

        /// <summary>
        /// Reads the Security Center productState flags: the second byte of the six hex digits tells whether the
        /// product is on, the third whether its definitions are up to date.
        /// </summary>
        static bool IsAntivirusProductActive(ManagementBaseObject o)
        {
            // productState may arrive as uint, int or another numeric type. A missing or
            // unconvertible value counts as inactive.
            object raw = Get(o, "productState");
            uint ps;
            // The int cast keeps the bit pattern, so a negative int becomes a large uint, and the
            // 24-bit mask below still reads the same digits.
            if (raw is uint) ps = (uint)raw;
            else if (raw is int) ps = (uint)(int)raw;
            else if (raw == null) return false;
            else { try { ps = Convert.ToUInt32(raw); } catch { return false; } }
            // Keeps only the low 24 bits as six hex digits and takes the middle pair. For example,
            // 0x061100 gives "061100", whose middle pair "11" counts as active, while 0x060100
            // gives "01" and counts as inactive. The last pair must be "00" (definitions up to
            // date): 0x061110 is on but out of date and counts as inactive.
            string onState = (ps & 0x00FFFFFFu).ToString("X6").Substring(2, 2);
            return (onState == "10" || onState == "11") && (ps & 0xFFu) == 0;
        }

        /// <summary>Reports every firewall profile that is disabled; a disabled Public profile is critical.</summary>
        static IEnumerable<Finding> FirewallFindings()
        {
            // An empty result means either the query failed or it returned no profiles, and both
            // give the Info finding.
            var profiles = QueryAll(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile");
            if (profiles.Count == 0) { yield return new Finding { Id = "security.firewall", Title = "Could not read Windows Firewall profile state", Severity = FindingSeverity.Info, Detail = "MSFT_NetFirewallProfile returned nothing." }; yield break; }
            // A profile whose Enabled value is null or not a bool is not counted as disabled.
            var disabled = profiles.Where(o => Bool(o, "Enabled") == false).Select(o => Str(o, "Name") ?? "?").ToList();
            // The Critical choice needs a disabled profile whose name is exactly "Public",
            // compared case-sensitively. Any other disabled profile gives a Warning.
            yield return disabled.Count == 0
                ? new Finding { Id = "security.firewall", Title = "Windows Firewall is on for every network profile", Severity = FindingSeverity.Ok }
                : new Finding { Id = "security.firewall", Title = "Windows Firewall is off for: " + string.Join(", ", disabled), Detail = "A disabled firewall profile leaves every inbound port unfiltered while that profile is active (e.g. \"Public\" on an open Wi-Fi network). \"Enable Windows Firewall\" below turns every disabled profile back on.", Severity = disabled.Contains("Public") ? FindingSeverity.Critical : FindingSeverity.Warning, RelatedFixActionIds = new[] { "security.enable-firewall" } };
        }

        /// <summary>UAC counts as off only when EnableLUA reads back as 0.</summary>
        static IEnumerable<Finding> UacFinding()
        {
            // A missing key or value, or a non-DWORD value, reads as null, and null != 0 reports
            // UAC as on.
            int? value = ReadDword(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
            yield return value != 0
                ? new Finding { Id = "security.uac", Title = "User Account Control (UAC) is on", Severity = FindingSeverity.Ok }
                : new Finding { Id = "security.uac", Title = "User Account Control (UAC) is turned off", Detail = "Every program then runs with full administrator rights with no prompt, including whatever a user is tricked into launching. Re-enabling it is a Windows setting change, not something this app does automatically - Control Panel > User Accounts > Change User Account Control settings.", Severity = FindingSeverity.Warning };
        }

        /// <summary>Remote Desktop counts as enabled only when fDenyTSConnections reads back as 0; the state of the
        /// Public firewall profile then decides how notable that is.</summary>
        static IEnumerable<Finding> RdpFindings()
        {
            // Null, 1 or any other non-zero value is treated as Remote Desktop off. Only an
            // explicit 0 continues.
            int? deny = ReadDword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
            if (deny != 0) { yield return new Finding { Id = "security.rdp", Title = "Remote Desktop is off", Severity = FindingSeverity.Ok }; yield break; }
            // This repeats the firewall query instead of reusing FirewallFindings' result.
            bool publicProfileOff = QueryAll(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile").Any(o => Str(o, "Name") == "Public" && Bool(o, "Enabled") == false);
            // If the firewall query fails, publicProfileOff stays false and the finding is Info.
            yield return new Finding { Id = "security.rdp", Title = "Remote Desktop is enabled" + (publicProfileOff ? " and the Public firewall profile is off" : ""), Detail = publicProfileOff ? "With Remote Desktop on and the Public firewall profile disabled, port 3389 is reachable from any network this machine joins - worth locking down before connecting to an untrusted network." : "Normal if this machine is meant to be reached remotely. Worth confirming it still needs to be, and that the account used has a strong password.", Severity = publicProfileOff ? FindingSeverity.Warning : FindingSeverity.Info };
        }

        /// <summary>The built-in Guest account is disabled by default; an enabled one is the notable state.</summary>
        static IEnumerable<Finding> GuestAccountFinding()
        {
            // The WQL filter restricts the query to the local account named Guest, and only the
            // first row is examined.
            var guest = QueryAll(@"root\CIMV2", "SELECT Disabled FROM Win32_UserAccount WHERE Name='Guest' AND LocalAccount=True");
            // When no such account is returned, this check adds no finding at all.
            if (guest.Count == 0) yield break;
            bool? disabled = Bool(guest[0], "Disabled");
            // Only an explicit false counts as enabled. A null Disabled value is reported as
            // disabled.
            yield return disabled == false
                ? new Finding { Id = "security.guest-account", Title = "The built-in Guest account is enabled", Detail = "Windows disables Guest by default. An enabled Guest account is a passwordless way onto the machine unless it has been deliberately locked down.", Severity = FindingSeverity.Warning }
                : new Finding { Id = "security.guest-account", Title = "Guest account is disabled", Severity = FindingSeverity.Ok };
        }

        /// <summary>Any of the three registry markers means a restart is queued; some patches only fully apply
        /// after that restart.</summary>
        static IEnumerable<Finding> PendingRebootFinding()
        {
            // The || short-circuits, so the later markers are read only when the earlier ones are
            // absent.
            bool pending =
                KeyExists(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
                KeyExists(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") ||
                ValueExists(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
            yield return pending
                ? new Finding { Id = "security.pending-reboot", Title = "Windows is waiting on a restart to finish an update", Detail = "Component servicing, Windows Update or a pending file rename operation is queued for the next boot - some patches are not actually active until then.", Severity = FindingSeverity.Warning }
                : new Finding { Id = "security.pending-reboot", Title = "No update is waiting on a restart", Severity = FindingSeverity.Ok };
        }

        /// <summary>
        /// A REG_DWORD comes back as an int. String, QWORD or missing values give null, and so does
        /// any access exception.
        /// </summary>
        static int? ReadDword(RegistryKey hive, string subKey, string valueName)
        {
            try { using (var k = hive.OpenSubKey(subKey)) { object v = k?.GetValue(valueName); return v is int ? (int?)v : null; } }
            catch { return null; }
        }
        /// <summary>
        /// A missing key makes OpenSubKey return null, which reads as false. Exceptions such as
        /// denied access also give false.
        /// </summary>
        static bool KeyExists(RegistryKey hive, string subKey) { try { using (var k = hive.OpenSubKey(subKey)) return k != null; } catch { return false; } }
        /// <summary>
        /// True only when the key opens and the named value exists. A missing key, a missing value
        /// or an exception gives false.
        /// </summary>
        static bool ValueExists(RegistryKey hive, string subKey, string valueName) { try { using (var k = hive.OpenSubKey(subKey)) return k?.GetValue(valueName) != null; } catch { return false; } }

        /// <summary>One finding per volume: Ok when protected, Warning for an unprotected operating system volume,
        /// Info for any other unprotected volume.</summary>
        static IEnumerable<Finding> BitLockerFindings(List<AutoStartScanner.BitLockerVolume> volumes)
        {
            // ProtectionStatus is compared with "On" exactly, so any other text, including null,
            // counts as unprotected. The Id carries the mount point, giving one distinct Id per
            // volume.
            return volumes.Select(v => new Finding
            {
                Id = "security.bitlocker." + v.MountPoint,
                Title = "BitLocker on " + v.MountPoint + ": " + v.ProtectionStatus,
                Detail = v.ProtectionStatus == "On" ? "Drive is encrypted." : "Not encrypted - anyone with physical access to the drive can read its contents without the Windows login, e.g. by moving it into another machine.",
                Severity = v.ProtectionStatus == "On" ? FindingSeverity.Ok : (v.VolumeType == "OperatingSystem" ? FindingSeverity.Warning : FindingSeverity.Info)
            });
        }

        /// <summary>Entry count, orphaned entries and, when requested, autostart targets without a digital
        /// signature - reported informationally, since legitimate tools may be unsigned too.</summary>
        static IEnumerable<Finding> AutoStartFindings(List<AutoStartScanner.Entry> entries, bool checkSignatures)
        {
            // Always emitted, even for zero entries ("0 autostart entries found" with an empty
            // Detail). Only a count of exactly 1 uses the singular.
            yield return new Finding
            {
                Id = "security.autostart-count",
                Title = entries.Count + " autostart entr" + (entries.Count == 1 ? "y" : "ies") + " found",
                Detail = string.Join(", ", entries.GroupBy(e => e.Source).Select(g => g.Count() + " " + g.Key)),
                Severity = FindingSeverity.Info
            };

            var orphaned = entries.Where(AutoStartScanner.IsOrphaned).ToList();
            // At most ten entries are named. For example, 13 orphaned entries list ten names
            // followed by "; and 3 more".
            yield return orphaned.Count > 0
                ? new Finding { Id = "security.autostart-orphaned", Title = orphaned.Count + " autostart entr" + (orphaned.Count == 1 ? "y points" : "ies point") + " at a missing file", Detail = "The program was removed but the autostart entry was not: " + string.Join("; ", orphaned.Take(10).Select(e => e.Name + " (" + e.Source + ")")) + (orphaned.Count > 10 ? "; and " + (orphaned.Count - 10) + " more" : "") + ". \"Remove orphaned autostart entries\" below cleans these up - there is nothing left to run anyway.", Severity = FindingSeverity.Warning, RelatedFixActionIds = new[] { "security.autostart-cleaner" } }
                : new Finding { Id = "security.autostart-orphaned", Title = "No orphaned autostart entries", Severity = FindingSeverity.Ok };

            // Without the signature check nothing more is yielded.
            if (!checkSignatures) yield break;
            // Entries with no resolved path, or whose file is missing, are skipped, so orphaned
            // entries are not also reported as unsigned.
            var unsigned = entries.Where(e => e.ResolvedPath != null && File.Exists(e.ResolvedPath) && !Authenticode.IsSigned(e.ResolvedPath)).ToList();
            yield return unsigned.Count == 0
                ? new Finding { Id = "security.autostart-unsigned", Title = "Every autostart target is digitally signed", Severity = FindingSeverity.Ok }
                : new Finding { Id = "security.autostart-unsigned", Title = unsigned.Count + " autostart entr" + (unsigned.Count == 1 ? "y is" : "ies are") + " not digitally signed", Detail = "Not a verdict by itself - plenty of legitimate software (in-house tools, some open-source apps) ships unsigned. Worth a manual look at what each one is: " + string.Join("; ", unsigned.Take(10).Select(e => e.Name + " -> " + e.ResolvedPath)) + (unsigned.Count > 10 ? "; and " + (unsigned.Count - 10) + " more" : "") + ".", Severity = FindingSeverity.Info };
        }

        /// <summary>Current CPU/RAM use cross-referenced against the autostart entries' executable names. Processes
        /// at 10% CPU or 300 MB RAM and above that have no visible window are listed.</summary>
        static IEnumerable<Finding> HeavyProcessFindings(List<AutoStartScanner.Entry> entries)
        {
            // A set of executable base names, compared case-insensitively. A path ending in
            // "Foo.EXE" contributes "Foo", which matches a process row named "foo", and duplicate
            // names collapse into one.
            var autostartNames = new HashSet<string>(
                entries.Where(e => e.ResolvedPath != null).Select(e => Path.GetFileNameWithoutExtension(e.ResolvedPath)),
                StringComparer.OrdinalIgnoreCase);

            // Formatted process counters are named by process name without the ".exe" extension,
            // which is why base names are matched.
            var perf = QueryAll(@"root\CIMV2", "SELECT Name, IDProcess, PercentProcessorTime, WorkingSetPrivate FROM Win32_PerfFormattedData_PerfProc_Process");
            if (perf.Count == 0) yield break;   // WMI unavailable - nothing to report rather than a misleading result

            var heavy = new List<string>();
            foreach (var row in perf)
            {
                string name = Str(row, "Name") ?? "";
                // Skips the aggregate "_Total" and "Idle" rows and unnamed rows.
                if (name == "_Total" || name == "Idle" || name == "") continue;
                if (!autostartNames.Contains(name)) continue;
                uint? pid = U32(row, "IDProcess");
                // Missing counters read as 0, so a row without data never passes the threshold.
                uint cpu = U32(row, "PercentProcessorTime") ?? 0;
                ulong ram = U64(row, "WorkingSetPrivate") ?? 0;
                // A process is kept when either limit is reached. For example, 5% CPU with
                // 400,000,000 bytes of RAM is kept, but 9% with 299,999,999 bytes is skipped.
                if (cpu < 10 && ram < 300_000_000) continue;
                bool hasWindow = false;
                // If the process has exited or cannot be opened, the exception is swallowed and
                // hasWindow stays false, so the process is still listed. PID 0 is never looked up.
                if (pid is uint p && p > 0) { try { hasWindow = Process.GetProcessById((int)p).MainWindowHandle != IntPtr.Zero; } catch { } }
                if (!hasWindow)
                    heavy.Add(name + ".exe (" + cpu + "% CPU, " + (ram / 1048576) + " MB RAM)");
            }

            // Info at most. A process only reaches the list when it matches an autostart name,
            // passes a threshold and has no main window.
            yield return heavy.Count == 0
                ? new Finding { Id = "security.heavy-autostart", Title = "No autostart program is currently heavy on CPU or RAM", Severity = FindingSeverity.Ok }
                : new Finding { Id = "security.heavy-autostart", Title = heavy.Count + " program(s) that start with Windows are using significant CPU/RAM with no visible window", Detail = string.Join(", ", heavy) + ". Not necessarily a problem - some background services are meant to run this way - but worth knowing what is using the resources on every boot.", Severity = FindingSeverity.Info };
        }

        /// <summary>
        /// Every result is copied into the list before the searcher is disposed. Any failure while
        /// connecting or enumerating keeps whatever rows were already collected and ends the read
        /// early.
        /// </summary>
        static List<ManagementBaseObject> QueryAll(string scope, string wql)
        {
            var list = new List<ManagementBaseObject>();
            try { using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql))) foreach (ManagementBaseObject o in s.Get()) list.Add(o); }
            catch { }   // WMI unavailable: treat as "no data", the callers degrade their Findings accordingly
            return list;
        }
        /// <summary>
        /// Reading a property the object does not have throws, and this turns that into null.
        /// </summary>
        static object Get(ManagementBaseObject o, string name) { try { return o[name]; } catch { return null; } }
        /// <summary>
        /// Non-string values give null, and whitespace-only strings are trimmed to empty and also
        /// give null.
        /// </summary>
        static string Str(ManagementBaseObject o, string name) { string s = Get(o, name) as string; s = s?.Trim(); return string.IsNullOrEmpty(s) ? null : s; }
        /// <summary>
        /// Null stays null, but a value that cannot be converted, such as a negative number,
        /// throws. Inside a check that exception reaches RunAsync and produces a failed report.
        /// </summary>
        static uint? U32(ManagementBaseObject o, string name) { object v = Get(o, name); return v == null ? (uint?)null : Convert.ToUInt32(v); }
        /// <summary>
        /// Same conversion as U32 but to 64 bits. It is used for byte counts that can exceed the
        /// uint range.
        /// </summary>
        static ulong? U64(ManagementBaseObject o, string name) { object v = Get(o, name); return v == null ? (ulong?)null : Convert.ToUInt64(v); }
        /// <summary>
        /// Only an actual boxed bool is accepted. Strings such as "True" or numbers give null.
        /// </summary>
        static bool? Bool(ManagementBaseObject o, string name) { object v = Get(o, name); return v is bool b ? b : (bool?)null; }
    }
}
