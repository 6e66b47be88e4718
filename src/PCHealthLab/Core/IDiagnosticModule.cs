using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PCHealthLab.Core
{
    /// <summary>
    /// One diagnostic area: reads the machine and reports what it found. MainForm runs every checked
    /// module in turn at the chosen depth.
    /// </summary>
    public interface IDiagnosticModule
    {
        string Id { get; }
        string Name { get; }
        Task<DiagnosticReport> RunAsync(TestDepth depth, IProgress<string> progress, IProgress<MetricSample> metrics, CancellationToken cancellationToken);
    }

    // Quick reads what is already recorded; Long also runs the slower checks and samples.
    public enum TestDepth { Quick, Long }

    public enum FindingSeverity { Ok, Info, Warning, Critical }

    public sealed class Finding
    {
        public string Id = "";
        public string Title = "";
        public string Detail;
        public FindingSeverity Severity;
        // Fix actions that address this finding, by IFixAction.Id.
        public string[] RelatedFixActionIds;
    }

    public sealed class DiagnosticReport
    {
        public string ModuleId;
        public string ModuleName;
        public DateTime Started;
        public DateTime Finished;
        public List<Finding> Findings = new List<Finding>();
        public bool Success;
        // Set when the module failed; Findings then holds what was collected before the failure.
        public string Error;
    }

    // A live measurement a module may stream while it runs.
    public sealed class MetricSample
    {
    }
}
