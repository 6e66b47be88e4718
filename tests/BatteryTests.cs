/*
 * Checks that BatteryDiagnosticModule, at quick depth, turns the battery classes of root\WMI into
 * per-battery findings, and that a machine with no battery gets a battery.none finding. Each test
 * writes the namespace as wmi/root/WMI.mof, which the Management stub answers queries from, runs
 * the module and then looks up findings by id.
 */
using PCHealthLab.Core;
using PCHealthLab.Diagnostics;
using Xunit;
using static PCHealthLab.Tests.TestMachine;

namespace PCHealthLab.Tests
{
    public class BatteryTests
    {
        [Fact]
        public void QuickDepthReadsEachBatteryThroughWmi()
        {
            using (var machine = new TestMachine())
            {
                // BAT1 has no DeviceName, and its full-charge instance comes before BAT0's, so the
                // expected values require pairing the classes by InstanceName rather than by
                // order.
                machine.Write("wmi/root/WMI.mof",
                    "instance of BatteryStaticData { InstanceName = \"BAT0\"; DeviceName = \"Main pack\"; DesignedCapacity = 50000; };\n" +
                    "instance of BatteryStaticData { InstanceName = \"BAT1\"; DesignedCapacity = 40000; };\n" +
                    "instance of BatteryFullChargedCapacity { InstanceName = \"BAT1\"; FullChargedCapacity = 18000; };\n" +
                    "instance of BatteryFullChargedCapacity { InstanceName = \"BAT0\"; FullChargedCapacity = 45000; };\n" +
                    "instance of BatteryCycleCount { InstanceName = \"BAT1\"; CycleCount = 1200; };\n" +
                    "instance of BatteryStatus { InstanceName = \"BAT0\"; RemainingCapacity = 22500; ChargeRate = 15000; DischargeRate = 0; PowerOnline = true; Charging = true; Discharging = false; Critical = false; };\n" +
                    "instance of BatteryStatus { InstanceName = \"BAT1\"; RemainingCapacity = 900; ChargeRate = 0; DischargeRate = 7000; PowerOnline = false; Charging = false; Discharging = true; Critical = true; };\n");

                var report = Run(new BatteryDiagnosticModule(), TestDepth.Quick);

                var health = Find(report, "battery.0.health");
                // 90.0 % is 45000 / 50000, and the Wh figures in the detail are these mWh values
                // divided by 1000.
                Assert.Equal("Main pack: health 90.0 % (good)", health.Title);
                Assert.Equal("Full charge capacity (45.00 Wh) against design capacity (50.00 Wh).", health.Detail);
                Assert.Equal(FindingSeverity.Ok, health.Severity);
                var state = Find(report, "battery.0.state");
                // 50.0 % is the remaining 22500 against the full charge of 45000, not against the
                // 50000 design capacity.
                Assert.Equal("Main pack: Charging, 50.0 %", state.Title);
                Assert.Equal(@"Read via WMI (root\WMI).", state.Detail);

                // BAT1's health is 18000 / 40000 = 45 %.
                Assert.Equal(FindingSeverity.Critical, Find(report, "battery.1.health").Severity);
                var cycles = Find(report, "battery.1.cycles");
                // With no DeviceName, the title falls back to the one-based position, Battery 2.
                Assert.Equal("Battery 2: 1200 charge cycles", cycles.Title);
                Assert.Equal(FindingSeverity.Warning, cycles.Severity);
                // BAT1 reports Critical = true and is discharging with 900 of 18000 (5 %) left.
                Assert.Equal(FindingSeverity.Critical, Find(report, "battery.1.state").Severity);
            }
        }

        [Fact]
        public void NoBatteryAnywhereIsReportedAsADesktop()
        {
            using (var machine = new TestMachine())
            {
                machine.Write("wmi/root/WMI.mof", "");
                // Only a mains supply is present under sys/class/power_supply, so neither WMI nor
                // that folder offers a battery.
                machine.Write("sys/class/power_supply/AC/type", "Mains\n").Write("sys/class/power_supply/AC/online", "1\n");

                var none = Find(Run(new BatteryDiagnosticModule(), TestDepth.Quick), "battery.none");
                Assert.Equal("Windows reports this machine has no battery - normal for a desktop.", none.Detail);
            }
        }
    }
}
