/*
 * Tests SsdTrimFixAction against the fake machine's volumes.csv and disks.csv. The tests read
 * trimmed.txt to see which drive letters were trimmed. The cancel test blocks the action's script
 * on a FIFO so that Cancel lands mid-run. It then checks that the script never goes on to trim.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PCHealthLab.Core;
using PCHealthLab.Fixes;
using Xunit;

namespace PCHealthLab.Tests
{
    public class SsdTrimFixTests
    {
        /// <summary>
        /// Runs the action to completion synchronously, with progress ignored and no cancellation.
        /// </summary>
        private static FixResult Trim() =>
            new SsdTrimFixAction().ExecuteAsync(new Progress<FixProgressEvent>(), CancellationToken.None).GetAwaiter().GetResult();

        [Fact]
        public void TrimsOnlyTheSsdVolumes()
        {
            using (var machine = new TestMachine())
            {
                machine.Write("volumes.csv", "DriveLetter,DiskNumber\nC,0\nD,1\n");
                // Volume C: is on SSD disk 0 and D: is on HDD disk 1, so only C must be trimmed.
                machine.Write("disks.csv", "DeviceId,MediaType\n0,SSD\n1,HDD\n");

                var result = Trim();
                Assert.True(result.Success, string.Join("\n", result.Log));
                Assert.Equal("TRIM finished on 1 SSD volume(s).", result.Summary);
                Assert.Contains("SKIP D: media type HDD", result.Log);
                Assert.Equal(new[] { "C" }, File.ReadAllLines(machine.Path("trimmed.txt")));

                // Deleted so that the second run's absence check cannot see the first run's file.
                File.Delete(machine.Path("trimmed.txt"));
                machine.Write("disks.csv", "DeviceId,MediaType\n0,HDD\n1,HDD\n");
                Assert.Equal("No SSD volumes found - nothing to trim.", Trim().Summary);
                Assert.False(File.Exists(machine.Path("trimmed.txt")));
            }
        }

        [Fact]
        public void CancelKillsTheRunningScript()
        {
            using (var machine = new TestMachine())
            using (var cancel = new CancellationTokenSource())
            {
                machine.Write("volumes.csv", "DriveLetter,DiskNumber\nC,0\n");
                // disks.csv is a FIFO, so the script waits on it and Cancel comes while it runs.
                Process.Start("mkfifo", machine.Path("disks.csv")).WaitForExit();

                var run = new SsdTrimFixAction().ExecuteAsync(new Progress<FixProgressEvent>(), cancel.Token);
                // Opening a FIFO for writing blocks until a reader opens it. This task therefore
                // finishes only once the script has started reading disks.csv.
                var disks = Task.Run(() => new StreamWriter(machine.Path("disks.csv")));
                Assert.True(disks.Wait(TimeSpan.FromSeconds(30)), "the script never read disks.csv");
                cancel.Cancel();
                // A script that survived the kill reads an SSD here and trims it.
                try { using (disks.Result) disks.Result.Write("DeviceId,MediaType\n0,SSD\n"); } catch (IOException) { }

                // ThrowsAny also accepts subclasses of OperationCanceledException, such as
                // TaskCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => run.GetAwaiter().GetResult());
                // The pause gives a surviving script time to write trimmed.txt before the check.
                Thread.Sleep(1000);
                Assert.False(File.Exists(machine.Path("trimmed.txt")));
            }
        }
    }
}
