using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PCHealthLab.Core;
using Xunit;

// The tests set process-wide state (environment, working directory), so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCHealthLab.Tests
{
    /// <summary>
    /// A stand-in machine of the test's own in a temp folder, made current the way the README start
    /// does it: STANDIN_MACHINE names it, the working directory is stubs/ and stubs/System32 is on PATH.
    /// </summary>
    internal sealed class TestMachine : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        // Mono reads MONO_REGISTRY_PATH once per process, so every test shares this store.
        public static readonly string RegistryStore = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pchl-registry-" + Process.GetCurrentProcess().Id);

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryStore);
            Environment.SetEnvironmentVariable("PATH", System.IO.Path.Combine(Stubs, "System32") + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pchl-machine-" + Guid.NewGuid().ToString("N"));

        public TestMachine()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", Root);
            Environment.CurrentDirectory = Stubs;
        }

        public string Path(string relative) => System.IO.Path.Combine(Root, relative);

        public TestMachine Write(string relative, string content)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(relative)));
            File.WriteAllText(Path(relative), content);
            return this;
        }

        /// <summary>One event in Windows event XML, TimeCreated that long ago.</summary>
        public static string Event(string provider, int id, TimeSpan ago, string message) =>
            "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/><EventID>" + id +
            "</EventID><TimeCreated SystemTime='" + (DateTime.UtcNow - ago).ToString("o") + "'/></System><RenderingInfo><Message>" + message + "</Message></RenderingInfo></Event>";

        public static DiagnosticReport Run(IDiagnosticModule module, TestDepth depth) =>
            module.RunAsync(depth, new Progress<string>(), new Progress<MetricSample>(), CancellationToken.None).GetAwaiter().GetResult();

        public static Finding Find(DiagnosticReport report, string id) => report.Findings.Single(f => f.Id == id);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", null);
            try { Directory.Delete(Root, true); } catch { }
        }

        private static string FindStubs()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs", "machine"))) return System.IO.Path.Combine(dir.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found above the test folder");
        }
    }
}
