using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PCHealthLab.Core;
using PCHealthLab.Diagnostics;
using PCHealthLab.Fixes;

namespace PCHealthLab
{
    /// <summary>
    /// The main window: the diagnostic modules with a depth and ANALYZE, the fix actions, and the
    /// sensor readout, GPU load test and PawnIO install. One job runs at a time, off the UI thread;
    /// Cancel cancels its token, and every line it reports lands in the output box.
    /// </summary>
    public sealed class MainForm : Form
    {
        public static string VersionText => "v" + typeof(MainForm).Assembly.GetName().Version.ToString(3);

        // The GPU load test stops by itself after this long.
        private static readonly TimeSpan StressDuration = TimeSpan.FromMinutes(1);

        private readonly ComboBox _depth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        private readonly CheckedListBox _modules = new CheckedListBox { Dock = DockStyle.Left, Width = 200, CheckOnClick = true };
        private readonly ComboBox _fixes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        private readonly TextBox _output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9) };
        private readonly Button _cancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        private readonly Button[] _jobButtons;
        private CancellationTokenSource _running;

        public MainForm()
        {
            Text = "PC Health Lab " + VersionText;
            ClientSize = new Size(1000, 640);

            _depth.Items.AddRange(new object[] { TestDepth.Quick, TestDepth.Long });
            _depth.SelectedIndex = 0;
            _modules.DisplayMember = "Name";
            foreach (IDiagnosticModule module in new IDiagnosticModule[] { new BatteryDiagnosticModule(), new RamMemoryDiagnosticModule(), new SecurityAutoStartDiagnosticModule(), new SystemIntegrityDiagnosticModule() })
                _modules.Items.Add(module, true);
            _fixes.DisplayMember = "Title";
            _fixes.Items.Add(new SsdTrimFixAction());
            _fixes.SelectedIndex = 0;

            var analyze = new Button { Text = "ANALYZE", AutoSize = true };
            var runFix = new Button { Text = "Run fix", AutoSize = true };
            var sensors = new Button { Text = "Sensors", AutoSize = true };
            var gpuStress = new Button { Text = "GPU stress", AutoSize = true };
            var installPawnIo = new Button { Text = "Install PawnIO", AutoSize = true };
            _jobButtons = new[] { analyze, runFix, sensors, gpuStress, installPawnIo };
            analyze.Click += (s, e) => Analyze();
            runFix.Click += (s, e) => RunFix();
            sensors.Click += (s, e) => RunJob("Sensors", ReadSensors);
            gpuStress.Click += (s, e) => RunJob("GPU stress", StressGpu);
            installPawnIo.Click += (s, e) => RunJob("Install PawnIO", async (progress, token) =>
                progress.Report((await PawnIoInstaller.InstallAsync(progress, token)).Message));
            _cancel.Click += (s, e) => _running?.Cancel();

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Depth:", AutoSize = true, Margin = new Padding(3, 8, 0, 0) }, _depth, analyze, _cancel, _fixes, runFix, sensors, gpuStress, installPawnIo });
            Controls.Add(_output);
            Controls.Add(_modules);
            Controls.Add(bar);
        }

        private void Analyze()
        {
            var depth = (TestDepth)_depth.SelectedItem;
            var modules = _modules.CheckedItems.Cast<IDiagnosticModule>().ToList();
            RunJob("ANALYZE at " + depth + " depth", async (progress, token) =>
            {
                foreach (var module in modules)
                {
                    progress.Report("-- " + module.Name + " --");
                    DiagnosticReport report;
                    try
                    {
                        report = await module.RunAsync(depth, progress, new Progress<MetricSample>(), token);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        progress.Report(module.Name + ": error - " + ex.Message);
                        continue;
                    }
                    progress.Report(module.Name + (report.Success ? ": finished" : ": error - " + report.Error));
                    foreach (var finding in report.Findings)
                        progress.Report("  [" + finding.Severity + "] " + finding.Title + (string.IsNullOrEmpty(finding.Detail) ? "" : Environment.NewLine + "      " + finding.Detail));
                }
            });
        }

        private void RunFix()
        {
            var fix = (IFixAction)_fixes.SelectedItem;
            RunJob(fix.Title, async (progress, token) =>
            {
                var result = await fix.ExecuteAsync(new Progress<FixProgressEvent>(e => progress.Report(e.Percent is int percent ? e.Message + " (" + percent + " %)" : e.Message)), token);
                progress.Report((result.Success ? "Fix finished: " : "Fix failed: ") + result.Summary);
            });
        }

        private static Task ReadSensors(IProgress<string> progress, CancellationToken token)
        {
            using (var sensors = new HardwareSensors())
            {
                if (!sensors.Open())
                {
                    progress.Report("The sensor library could not open: " + sensors.OpenError);
                }
                else
                {
                    var r = sensors.Read();
                    progress.Report("CPU: " + (r.CpuName ?? "not found") + ", " + Show(r.CpuTempC, " °C") + (r.CpuTempSensor != null ? " (" + r.CpuTempSensor + ")" : "") +
                                    ", hottest core " + Show(r.CpuHottestCoreC, " °C") + ", clock " + Show(r.CpuClockMhz, " MHz") + ", load " + Show(r.CpuLoadPercent, " %"));
                    progress.Report("GPU: " + (r.GpuName ?? "not found") + ", " + Show(r.GpuTempC, " °C") + ", hot spot " + Show(r.GpuHotSpotC, " °C") +
                                    ", clock " + Show(r.GpuClockMhz, " MHz") + ", load " + Show(r.GpuLoadPercent, " %"));
                    foreach (var line in sensors.DescribeGpuSensors()) progress.Report(line);
                }
            }
            progress.Report("PawnIO driver: " + (HardwareSensors.PawnIoInstalled ? "installed (" + HardwareSensors.PawnIoVersion + ")" : "not installed"));
            return Task.CompletedTask;
        }

        private static string Show(double? value, string unit) => value.HasValue ? value.Value.ToString("0.#") + unit : "n/a";

        private static Task StressGpu(IProgress<string> progress, CancellationToken token)
        {
            foreach (var adapter in GpuStress.ListAdapters())
                progress.Report("Adapter: " + adapter.Name + ", " + adapter.DedicatedVideoMemory / (1024 * 1024) + " MB" + (adapter.Software ? " (software)" : ""));
            var stress = GpuStress.TryCreate(out string error);
            if (stress == null)
            {
                progress.Report("The GPU load test cannot run: " + error);
                return Task.CompletedTask;
            }
            using (stress)
            {
                progress.Report("Loading " + stress.AdapterName + ", calibrating...");
                stress.Calibrate();
                progress.Report("Calibrated: " + stress.Iterations + " iterations a pass.");
                var watch = Stopwatch.StartNew();
                int passes = 0;
                while (!token.IsCancellationRequested && watch.Elapsed < StressDuration)
                    progress.Report("Pass " + ++passes + ": " + stress.RunOnce().ToString("0.0") + " ms");
                progress.Report("GPU load test " + (token.IsCancellationRequested ? "cancelled" : "finished") + " after " + passes + " pass(es).");
            }
            return Task.CompletedTask;
        }

        private async void RunJob(string title, Func<IProgress<string>, CancellationToken, Task> job)
        {
            _running = new CancellationTokenSource();
            SetBusy(true);
            IProgress<string> progress = new Progress<string>(line => _output.AppendText(line + Environment.NewLine));
            progress.Report("== " + title + " ==");
            try
            {
                var token = _running.Token;
                await Task.Run(() => job(progress, token));
            }
            catch (OperationCanceledException)
            {
                progress.Report("Cancelled.");
            }
            catch (Exception ex)
            {
                progress.Report(title + " failed: " + ex.Message);
            }
            finally
            {
                _running.Dispose();
                _running = null;
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            foreach (var button in _jobButtons) button.Enabled = !busy;
            _cancel.Enabled = busy;
        }
    }
}
