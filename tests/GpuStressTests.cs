/*
 * Runs GpuStress against adapter lists written to the test machine's adapters.csv, where each
 * dispatch becomes a timed wait. One test checks which adapter is chosen and that calibration
 * gives a pass of measurable length. The other checks that a software-only machine is refused and
 * that a dispatch running past the device-removal limit raises an error.
 */
using System;
using PCHealthLab.Diagnostics;
using Xunit;

namespace PCHealthLab.Tests
{
    public class GpuStressTests
    {
        private const string Header = "Name,DedicatedVideoMemory,Software,Speed\n";

        [Fact]
        public void PicksTheLargestHardwareAdapterAndCalibratesToATimedPass()
        {
            using (var machine = new TestMachine())
            {
                // Big GPU (8 GiB) is expected to win over Small GPU (4 GiB), and the basic render
                // driver flagged as software is skipped even though it is the fastest.
                machine.Write("adapters.csv", Header +
                    "Microsoft Basic Render Driver,0,true,1e12\n" +
                    "Small GPU,4294967296,false,1e11\n" +
                    "Big GPU,8589934592,false,2e11\n");

                Assert.Equal(3, GpuStress.ListAdapters().Count);
                using (var stress = GpuStress.TryCreate(out string error))
                {
                    Assert.True(stress != null, error);
                    Assert.Equal("Big GPU", stress.AdapterName);
                    stress.Calibrate();
                    // 4096 x 256 threads at the calibrated count, at 2e11 thread-iterations a second.
                    double expected = 4096 * 256.0 * stress.Iterations / 2e11 * 1000;
                    // For example, 20000 iterations would give 1048576 × 20000 / 2e11 s ≈ 104.9
                    // ms, which clears the 60 ms floor.
                    Assert.True(expected >= 60, "calibrated to " + expected + " ms");
                    Assert.InRange(stress.RunOnce(), expected - 5, expected + 50);
                }
            }
        }

        [Fact]
        public void RefusesASoftwareOnlyMachineAndReportsADeviceRemoval()
        {
            using (var machine = new TestMachine())
            {
                // The Software column is false here, so the refusal must come from the adapter's
                // name rather than from AdapterFlags.Software.
                machine.Write("adapters.csv", Header + "Microsoft Basic Render Driver,0,false,1e12\n");
                Assert.Null(GpuStress.TryCreate(out string error));
                Assert.Equal("no hardware Direct3D 11 adapter - only the Microsoft Basic Render Driver is present", error);

                // 64 iterations of 1M threads at 1e7 a second: far past the 2 s limit.
                machine.Write("adapters.csv", Header + "Slow GPU,1073741824,false,1e7\n");
                using (var stress = GpuStress.TryCreate(out error))
                {
                    // The dispatch is cut off at 2 s and marks the device removed, so RunOnce is
                    // expected to throw.
                    var removed = Assert.Throws<InvalidOperationException>(() => stress.RunOnce());
                    Assert.StartsWith("GPU device removed during the test (driver reset / TDR)", removed.Message);
                }
            }
        }
    }
}
