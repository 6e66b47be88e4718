/*
 * Runs RamMemoryDiagnosticModule against WMI instances written as MOF text, plus volume, disk and
 * meminfo files. It checks the titles, severities and fix actions of the findings the module
 * reports. Run and Find come from TestMachine through the static import.
 */
using PCHealthLab.Core;
using PCHealthLab.Diagnostics;
using Xunit;
using static PCHealthLab.Tests.TestMachine;

namespace PCHealthLab.Tests
{
    public class RamMemoryTests
    {
        /// <summary>
        /// Two modules of 8589934592 and 4294967296 bytes, that is 8 GB and 4 GB. Both are rated
        /// 3200 MHz but configured at 2400. The unequal sizes are what produce the asymmetric
        /// warning.
        /// </summary>
        private const string Modules =
            "instance of Win32_PhysicalMemory { DeviceLocator = \"DIMM A1\"; Capacity = 8589934592; Speed = 3200; ConfiguredClockSpeed = 2400; SMBIOSMemoryType = 26; };\n" +
            "instance of Win32_PhysicalMemory { DeviceLocator = \"DIMM B1\"; Capacity = 4294967296; Speed = 3200; ConfiguredClockSpeed = 2400; SMBIOSMemoryType = 26; };\n";

        [Fact]
        public void ReportsModulesSpeedChannelsSlotsEccAndPagingFileFromWmi()
        {
            using (var machine = new TestMachine())
            {
                // MemoryDevices 4 with two modules gives 2 of 4 slots and 2 free. MaxCapacityEx
                // 67108864 divided by 1024 twice is the 64 GB board maximum. The doubled
                // backslashes are C# escaping of MOF escaping, so the page file name arrives as
                // C:\pagefile.sys with one backslash, as the finding ID shows.
                machine.Write("wmi/root/CIMV2.mof", Modules +
                    "instance of Win32_PhysicalMemoryArray { MemoryDevices = 4; MaxCapacityEx = 67108864; MemoryErrorCorrection = 6; };\n" +
                    "instance of Win32_PageFileUsage { Name = \"C:\\\\pagefile.sys\"; AllocatedBaseSize = 2048; };\n" +
                    "instance of Win32_ComputerSystem { AutomaticManagedPagefile = false; };\n");

                var report = Run(new RamMemoryDiagnosticModule(), TestDepth.Quick);

                Assert.Equal("2 module(s) installed, 12 GB total", Find(report, "ram.modules").Title);
                Assert.Equal("Memory running below rated speed (2400 of 3200 MHz rated)", Find(report, "ram.speed").Title);
                var channel = Find(report, "ram.channel");
                Assert.Equal("Asymmetric memory configuration (8 GB+4 GB)", channel.Title);
                Assert.Equal(FindingSeverity.Warning, channel.Severity);
                var slots = Find(report, "ram.slots");
                Assert.Equal("2 of 4 memory slot(s) used", slots.Title);
                Assert.Equal("2 free slot(s) for future upgrades, board maximum 64 GB.", slots.Detail);
                Assert.Equal("ECC memory active", Find(report, "ram.ecc").Title);
                // The page-file finding ID carries the file name, so each page file gets a finding
                // of its own.
                var pagefile = Find(report, @"ram.pagefile.C:\pagefile.sys");
                Assert.Equal(@"Paging file C:\pagefile.sys: 2048 MB (manually sized)", pagefile.Title);
                // A manually sized page file (AutomaticManagedPagefile false) offers the page-file
                // reset fix.
                Assert.Equal(new[] { "memory.pagefile-reset" }, pagefile.RelatedFixActionIds);
            }
        }

        [Fact]
        public void FlagsAPagingFileOnASpinningDisk()
        {
            using (var machine = new TestMachine())
            {
                machine.Write("wmi/root/CIMV2.mof", "instance of Win32_PageFileUsage { Name = \"D:\\\\pagefile.sys\"; AllocatedBaseSize = 2048; };\n");
                // D: maps to disk 1, and disk 1 is an HDD, so the page file on D: is the one
                // flagged.
                machine.Write("volumes.csv", "DriveLetter,DiskNumber\nC,0\nD,1\n");
                machine.Write("disks.csv", "DeviceId,MediaType\n0,SSD\n1,HDD\n");

                var report = Run(new RamMemoryDiagnosticModule(), TestDepth.Quick);

                Assert.Equal(@"Paging file D:\pagefile.sys sits on a spinning disk", Find(report, @"ram.pagefile-media.D:\pagefile.sys").Title);
            }
        }

        [Fact]
        public void ReportsUsageCommitAndReservedMemoryFromTheMemoryStatus()
        {
            using (var machine = new TestMachine())
            {
                // 12 GB in the modules, 11 GB visible: 1 GB reserved. Commit limit 13 GB, 2.8 GB of it free.
                machine.Write("wmi/root/CIMV2.mof", Modules);
                // The expected figures follow from the kB values. 11534336 is 11 GB, and
                // subtracting the 2936013 available leaves 8598323 in use, which is 8.2 GB and 74
                // %. SwapTotal 2097152 adds 2 GB for the 13 GB limit. The 2936013 available plus 0
                // swap free is the 2.8 GB free, so 10.2 of 13 GB is 78 %.
                machine.Write("proc/meminfo", "MemTotal:       11534336 kB\nMemFree:         1000000 kB\nMemAvailable:    2936013 kB\nSwapTotal:       2097152 kB\nSwapFree:              0 kB\n");

                var report = Run(new RamMemoryDiagnosticModule(), TestDepth.Quick);

                Assert.True(report.Success, report.Error);
                Assert.Equal("Physical memory in use: 74 % (8.2 of 11 GB)", Find(report, "ram.usage").Title);
                var reserved = Find(report, "ram.reserved");
                Assert.Equal("1 GB installed but not visible to Windows", reserved.Title);
                Assert.Equal(FindingSeverity.Warning, reserved.Severity);
                var commit = Find(report, "ram.commit");
                Assert.Equal("Commit charge: 78 % of the current limit (10.2 of 13 GB)", commit.Title);
                // At 78 % of the limit, the commit finding is only Info.
                Assert.Equal(FindingSeverity.Info, commit.Severity);
            }
        }
    }
}
