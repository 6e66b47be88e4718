/*
 * Checks that HardwareSensors turns a fake machine's Linux-style files into CPU and GPU readings.
 * It reads cpuinfo for the CPU name and clock, proc/stat for load, and sys/class/hwmon folders for
 * temperatures. Monitor writes one hwmon folder. Read opens a new HardwareSensors for every
 * reading, so files rewritten between two reads show up in the second.
 */
using PCHealthLab.Diagnostics;
using Xunit;

namespace PCHealthLab.Tests
{
    public class HardwareSensorsTests
    {
        private static HardwareSensors.Reading Read()
        {
            using (var sensors = new HardwareSensors())
            {
                // If opening fails, OpenError becomes the assertion message, so the failing test
                // says why.
                Assert.True(sensors.Open(), sensors.OpenError);
                return sensors.Read();
            }
        }

        private static void Monitor(TestMachine machine, string folder, string driver, params (string label, int milli)[] temps)
        {
            machine.Write("sys/class/hwmon/" + folder + "/name", driver + "\n");
            // Sensors are numbered from 1, so the first tuple lands in temp1_label and
            // temp1_input. Values are in thousandths of a degree, so 64000 is 64.0 °C.
            for (int i = 0; i < temps.Length; i++)
            {
                machine.Write("sys/class/hwmon/" + folder + "/temp" + (i + 1) + "_label", temps[i].label + "\n");
                machine.Write("sys/class/hwmon/" + folder + "/temp" + (i + 1) + "_input", temps[i].milli + "\n");
            }
        }

        [Fact]
        public void CpuTemperaturePrefersThePackageSensorThenTheHottestCore()
        {
            using (var machine = new TestMachine())
            {
                machine.Write("proc/cpuinfo", "model name\t: Test CPU 9000\ncpu MHz\t\t: 3400.000\ncpu MHz\t\t: 4100.500\n");
                machine.Write("proc/stat", "cpu  300 0 100 600 0 0 0 0 0 0\n");
                // The fields in proc/stat sum to 1000, of which 600 are idle, which gives the
                // expected 40 % load. The higher of the two cpu MHz lines, 4100.5, is expected as
                // the clock.
                Monitor(machine, "hwmon0", "coretemp", ("Core #1", 71000), ("CPU Package", 64000), ("Core #2", 83000));

                var reading = Read();
                Assert.Equal("Test CPU 9000", reading.CpuName);
                Assert.Equal("CPU Package", reading.CpuTempSensor);
                Assert.Equal(64.0, reading.CpuTempC);
                Assert.Equal(83.0, reading.CpuHottestCoreC);
                Assert.Equal(4100.5, reading.CpuClockMhz.Value, 1);
                Assert.Equal(40.0, reading.CpuLoadPercent.Value, 1);

                // The same three file names are overwritten and none is labelled CPU Package any
                // more, so the hottest core, 83 °C, is expected instead. The 0 reading labelled
                // Board does not win.
                Monitor(machine, "hwmon0", "coretemp", ("Core #1", 71000), ("Core #2", 83000), ("Board", 0));
                reading = Read();
                Assert.Equal("Core #2", reading.CpuTempSensor);
                Assert.Equal(83.0, reading.CpuTempC);
            }
        }

        [Fact]
        public void DiscreteGpuIsReadBeforeIntelGraphics()
        {
            using (var machine = new TestMachine())
            {
                // The Intel i915 monitor sits in the lower-numbered folder, yet amdgpu is
                // expected, so folder order does not decide which GPU is read.
                Monitor(machine, "hwmon1", "i915", ("GPU Core", 50000));
                Monitor(machine, "hwmon2", "amdgpu", ("GPU Core", 66000), ("GPU Hot Spot", 79000));

                var reading = Read();
                Assert.Equal("amdgpu", reading.GpuName);
                Assert.Equal(66.0, reading.GpuTempC);
                Assert.Equal(79.0, reading.GpuHotSpotC);
            }
        }
    }
}
