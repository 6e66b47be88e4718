// Stand-in for System.Diagnostics.Eventing.Reader, the Windows event log API, which Mono's
// System.Core lacks. A log is <machine>/eventlog/<Log>.xml in Windows event XML; a query's
// provider, event ids and since-time are applied to its events.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PCHealthLab.Stubs;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string Log;
        internal readonly string Query;

        /// <summary>
        /// The pathType argument is ignored, and the path is always taken as a log name. The real
        /// class opens a log file instead when given PathType.FilePath.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Log = path;
            Query = query;
        }

        public bool ReverseDirection { get; set; }
    }

    public class EventRecord : IDisposable
    {
        internal string Message;
        public int Id { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public string FormatDescription() => Message;
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery query)
        {
            // Only three things are read from the query: the provider name, the EventID values and
            // a lower SystemTime bound. Any other XPath condition is ignored, whereas the real
            // reader applies the whole query.
            string provider = Regex.Match(query.Query, @"Provider\[@Name='([^']*)'\]").Groups[1].Value;
            var ids = Regex.Matches(query.Query, @"EventID=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var since = Regex.Match(query.Query, @"@SystemTime>='([^']*)'");
            DateTime? from = since.Success ? Utc(since.Groups[1].Value) : (DateTime?)null;

            var records = new List<EventRecord>();
            foreach (var e in EventLogFile.Load(query.Log).Root.Elements().Where(e => e.Name.LocalName == "Event"))
            {
                var system = Child(e, "System");
                var record = new EventRecord
                {
                    Id = int.Parse(Child(system, "EventID").Value),
                    TimeCreated = Utc((string)Child(system, "TimeCreated").Attribute("SystemTime")),
                    Message = Child(Child(e, "RenderingInfo"), "Message")?.Value
                };
                if (provider.Length > 0 && (string)Child(system, "Provider").Attribute("Name") != provider) continue;
                if (ids.Count > 0 && !ids.Contains(record.Id)) continue;
                if (from != null && record.TimeCreated < from) continue;
                records.Add(record);
            }
            var ordered = records.OrderBy(r => r.TimeCreated);
            _records = new Queue<EventRecord>(query.ReverseDirection ? ordered.Reverse() : ordered);
        }

        public EventRecord ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;
        public void Dispose() { }

        private static XElement Child(XElement e, string name) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == name);
        private static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public class EventLogSession : IDisposable
    {
        public EventLogInformation GetLogInformation(string logName, PathType pathType) =>
            new EventLogInformation { FileSize = new FileInfo(EventLogFile.Path(logName)).Length };

        public void Dispose() { }
    }

    public sealed class EventLogInformation
    {
        public long? FileSize { get; internal set; }
    }

    public class EventLogConfiguration : IDisposable
    {
        public EventLogConfiguration(string logName, EventLogSession session)
        {
            MaximumSizeInBytes = (long)EventLogFile.Load(logName).Root.Attribute("MaximumSizeInBytes");
        }

        public long MaximumSizeInBytes { get; }
        public void Dispose() { }
    }

    internal static class EventLogFile
    {
        public static string Path(string logName) => Machine.File(System.IO.Path.Combine("eventlog", logName + ".xml"));
        public static XDocument Load(string logName) => XDocument.Load(Path(logName));
    }
}
