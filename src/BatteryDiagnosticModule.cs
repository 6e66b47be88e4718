/*
 * Runs the battery checks on a worker thread and turns what it reads into a report. Every battery
 * is first read through BatteryReader, and WmiFallback is tried only when that returns none. Both
 * readers write into one shared notes list, which is relayed to progress afterwards. Each battery
 * then yields its own findings, and Long depth adds a two-minute power-draw sample of the first
 * battery. The report is always marked successful: a machine with no battery gets an Info finding
 * rather than a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PCHealthLab.Core;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Reads each battery registered with Windows: how full it is, how healthy it is, how hot it
    /// is, and how many charge cycles it has been through. Uses the battery class driver directly,
    /// with WMI only as a fallback when the driver reports no battery.
    /// </summary>
    public sealed class BatteryDiagnosticModule : IDiagnosticModule
    {
        public string Id => "battery";
        public string Name => "Battery & Power";

        public Task<DiagnosticReport> RunAsync(TestDepth depth, IProgress<string> progress,
            IProgress<MetricSample> metrics, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only stops the work from starting. Once running,
            // cancellation is checked only inside the sampling loop, where it throws
            // OperationCanceledException.
            return Task.Run(() => Run(depth, progress, cancellationToken), cancellationToken);
        }

        private DiagnosticReport Run(TestDepth depth, IProgress<string> progress, CancellationToken cancellationToken)
        {
            var started = DateTime.Now;
            var notes = new List<string>();

            progress.Report("Reading battery through the class driver...");
            // The same notes list goes to both readers, so messages from the driver attempt and
            // the WMI attempt are reported together below.
            var batteries = BatteryReader.ReadAll(notes);

            if (batteries.Count == 0)
            {
                progress.Report("No answer from the class driver, trying WMI...");
                batteries = WmiFallback.ReadAll(notes);
            }

            foreach (var note in notes) progress.Report(note);

            var findings = new List<Finding>();

            if (batteries.Count == 0)
            {
                // The power status only chooses the wording of the finding. When NoBattery is
                // true, the machine is described as a desktop; otherwise no source reported a
                // battery at all.
                var status = BatteryReader.ReadPowerStatus();
                findings.Add(new Finding
                {
                    Id = "battery.none",
                    Title = "No battery detected",
                    Detail = status.NoBattery
                        ? "Windows reports this machine has no battery - normal for a desktop."
                        : "Nothing answered on the battery interface, and Windows does not report one either.",
                    Severity = FindingSeverity.Info
                });
            }
            else
            {
                foreach (var battery in batteries)
                {
                    progress.Report($"Battery {battery.Index + 1}: {battery.Title}");
                    findings.AddRange(FindingsFor(battery));
                }

                // Only batteries[0] is sampled. This adds roughly two minutes to a Long run.
                if (depth == TestDepth.Long)
                    findings.Add(SamplePowerDraw(batteries[0], progress, cancellationToken));
            }

            return new DiagnosticReport
            {
                ModuleId = Id,
                ModuleName = Name,
                Started = started,
                Finished = DateTime.Now,
                Findings = findings,
                Success = true
            };
        }

        /// <summary>
        /// A snapshot only shows what the battery is doing at that exact moment, so the power draw
        /// is sampled every few seconds for two minutes and reported as an average and a peak.
        /// </summary>
        private static Finding SamplePowerDraw(BatteryInfo first, IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            var window = TimeSpan.FromMinutes(2);
            var interval = TimeSpan.FromSeconds(5);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var watts = new List<double>();
            var notes = new List<string>();

            progress.Report($"Sampling power draw for {(int)window.TotalSeconds} s...");

            // The sleep comes before each read, so the first sample lands at about 5 s. Iterations
            // start near 0, 5 and so on up to 115 s, which gives about 24 samples.
            while (watch.Elapsed < window)
            {
                // Cancellation is checked once per pass, before the sleep. A request can therefore
                // take up to one interval plus one read to take effect.
                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(interval);

                // Each pass re-reads every battery and falls back to WMI per sample. Notes
                // collected here are never reported.
                var current = BatteryReader.ReadAll(notes);
                if (current.Count == 0) current = WmiFallback.ReadAll(notes);

                // The battery is matched by Index. If it drops out or reports no Watts, that pass
                // adds nothing instead of counting as zero.
                var sample = current.Find(b => b.Index == first.Index);
                if (sample?.Watts is { } draw)
                {
                    watts.Add(draw);
                    progress.Report($"Power draw: {draw:0.0} W ({sample.StateText.ToLowerInvariant()})...");
                }
            }

            // The empty case uses the same Id as the success case, so each Long run yields exactly
            // one power-sampled finding.
            if (watts.Count == 0)
                return new Finding
                {
                    Id = $"battery.{first.Index}.power-sampled",
                    Title = $"{first.Title}: power draw could not be sampled",
                    Detail = "The battery stopped reporting a rate during the 2-minute sampling window.",
                    Severity = FindingSeverity.Info
                };

            // For example, samples of 10, 12 and 14 W give an average of 12.0 W and a peak of 14.0
            // W.
            var average = watts.Sum() / watts.Count;
            var peak = watts.Max();

            return new Finding
            {
                Id = $"battery.{first.Index}.power-sampled",
                Title = $"{first.Title}: {average:0.0} W average over 2 min (peak {peak:0.0} W)",
                Detail = $"{watts.Count} sample(s), one every {(int)interval.TotalSeconds} s - " +
                         "smooths out momentary spikes that a single reading would catch.",
                Severity = FindingSeverity.Info
            };
        }

        private static IEnumerable<Finding> FindingsFor(BatteryInfo b)
        {
            // The index prefix keeps Ids unique when several batteries are present, such as
            // battery.0.health and battery.1.health.
            var prefix = $"battery.{b.Index}.";
            var label = b.Title;

            // A health finding is always produced. HealthLevel 2 maps to Critical, 1 to Warning,
            // and any other value to Ok.
            if (b.HealthPercent is { } health)
            {
                yield return new Finding
                {
                    Id = prefix + "health",
                    Title = $"{label}: health {health:0.0} % ({b.HealthVerdict})",
                    Detail = $"Full charge capacity ({Capacity(b.FullChargedCapacity, b)}) against design capacity ({Capacity(b.DesignedCapacity, b)}).",
                    Severity = b.HealthLevel == 2 ? FindingSeverity.Critical
                             : b.HealthLevel == 1 ? FindingSeverity.Warning
                             : FindingSeverity.Ok
                };
            }
            else
            {
                yield return new Finding
                {
                    Id = prefix + "health",
                    Title = $"{label}: health cannot be computed",
                    Detail = "The battery did not report both design and full-charge capacity.",
                    Severity = FindingSeverity.Info
                };
            }

            // The cycle finding is left out entirely when the count is unknown. The test is
            // strictly greater than 1000, so exactly 1000 cycles is Ok.
            if (b.CycleCount is { } cycles)
            {
                yield return new Finding
                {
                    Id = prefix + "cycles",
                    Title = $"{label}: {cycles} charge cycles",
                    Detail = cycles > 1000
                        ? "High cycle count - most Li-ion packs are rated for roughly 300-1000 full cycles before capacity drops noticeably."
                        : "Within the typical rated range for a Li-ion pack.",
                    Severity = cycles > 1000 ? FindingSeverity.Warning : FindingSeverity.Ok
                };
            }

            // The state finding is always emitted. The charge percentage is appended only when
            // known, giving a title like "<label>: <state>, 87.5 %".
            yield return new Finding
            {
                Id = prefix + "state",
                Title = $"{label}: {b.StateText}" + (b.ChargePercent is { } pct ? $", {pct:0.0} %" : ""),
                Detail = $"Read via {b.Source}.",
                Severity = b.Critical ? FindingSeverity.Critical : FindingSeverity.Ok
            };

            // The temperature check is also strictly greater than: 45.0 °C is reported as Ok and
            // 45.1 °C as Warning.
            if (b.TemperatureC is { } temp)
                yield return new Finding
                {
                    Id = prefix + "temperature",
                    Title = $"{label}: {temp:0.0} °C",
                    Detail = temp > 45 ? "Warmer than typical for a battery at rest." : "Normal range for a battery at rest.",
                    Severity = temp > 45 ? FindingSeverity.Warning : FindingSeverity.Ok
                };
        }

        private static string Capacity(uint? mWh, BatteryInfo b)
        {
            if (mWh is null) return "unknown";
            // Absolute values are mWh divided by 1000, so 52000 becomes "52.00 Wh". Relative
            // readings are shown raw, because they have no physical unit.
            return b.RelativeCapacity ? $"{mWh.Value} (relative units)" : $"{mWh.Value / 1000.0:0.00} Wh";
        }
    }
}
