using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// The batteries as the WMI classes of root\WMI describe them, one per BatteryStatus instance,
    /// joined to the static data, full-charge capacity and cycle count by InstanceName.
    /// </summary>
    internal static class WmiFallback
    {
        public static List<BatteryInfo> ReadAll(List<string> notes)
        {
            var batteries = new List<BatteryInfo>();
            try
            {
                var statics = Query("SELECT InstanceName, DeviceName, DesignedCapacity FROM BatteryStaticData");
                var full = Query("SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity");
                var cycles = Query("SELECT InstanceName, CycleCount FROM BatteryCycleCount");
                foreach (var status in Query("SELECT InstanceName, RemainingCapacity, ChargeRate, DischargeRate, PowerOnline, Charging, Discharging, Critical FROM BatteryStatus"))
                {
                    string instance = status["InstanceName"] as string;
                    var staticData = Match(statics, instance);
                    bool discharging = status["Discharging"] as bool? == true;
                    uint? rate = U32(status, discharging ? "DischargeRate" : "ChargeRate");
                    batteries.Add(new BatteryInfo
                    {
                        Index = batteries.Count,
                        Name = staticData?["DeviceName"] as string,
                        Source = @"WMI (root\WMI)",
                        DesignedCapacity = U32(staticData, "DesignedCapacity"),
                        FullChargedCapacity = U32(Match(full, instance), "FullChargedCapacity"),
                        CycleCount = U32(Match(cycles, instance), "CycleCount"),
                        RemainingCapacity = U32(status, "RemainingCapacity"),
                        PowerOnline = status["PowerOnline"] as bool? == true,
                        Charging = status["Charging"] as bool? == true,
                        Discharging = discharging,
                        Critical = status["Critical"] as bool? == true,
                        Watts = rate / 1000.0
                    });
                }
            }
            catch (Exception ex)
            {
                notes.Add("WMI battery classes could not be read: " + ex.Message);
            }
            return batteries;
        }

        private static List<ManagementBaseObject> Query(string wql)
        {
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\WMI"), new ObjectQuery(wql)))
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }

        private static ManagementBaseObject Match(List<ManagementBaseObject> objects, string instance) =>
            objects.FirstOrDefault(o => string.Equals(o["InstanceName"] as string, instance, StringComparison.OrdinalIgnoreCase));

        // A battery missing from that class (o is null) reads as null too.
        private static uint? U32(ManagementBaseObject o, string name) { object v = o?[name]; return v == null ? (uint?)null : Convert.ToUInt32(v); }
    }
}
