using System;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// One battery as the class driver or WMI reported it. Capacities are in mWh unless
    /// RelativeCapacity is set; a value the battery did not report stays null.
    /// </summary>
    internal sealed class BatteryInfo
    {
        public int Index;
        public string Name;
        // Where the values came from, shown as "Read via ...".
        public string Source = "";
        public uint? DesignedCapacity;
        public uint? FullChargedCapacity;
        public uint? RemainingCapacity;
        public bool RelativeCapacity;
        public uint? CycleCount;
        public double? TemperatureC;
        public bool PowerOnline;
        public bool Charging;
        public bool Discharging;
        public bool Critical;
        // The charge or discharge rate, null when the battery gave none.
        public double? Watts;

        public string Title => string.IsNullOrWhiteSpace(Name) ? "Battery " + (Index + 1) : Name.Trim();

        // Full-charge capacity against design capacity.
        public double? HealthPercent =>
            DesignedCapacity > 0 && FullChargedCapacity != null ? 100.0 * FullChargedCapacity.Value / DesignedCapacity.Value : (double?)null;

        // 0 from 80 % up, 1 from 50 %, 2 below; a pack under 80 % of its design capacity has worn noticeably.
        public int HealthLevel => HealthPercent >= 80 ? 0 : HealthPercent >= 50 ? 1 : 2;
        public string HealthVerdict => HealthLevel == 0 ? "good" : HealthLevel == 1 ? "worn" : "replace soon";

        public double? ChargePercent =>
            RemainingCapacity != null && FullChargedCapacity > 0 ? Math.Min(100.0, 100.0 * RemainingCapacity.Value / FullChargedCapacity.Value) : (double?)null;

        public string StateText => Charging ? "Charging" : Discharging ? "Discharging" : PowerOnline ? "On AC power, not charging" : "Idle";
    }
}
