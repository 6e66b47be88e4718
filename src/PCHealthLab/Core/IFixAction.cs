using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PCHealthLab.Core
{
    /// <summary>
    /// A change to the machine that the user starts from MainForm; findings point at it through
    /// RelatedFixActionIds.
    /// </summary>
    public interface IFixAction
    {
        string Id { get; }
        string Title { get; }
        string Description { get; }
        FixRisk Risk { get; }
        bool RequiresAdmin { get; }
        Task<FixResult> ExecuteAsync(IProgress<FixProgressEvent> progress, CancellationToken cancellationToken);
    }

    public enum FixRisk { Safe, Moderate, High }

    public sealed class FixResult
    {
        public bool Success;
        public string Summary = "";
        public List<string> Log = new List<string>();
        public Exception Error;
    }

    public sealed class FixProgressEvent
    {
        public string Message = "";
        // The percentage a line parser found in the line, or null when it carries none.
        public int? Percent;
    }
}
