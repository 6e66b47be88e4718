/*
 * Runs a fixed sequence of read-only memory checks and turns each result into Finding records
 * collected into one DiagnosticReport. RunAsync drives the pass: it reads the per-module WMI rows
 * once and hands that list to the module, slot and usage checks. It then lists paging files
 * through WMI and, for each drive letter, runs a temporary PowerShell script to learn the disk's
 * media type. Finally it queries the System event log through a single XPath helper, with a
 * look-back window chosen by the test depth. The WMI and event-log helpers swallow their own
 * errors and return empty lists, so a missing data source shows up as an "unknown" or "none found"
 * finding rather than an exception.
 */
using PCHealthLab.Core;
using PCHealthLab.Fixes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Read-only RAM and memory health checks. The module covers three areas:
    /// installed capacity and configuration (ECC, configured vs rated speed, channel layout and slots);
    /// memory usage, commit headroom, the paging file and whether it sits on an HDD;
    /// recent corrected-hardware-error and memory-pattern crash telemetry from the event log, plus Windows Memory Diagnostic results.
    /// </summary>
    public sealed class RamMemoryDiagnosticModule : IDiagnosticModule
    {
        /// <summary>
        /// Built as a full path under the system directory, so the launched executable is fixed
        /// here rather than found through a PATH search.
        /// </summary>
        private static readonly string PowerShellPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // Media type of the volume holding a paging file: Get-Volume -> Get-Partition -> Get-PhysicalDisk, matching the
        // physical disk's DeviceId to the partition's DiskNumber.
        private const string MediaTypeScript = @"
$ErrorActionPreference = 'Continue'
$vol = Get-Volume -DriveLetter '{0}' -ErrorAction SilentlyContinue
if ($vol) {{
    $part = $vol | Get-Partition -ErrorAction SilentlyContinue
    if ($part) {{
        $disk = Get-PhysicalDisk -ErrorAction SilentlyContinue | Where-Object {{ $_.DeviceId -eq $part.DiskNumber }}
        if ($disk) {{ Write-Output ('MEDIA ' + $disk.MediaType) }}
    }}
}}
";
        /// <summary>
        /// Matches the first "0x" followed by exactly eight hex digits. ReadMemoryBugChecks looks
        /// only at the first match, so whichever such token appears first in a WER message is the
        /// one compared against MemoryStopCodes.
        /// </summary>
        private static readonly Regex StopCodePattern = new Regex("0x[0-9A-Fa-f]{8}", RegexOptions.Compiled);

        // Bug check codes commonly associated with a memory fault. Used to separate a generic blue screen from one that is
        // worth pointing at the installed memory. 0x3B covers a wide range of driver faults as well - a weaker signal.
        private static readonly HashSet<string> MemoryStopCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "0x0000001A", // MEMORY_MANAGEMENT
            "0x0000004E", // PFN_LIST_CORRUPT
            "0x0000000A", // IRQL_NOT_LESS_OR_EQUAL
            "0x00000050", // PAGE_FAULT_IN_NONPAGED_AREA
            "0x0000003B", // SYSTEM_SERVICE_EXCEPTION
        };

        /// <summary>
        /// Copied into ModuleId on every report this module returns, whether it succeeds or fails.
        /// </summary>
        public string Id { get { return "ram-memory"; } }
        public string Name { get { return "RAM & Memory"; } }

        /// <summary>
        /// Findings accumulate in one list across the steps, in a fixed order. If any step throws
        /// anything other than OperationCanceledException, the report still carries the findings
        /// gathered before the throw, with Success false. The token is passed only to the
        /// paging-file step, so cancellation is observed there and nowhere else.
        /// </summary>
        public async Task<DiagnosticReport> RunAsync(
            TestDepth depth,
            IProgress<string> progress,
            IProgress<MetricSample> metrics,
            CancellationToken cancellationToken)
        {
            // Local time, matching the DateTime.Now used for Finished in both return paths.
            var started = DateTime.Now;
            var findings = new List<Finding>();
            try
            {
                progress.Report("Reading installed memory modules...");
                // Read once and shared. ModuleFindings uses the whole list, SlotFindings only its
                // count, and UsageFindings the summed capacity.
                var modules = ReadModules();
                findings.AddRange(ModuleFindings(modules));
                // The finding methods are iterators, so their WMI queries and checks actually run
                // while AddRange enumerates them. Any exception from inside them therefore
                // surfaces here, within the try.
                findings.AddRange(SlotFindings(modules.Count));

                progress.Report("Checking memory usage and the paging file...");
                findings.AddRange(UsageFindings(modules));
                // After ConfigureAwait(false) the rest of the method may continue on a thread-pool
                // thread. The later progress reports still go through the caller's IProgress.
                findings.AddRange(await PageFileFindingsAsync(progress, cancellationToken).ConfigureAwait(false));

                progress.Report("Scanning the event log for memory-related errors...");
                // TestDepth.Long looks back 30 days and every other depth looks back 7. The
                // Windows Memory Diagnostic lookup below ignores this value and uses its own
                // 180-day window.
                TimeSpan window = depth == TestDepth.Long ? TimeSpan.FromDays(30) : TimeSpan.FromDays(7);
                findings.AddRange(ReadCorrectedErrors(window));
                findings.AddRange(ReadMemoryBugChecks(window));
                findings.AddRange(ReadDiagnosticToolResults());

                return new DiagnosticReport
                {
                    ModuleId = Id,
                    ModuleName = Name,
                    Started = started,
                    Finished = DateTime.Now,
                    Findings = findings,
                    Success = true,
                };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller sees the cancellation itself rather than a failed report.
                throw;
            }
            catch (Exception ex)
            {
                // Keeps the partial findings and exposes the exception message as the report's
                // Error.
                return new DiagnosticReport
                {
                    ModuleId = Id,
                    ModuleName = Name,
                    Started = started,
                    Finished = DateTime.Now,
                    Findings = findings,
                    Success = false,
                    Error = ex.Message,
                };
            }
        }

        /// <summary>
        /// A mutable holder for one Win32_PhysicalMemory row. A null field means the property was
        /// missing or blank.
        /// </summary>
        private sealed class ModuleInfo
        {
            /// <summary>
            /// ReadModules always overwrites this default, falling back to the same "?".
            /// </summary>
            public string Slot = "?";
            public string Manufacturer;
            public string PartNumber;
            /// <summary>
            /// Set to 0 when Capacity is missing. Such a module still counts toward the module
            /// count and the symmetry check, but adds nothing to any GB total.
            /// </summary>
            public ulong CapacityBytes;
            public uint? RatedSpeedMHz;
            public uint? ConfiguredSpeedMHz;
            public string MemoryType;
        }

        /// <summary>
        /// Returns an empty list when the WMI query fails, because QueryAll swallows errors;
        /// ModuleFindings treats an empty list as "could not read".
        /// </summary>
        private static List<ModuleInfo> ReadModules()
        {
            var modules = new List<ModuleInfo>();
            foreach (var mem in QueryAll(@"root\CIMV2",
                "SELECT BankLabel, DeviceLocator, Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory"))
            {
                // Slot prefers DeviceLocator, then BankLabel, then "?". Str turns blank or
                // whitespace values into null, so the ?? chain skips empty strings as well as
                // missing properties.
                modules.Add(new ModuleInfo
                {
                    Slot = Str(mem, "DeviceLocator") ?? Str(mem, "BankLabel") ?? "?",
                    Manufacturer = Str(mem, "Manufacturer"),
                    PartNumber = Str(mem, "PartNumber"),
                    CapacityBytes = U64(mem, "Capacity") ?? 0UL,
                    RatedSpeedMHz = U32(mem, "Speed"),
                    ConfiguredSpeedMHz = U32(mem, "ConfiguredClockSpeed"),
                    // SMBIOSMemoryType is the more precise of the two (covers DDR5, which Win32_PhysicalMemory's MemoryType
                    // enum predates - it maxes out at 24 = 'DDR3'); MemoryType is the fallback for older/virtual modules where the
                    // SMBIOS field reads 0 ('Unknown') but the WMI enum still resolves to a sensible name.
                    MemoryType = TypeName(U32(mem, "SMBIOSMemoryType")) ?? TypeName(U32(mem, "MemoryType")),
                });
            }
            return modules;
        }

        /// <summary>
        /// Unmapped codes, including 0, return null, which is what lets the caller fall back to the
        /// second property. For example, SMBIOSMemoryType 34 gives "DDR5". SMBIOSMemoryType 0 with
        /// MemoryType 24 gives "DDR3". If both are unmapped, the result is null and the inventory
        /// shows "?".
        /// </summary>
        private static string TypeName(uint? code)
        {
            switch (code)
            {
                // SMBIOS type 17's own MemoryType value (20 onwards) - more precise than the Win32_PhysicalMemory WMI enum.
                case 20: return "DDR";
                case 21: return "DDR2";
                case 22: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 34: return "DDR5";
                default: return null;
            }
        }

        /// <summary>
        /// Yields the inventory first, then at most one speed finding, then exactly one channel
        /// finding. An empty module list yields only the single "could not read" finding.
        /// </summary>
        private static IEnumerable<Finding> ModuleFindings(List<ModuleInfo> modules)
        {
            if (modules.Count == 0)
            {
                yield return new Finding
                {
                    Id = "ram.modules",
                    Title = "Could not read installed memory modules",
                    Detail = "Win32_PhysicalMemory returned nothing - some virtual machines and a few OEM BIOSes do not publish per-module SMBIOS data.",
                    Severity = FindingSeverity.Info,
                };
                yield break;
            }
            {
                // Enumerable.Sum has no ulong overload, hence the cast to long. For example, two
                // modules of 8589934592 bytes each sum to 17179869184, divided by 1073741824 gives
                // 16, printed as "16".
                double total = modules.Sum(m => (long)m.CapacityBytes) / (1024.0 * 1024 * 1024);
                // Entries are ordered by slot label. Each entry reads like "16 GB DDR4 @ 3200 MHz
                // (DIMM 0)". The speed part is dropped when the configured speed is null or 0, and
                // the manufacturer is appended only when known.
                string inventory = string.Join(", ", modules.OrderBy(m => m.Slot).Select(m =>
                    (m.CapacityBytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB " + (m.MemoryType ?? "?")
                    + (m.ConfiguredSpeedMHz.GetValueOrDefault() > 0 ? " @ " + m.ConfiguredSpeedMHz + " MHz" : "")
                    + " (" + m.Slot + (m.Manufacturer != null ? ", " + m.Manufacturer : "") + ")"));
                yield return new Finding
                {
                    Id = "ram.modules",
                    Title = modules.Count + " module(s) installed, " + total.ToString("0.#") + " GB total",
                    Detail = inventory,
                    Severity = FindingSeverity.Info,
                };
            }

            // Lifted nullable comparisons are false whenever either speed is null, so such modules
            // never count as under-speed. A module is flagged only when it runs more than 10%
            // below its rating: rated 3200 gives a threshold of 2880, so 2666 is flagged and 3000
            // is not.
            var underSpeed = modules.Where(m => m.RatedSpeedMHz > 0 && m.ConfiguredSpeedMHz > 0 && m.ConfiguredSpeedMHz < m.RatedSpeedMHz * 0.9).ToList();
            if (underSpeed.Count > 0)
            {
                // The module with the lowest configured speed supplies the numbers in the title.
                ModuleInfo worst = underSpeed.OrderBy(m => m.ConfiguredSpeedMHz).First();
                yield return new Finding
                {
                    Id = "ram.speed",
                    Title = "Memory running below rated speed (" + worst.ConfiguredSpeedMHz + " of " + worst.RatedSpeedMHz + " MHz rated)",
                    Detail = "The module(s) report a higher rated speed than they are currently clocked at. This is normal at the JEDEC default until an XMP (Intel) or EXPO (AMD) profile is enabled in the BIOS/UEFI - without it the platform runs safe stock timings well below what the memory can do.",
                    Severity = FindingSeverity.Info,
                };
            }
            else if (modules.Any(m => m.RatedSpeedMHz != null && m.RatedSpeedMHz != 0))
            {
                // Reached when no module is more than 10% under its rating, so a module slightly
                // below rated speed also lands here. If no module reports a nonzero rated speed,
                // no speed finding is produced at all.
                yield return new Finding
                {
                    Id = "ram.speed",
                    Title = "Memory running at its rated speed",
                    Detail = "Configured clock speed matches (or exceeds) the rated speed reported by the module(s).",
                    Severity = FindingSeverity.Ok,
                };
            }

            // "Consistent with" rather than a bare "populated correctly" claim - matching capacity looks like a sensible config
            // without actually verifying the memory controller is interleaving across channels.
            if (modules.Count == 1)
            {
                // Exactly one module always yields this Warning, whatever its size or speed.
                yield return new Finding
                {
                    Id = "ram.channel",
                    Title = "Single memory module installed - running single-channel",
                    Detail = "With one module the platform cannot interleave across channels, which typically costs a large share of peak memory bandwidth on a dual-channel board. Adding a second matched module (same capacity, speed and ideally the same kit) would enable dual-channel mode.",
                    Severity = FindingSeverity.Warning,
                };
            }
            else
            {
                // Requires an even count and a single distinct capacity. 4 × 8 GB passes, while 3
                // × 8 GB fails on the odd count and 8 + 16 GB fails on capacity. A module with
                // unreadable capacity (0) counts as its own distinct value.
                bool symmetric = (modules.Count % 2 == 0) && modules.Select(m => m.CapacityBytes).Distinct().Count() == 1;
                if (!symmetric)
                {
                    yield return new Finding
                    {
                        Id = "ram.channel",
                        Title = "Asymmetric memory configuration (" + string.Join("+", modules.OrderBy(m => m.Slot).Select(m => (m.CapacityBytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB")) + ")",
                        Detail = "An odd module count or mismatched capacities can prevent the memory controller from running every channel in full interleaved mode, which costs bandwidth even though all the capacity is still usable.",
                        Severity = FindingSeverity.Warning,
                    };
                }
                else
                {
                    // Two or more identical modules in an even count yield Ok.
                    yield return new Finding
                    {
                        Id = "ram.channel",
                        Title = modules.Count + " identical modules - consistent with full multi-channel operation",
                        Detail = "Equal count and equal capacity across modules is what multi-channel mode needs; this does not by itself confirm the board is actually interleaving them.",
                        Severity = FindingSeverity.Ok,
                    };
                }
            }
        }

        /// <summary>
        /// Only the first Win32_PhysicalMemoryArray row is examined, because the yield break at the
        /// end of the loop body stops after it. If the query returns nothing, the method yields
        /// nothing.
        /// </summary>
        private static IEnumerable<Finding> SlotFindings(int used)
        {
            foreach (var array in QueryAll(@"root\CIMV2",
                "SELECT MemoryDevices, MaxCapacity, MaxCapacityEx, MemoryErrorCorrection FROM Win32_PhysicalMemoryArray"))
            {
                // A null or zero slot count skips the slot finding, but the ECC check below still
                // runs for the same row.
                uint? slots = U32(array, "MemoryDevices");
                if (slots != null && slots != 0)
                {
                    // A missing or zero value falls back to MaxCapacity. If both are absent, no
                    // maximum is shown.
                    ulong? maxEx = U64(array, "MaxCapacityEx");
                    // Fall back to the older KB-based MaxCapacity when MaxCapacityEx is missing or zero.
                    if (maxEx == null || maxEx.GetValueOrDefault() == 0)
                    {
                        uint? maxKb = U32(array, "MaxCapacity");
                        maxEx = maxKb != null ? (ulong?)maxKb.Value : null;
                    }
                    // The value is treated as kilobytes, so dividing by 1024 × 1024 gives GB. For
                    // example, 67108864 becomes "64".
                    string maxNote = (maxEx != null && maxEx > 0) ? ", board maximum " + (maxEx.Value / (1024.0 * 1024)).ToString("0.#") + " GB" : "";
                    // Free slots are the reported slot count minus the number of rows ReadModules
                    // returned.
                    yield return new Finding
                    {
                        Id = "ram.slots",
                        Title = used + " of " + slots.Value + " memory slot(s) used",
                        Detail = (slots.Value - used) + " free slot(s) for future upgrades" + maxNote + ".",
                        Severity = FindingSeverity.Info,
                    };
                }
                uint? ecc = U32(array, "MemoryErrorCorrection");
                if (ecc != null)
                {
                    // Value 3 yields "No ECC memory" and values 5, 6 and 7 yield "ECC active". Any
                    // other value, or a null one, yields no ECC finding.
                    switch (ecc.Value)
                    {
                        case 3:
                            yield return new Finding { Id = "ram.ecc", Title = "No ECC memory", Severity = FindingSeverity.Info,
                                Detail = "Standard on consumer platforms - a single-bit memory error would go uncorrected and undetected rather than being fixed transparently." };
                            break;
                        case 5: case 6: case 7:
                            yield return new Finding { Id = "ram.ecc", Title = "ECC memory active", Severity = FindingSeverity.Info,
                                Detail = "The platform can correct single-bit errors automatically; repeated corrections still show up as WHEA-Logger events - see the event log findings below." };
                            break;
                    }
                }
                yield break;
            }
        }

        /// <summary>
        /// When the API call fails, yields only a single failure finding. Otherwise it yields the
        /// usage finding, then optionally a reserved-memory finding and a commit-charge finding.
        /// </summary>
        private static IEnumerable<Finding> UsageFindings(List<ModuleInfo> modules)
        {
            // The Win32 call requires dwLength to hold the structure's size before the call.
            MEMORYSTATUSEX status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (!GlobalMemoryStatusEx(ref status))
            {
                // LastError is evaluated right after the failed call, while the thread's
                // last-error code still belongs to it.
                yield return new Finding { Id = "ram.usage", Title = "Could not read current memory usage", Severity = FindingSeverity.Info, Detail = "GlobalMemoryStatusEx failed - " + LastError() };
                yield break;
            }
            double totalGb = status.ullTotalPhys / (1024.0 * 1024 * 1024);
            double availGb = status.ullAvailPhys / (1024.0 * 1024 * 1024);
            // dwMemoryLoad is the percentage the OS reports, not recomputed here. The GB figures
            // are used-of-total, derived from TotalPhys minus AvailPhys.
            yield return new Finding
            {
                Id = "ram.usage",
                Title = "Physical memory in use: " + status.dwMemoryLoad + " % (" + (totalGb - availGb).ToString("0.#") + " of " + totalGb.ToString("0.#") + " GB)",
                Detail = "Snapshot at the moment ANALYZE ran - normal to swing widely with what is currently open.",
                Severity = FindingSeverity.Info,
            };

            // Hardware or firmware reserving RAM the OS never sees (integrated GPU aperture, BIOS memory remapping) shows up as
            // installed capacity that exceeds Windows' own TotalPhys figure.
            var installedWmi = modules.Sum(m => (long)m.CapacityBytes);
            // Both figures must be nonzero and the WMI total must exceed TotalPhys; otherwise
            // nothing is reported. For example, 16 GiB installed against 15.8 GiB visible leaves
            // about 205 MB, which falls in the Info band as "0.2 GB". A gap under 128 MB yields no
            // finding.
            if (installedWmi > 0 && status.ullTotalPhys > 0 && (ulong)installedWmi > status.ullTotalPhys)
            {
                // Safe from underflow because the condition above guarantees installedWmi is
                // greater than TotalPhys.
                ulong gap = (ulong)installedWmi - status.ullTotalPhys;
                double gapGb = gap / (1024.0 * 1024 * 1024);
                if (gap >= 1024UL * 1024 * 1024) // >= 1 GB - usually firmware or a remapping/aperture setting, worth investigating
                {
                    yield return new Finding
                    {
                        Id = "ram.reserved",
                        Title = gapGb.ToString("0.#") + " GB installed but not visible to Windows",
                        Detail = "Installed capacity from the memory modules exceeds what Windows reports as total physical memory by this much. Usually a BIOS memory-remapping setting, a large integrated-GPU aperture, or (on some laptops) a bad or misseated module the firmware disabled. Worth checking the BIOS/UEFI memory settings.",
                        Severity = FindingSeverity.Warning,
                    };
                }
                else if (gap >= 128UL * 1024 * 1024) // 128 MB-1 GB - small, still notable as something outside Windows' visibility
                {
                    yield return new Finding
                    {
                        Id = "ram.reserved",
                        Title = gapGb.ToString("0.#") + " GB reserved by hardware/firmware",
                        Detail = "A modest reservation like this is normal - typically the integrated GPU aperture or firmware-reserved regions.",
                        Severity = FindingSeverity.Info,
                    };
                }
            }

            // ullTotalPageFile is the current commit limit. A zero value skips the commit finding,
            // which also avoids dividing by zero below.
            if (status.ullTotalPageFile > 0)
            {
                // Example: a 32 GB limit with 6 GB available leaves 26 GB committed, which is
                // 81.25 %. That prints as "81 %" and falls in the Info band (75 to under 90). A
                // value of 90 or more is a Warning, and anything below 75 is Ok.
                ulong committed = status.ullTotalPageFile - status.ullAvailPageFile;
                double commitPct = 100.0 * committed / status.ullTotalPageFile;
                yield return new Finding
                {
                    Id = "ram.commit",
                    Title = "Commit charge: " + commitPct.ToString("0") + " % of the current limit (" + (committed / (1024.0 * 1024 * 1024)).ToString("0.#") + " of " + (status.ullTotalPageFile / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB)",
                    Detail = commitPct >= 90
                        ? "Close to the commit limit (physical RAM plus paging file) - new allocations may force the paging file to grow, which can stall, or fail outright if it cannot grow further."
                        : "The commit limit is physical RAM plus every paging file combined - comfortable headroom here.",
                    Severity = commitPct >= 90 ? FindingSeverity.Warning : commitPct >= 75 ? FindingSeverity.Info : FindingSeverity.Ok,
                };
            }
        }

        /// <summary>
        /// Builds a list eagerly, since an async method cannot be an iterator. Each paging file
        /// gets one size finding, plus an HDD finding when its drive reports HDD media. Drives are
        /// probed one after another, each with its own PowerShell run.
        /// </summary>
        private static async Task<IEnumerable<Finding>> PageFileFindingsAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            var findings = new List<Finding>();
            var pagefiles = QueryAll(@"root\CIMV2", "SELECT Name, CurrentUsage, AllocatedBaseSize FROM Win32_PageFileUsage");
            // Read from the first Win32_ComputerSystem row only. A missing or non-bool value, or
            // an empty result, gives false, so every file is then reported as manually sized.
            bool autoManaged = QueryAll(@"root\CIMV2", "SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem")
                .Select(o => Get(o, "AutomaticManagedPagefile") is bool v ? v : false).DefaultIfEmpty(false).First();

            // An empty list also results when the Win32_PageFileUsage query itself fails, because
            // QueryAll returns an empty list on error.
            if (pagefiles.Count == 0)
            {
                findings.Add(new Finding
                {
                    Id = "ram.pagefile",
                    Title = "No paging file configured",
                    Detail = "With paging disabled Windows cannot write a crash dump after a system fault, and commit charge is capped at installed RAM with no overflow. Use \"Reset paging file to system-managed\" below to restore the standard, safe configuration.",
                    Severity = FindingSeverity.Warning,
                    RelatedFixActionIds = new[] { "memory.pagefile-reset" },
                });
                return findings;
            }

            foreach (var pf in pagefiles)
            {
                string name = Str(pf, "Name") ?? "?";
                uint? allocated = U32(pf, "AllocatedBaseSize");
                // The Id embeds the full file name so several paging files get distinct ids. The
                // reset action is attached only when the file is not system-managed.
                findings.Add(new Finding
                {
                    Id = "ram.pagefile." + name,
                    Title = "Paging file " + name + ": " + allocated.GetValueOrDefault() + " MB" + (autoManaged ? " (system-managed)" : " (manually sized)"),
                    Detail = autoManaged
                        ? "Windows sizes and locates this automatically - the standard, recommended setting."
                        : "A manually fixed size is not wrong, but it stops Windows from growing the file under memory pressure. \"Reset paging file to system-managed\" below returns it to automatic.",
                    Severity = FindingSeverity.Info,
                    RelatedFixActionIds = autoManaged ? new string[0] : new[] { "memory.pagefile-reset" },
                });

                // The name is a path such as "C:\pagefile.sys", whose first character is the drive
                // letter. A "?" or empty name skips the media check.
                char driveLetter = name.Length > 0 ? name[0] : '\0';
                if (char.IsLetter(driveLetter))
                {
                    string mediaType = await ReadDriveMediaTypeAsync(driveLetter, progress, cancellationToken).ConfigureAwait(false);
                    // Only an "HDD" answer (any case) adds a finding. SSD, any other value, or
                    // null adds nothing.
                    if (string.Equals(mediaType, "HDD", StringComparison.OrdinalIgnoreCase))
                    {
                        findings.Add(new Finding
                        {
                            Id = "ram.pagefile-media." + name,
                            Title = "Paging file " + name + " sits on a spinning disk",
                            Detail = "Paging latency is far higher on an HDD than an SSD. If this machine also has an SSD, moving the paging file there (System Properties > Advanced > Performance Settings > Advanced > Virtual memory) would help under memory pressure.",
                            Severity = FindingSeverity.Info,
                        });
                    }
                }
            }
            return findings;
        }

        /// <summary>
        /// Writes the formatted script to a uniquely named temp file, runs it with PowerShell, and
        /// returns the text after "MEDIA " from the first matching output line. Any failure other
        /// than cancellation returns null, and the temp file is removed in every case.
        /// </summary>
        private static async Task<string> ReadDriveMediaTypeAsync(char driveLetter, IProgress<string> progress, CancellationToken cancellationToken)
        {
            string scriptPath = Path.Combine(Path.GetTempPath(), "pchealthlab_pfmedia_" + Guid.NewGuid().ToString("N") + ".ps1");
            var log = new List<string>();
            try
            {
                File.WriteAllText(scriptPath, string.Format(MediaTypeScript, driveLetter));
                string psArgs = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
                // Progress events from the runner are discarded. The log list is searched
                // afterwards for the MEDIA line.
                await ProcessRunner.RunAsync(
                    PowerShellPath, psArgs,
                    new Progress<FixProgressEvent>(_ => { }),
                    log, _ => null, cancellationToken).ConfigureAwait(false);
                // For example, the line "MEDIA SSD" yields "SSD". If no line starts with "MEDIA ",
                // the result is null.
                string found = log.FirstOrDefault(l => l.StartsWith("MEDIA ", StringComparison.Ordinal));
                return found == null ? null : found.Substring("MEDIA ".Length).Trim();
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            finally
            {
                // A failed delete is ignored so it cannot replace the method's result.
                try { File.Delete(scriptPath); } catch { }
            }
        }

        // Most recent corrected hardware errors, usually memory (via ECC) or CPU cache - counted over a representative window
        // rather than "ever", since a single corrected error months ago and a dozen this week are very different signals.
        private static IEnumerable<Finding> ReadCorrectedErrors(TimeSpan window)
        {
            // QueryEvents reads newest first, so hits[0] is the most recent event. A failed log
            // query returns an empty list and is reported as "no corrected errors".
            var hits = QueryEvents("System", "Microsoft-Windows-WHEA-Logger", new[] { 17 }, window);
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "ram.corrected-errors",
                    Title = "No corrected hardware errors in the last " + (int)window.TotalDays + " day(s)",
                    Detail = "WHEA-Logger 17 fires whenever the hardware itself corrects an error, usually via ECC - none in this window.",
                    Severity = FindingSeverity.Ok,
                };
                yield break;
            }
            // Ten or more events in the window are Critical and fewer are a Warning; for example,
            // 3 events in 7 days give a Warning.
            yield return new Finding
            {
                Id = "ram.corrected-errors",
                Title = hits.Count + " corrected hardware error(s) in the last " + (int)window.TotalDays + " day(s), latest " + hits[0].When.ToString("g"),
                Detail = "Usually memory or CPU cache, occasionally a PCIe link - the hardware corrected it so nothing crashed, but a rising count is a classic early warning a module is starting to fail.",
                Severity = hits.Count >= 10 ? FindingSeverity.Critical : FindingSeverity.Warning,
            };
        }

        /// <summary>
        /// Keeps WER 1001 events whose first eight-digit hex token is in MemoryStopCodes, compared
        /// case-insensitively, so "0x0000001a" matches. Events with a null message or a stop code
        /// outside the set, such as 0x00000133, are dropped.
        /// </summary>
        private static IEnumerable<Finding> ReadMemoryBugChecks(TimeSpan window)
        {
            var hits = QueryEvents("System", "Microsoft-Windows-WER-SystemErrorReporting", new[] { 1001 }, window)
                .Where(h => h.Message != null && MemoryStopCodes.Contains(StopCodePattern.Match(h.Message).Value))
                .ToList();
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "ram.bugcheck-memory",
                    Title = "No memory-pattern blue screens in the last " + (int)window.TotalDays + " day(s)",
                    Detail = "No stop code classically associated with a memory fault (0x1A, 0x4E, 0xA, 0x50, 0x3B) in this window.",
                    Severity = FindingSeverity.Ok,
                };
                yield break;
            }
            // Only the newest hit's code is shown, even when older hits carry different codes from
            // the set.
            string code = StopCodePattern.Match(hits[0].Message).Value;
            yield return new Finding
            {
                Id = "ram.bugcheck-memory",
                Title = hits.Count + " blue screen(s) with a memory-pattern stop code (" + code + ") in the last " + (int)window.TotalDays + " day(s), latest " + hits[0].When.ToString("g"),
                Detail = "Cross-check the System Integrity module's blue-screen finding for the same events. Worth running the Windows Memory Diagnostic below if it repeats.",
                Severity = FindingSeverity.Warning,
            };
        }

        // Windows Memory Diagnostic results from the last 180 days - 1201 = no errors found, 1202 = hardware errors found.
        // This is the diagnostic tool's own verdict on the modules, independent of the corrected-error counts above.
        private static IEnumerable<Finding> ReadDiagnosticToolResults()
        {
            // The window is fixed here and does not follow the test depth.
            var hits = QueryEvents("System", "Microsoft-Windows-MemoryDiagnostics-Results", new[] { 1201, 1202 }, TimeSpan.FromDays(180));
            if (hits.Count == 0)
            {
                yield return new Finding
                {
                    Id = "ram.diagnostic-tool",
                    Title = "Windows Memory Diagnostic has not been run recently",
                    Detail = "It runs outside Windows at the next restart and reaches memory the OS itself is using, which this module's read-only checks cannot. \"Open Windows Memory Diagnostic\" below schedules it.",
                    Severity = FindingSeverity.Info,
                    RelatedFixActionIds = new[] { "memory.schedule-mdsched" },
                };
                yield break;
            }

            // The verdict comes from the newest event alone. An older 1202 followed by a newer
            // 1201 reads as a clean pass.
            var latest = hits[0];
            bool failed = latest.EventId == 1202;
            yield return new Finding
            {
                Id = "ram.diagnostic-tool",
                Title = failed
                    ? "Windows Memory Diagnostic found a hardware error on " + latest.When.ToString("g")
                    : "Windows Memory Diagnostic found no errors on " + latest.When.ToString("g"),
                Detail = failed
                    ? "The offline test reported an actual memory fault, not just a suspicion - this is strong evidence a module needs to be reseated or replaced. " + Excerpt(latest.Message, 220)
                    : "Most recent offline test result - a clean pass does not rule out an intermittent fault, but it is a good sign.",
                Severity = failed ? FindingSeverity.Critical : FindingSeverity.Ok,
            };
        }

        /// <summary>
        /// One event-log record reduced to what the finding methods use.
        /// </summary>
        private sealed class LogHit
        {
            /// <summary>
            /// Local time, or DateTime.Now when the record has no timestamp.
            /// </summary>
            public DateTime When;
            public int EventId;
            /// <summary>
            /// Null when the description could not be formatted.
            /// </summary>
            public string Message;
        }

        /// <summary>
        /// Builds an XPath filter on provider, event ids and an optional start time, and reads
        /// matches newest first. Any error ends the read and returns whatever was collected so far,
        /// possibly nothing.
        /// </summary>
        private static List<LogHit> QueryEvents(string logName, string providerName, int[] eventIds, TimeSpan? window)
        {
            var hits = new List<LogHit>();
            try
            {
                // The window start is expressed in UTC in round-trip "o" format, which is the form
                // SystemTime comparisons take. A null window adds no time clause.
                string windowClause = window.HasValue
                    ? " and TimeCreated[@SystemTime>='" + (DateTime.UtcNow - window.Value).ToString("o") + "']"
                    : "";
                // For example, ids 1201 and 1202 give "EventID=1201 or EventID=1202", wrapped in
                // parentheses below so the "and" clauses bind correctly.
                string idClause = string.Join(" or ", eventIds.Select(id => "EventID=" + id));
                string xPath = "*[System[Provider[@Name='" + providerName + "'] and (" + idClause + ")" + windowClause + "]]";
                var query = new EventLogQuery(logName, PathType.LogName, xPath) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    EventRecord rec;
                    while ((rec = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed after its fields are copied out.
                        using (rec)
                        {
                            string message = null;
                            // A formatting failure leaves Message null. ReadMemoryBugChecks then
                            // drops the event, and Excerpt renders it as an empty string.
                            try { message = rec.FormatDescription(); } catch { }
                            hits.Add(new LogHit { When = rec.TimeCreated.HasValue ? rec.TimeCreated.Value.ToLocalTime() : DateTime.Now, EventId = rec.Id, Message = message });
                        }
                    }
                }
            }
            catch { }
            return hits;
        }

        /// <summary>
        /// Collapses every whitespace run, newlines included, into one space and cuts at maxLen,
        /// appending "...". A 300-character message becomes 220 characters plus "...". Null or
        /// whitespace input gives "".
        /// </summary>
        private static string Excerpt(string message, int maxLen = 220)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            string flat = Regex.Replace(message.Trim(), @"\s+", " ");
            return flat.Length <= maxLen ? flat : flat.Substring(0, maxLen) + "...";
        }

        // ---- WMI helpers ----
        private static List<ManagementBaseObject> QueryAll(string scope, string wql)
        {
            // Runs the WQL query in the given namespace and copies every result into a list. Any
            // exception returns what was gathered so far, often nothing, and callers read an empty
            // list as "no data".
            var results = new List<ManagementBaseObject>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql)))
                    foreach (var obj in searcher.Get()) results.Add(obj);
            }
            catch { }
            return results;
        }
        /// <summary>
        /// A property that is absent from the query makes the indexer throw, which becomes null
        /// here.
        /// </summary>
        private static object Get(ManagementBaseObject o, string name) { try { return o[name]; } catch { return null; } }
        /// <summary>
        /// Non-string values, empty strings and whitespace-only strings all come back as null;
        /// other strings come back trimmed.
        /// </summary>
        private static string Str(ManagementBaseObject o, string name) { var v = Get(o, name) as string; v = v?.Trim(); return string.IsNullOrEmpty(v) ? null : v; }
        /// <summary>
        /// Convert accepts other numeric widths, but a value out of range for uint throws. That
        /// exception is not caught here and ends up in RunAsync's catch.
        /// </summary>
        private static uint? U32(ManagementBaseObject o, string name) { var v = Get(o, name); return v == null ? (uint?)null : Convert.ToUInt32(v); }
        /// <summary>
        /// Same pattern as U32, for 64-bit values such as Capacity.
        /// </summary>
        private static ulong? U64(ManagementBaseObject o, string name) { var v = Get(o, name); return v == null ? (ulong?)null : Convert.ToUInt64(v); }

        /// <summary>
        /// SetLastError = true is what lets LastError read the failure code after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        /// <summary>
        /// Sequential layout keeps the field order identical to the native structure the API fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Must equal the marshaled size of this struct; UsageFindings sets it before the call.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            /// <summary>
            /// Holds the commit limit, not the size of the paging file; UsageFindings uses it that
            /// way.
            /// </summary>
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Converts the calling thread's last Win32 error into the system's message text.
        /// </summary>
        private static string LastError()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
