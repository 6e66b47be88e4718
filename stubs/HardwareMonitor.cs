// Stand-in for LibreHardwareMonitorLib (not served here): the CPU's name and clocks from
// proc/cpuinfo, its total load from proc/stat between updates, and temperatures from
// sys/class/hwmon, whose name file decides whether they belong to the CPU or to a GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PCHealthLab.Stubs;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Clock, Temperature, Load }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            Hardware.Clear();
            if (IsCpuEnabled) Hardware.Add(new Cpu());
            if (IsGpuEnabled)
                foreach (var monitor in Monitors())
                {
                    string driver = Driver(monitor);
                    var type = GpuType(driver);
                    if (type != null) Hardware.Add(new Gpu(monitor, driver, type.Value));
                }
        }

        public void Close() => Hardware.Clear();

        internal static IEnumerable<string> Monitors()
        {
            string root = Machine.Hardware("sys/class/hwmon");
            return Directory.Exists(root) ? Directory.GetDirectories(root).OrderBy(d => d) : Enumerable.Empty<string>();
        }

        // The hwmon folder's name file: the driver that publishes its sensors.
        internal static string Driver(string monitor) => File.ReadAllText(Path.Combine(monitor, "name")).Trim();

        internal static HardwareType? GpuType(string driver)
        {
            switch (driver)
            {
                case "amdgpu": case "radeon": return HardwareType.GpuAmd;
                case "nouveau": case "nvidia": return HardwareType.GpuNvidia;
                case "i915": case "xe": return HardwareType.GpuIntel;
                default: return null;
            }
        }

        // temp*_input in millidegrees, named by temp*_label where there is one.
        internal static IEnumerable<Sensor> Temperatures(string monitor)
        {
            foreach (var input in Directory.GetFiles(monitor, "temp*_input").OrderBy(f => f))
            {
                string index = Path.GetFileName(input).Replace("temp", "").Replace("_input", "");
                string label = Path.Combine(monitor, "temp" + index + "_label");
                float value;
                try { value = float.Parse(File.ReadAllText(input).Trim()) / 1000f; } catch (IOException) { continue; }
                yield return new Sensor(File.Exists(label) ? File.ReadAllText(label).Trim() : "Temperature #" + index, SensorType.Temperature, value);
            }
        }
    }

    internal sealed class Sensor : ISensor
    {
        public Sensor(string name, SensorType type, float? value)
        {
            Name = name;
            SensorType = type;
            Value = value;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; }
    }

    internal abstract class Device : IHardware
    {
        public string Name { get; protected set; }
        public HardwareType HardwareType { get; protected set; }
        /// <summary>
        /// Sensors stay empty until the first Update, which builds new sensor objects each time.
        /// The library's hardware instead keeps the same sensors and refreshes their values.
        /// </summary>
        public ISensor[] Sensors { get; protected set; } = new ISensor[0];
        public IHardware[] SubHardware { get; } = new IHardware[0];
        public abstract void Update();
    }

    internal sealed class Cpu : Device
    {
        private static readonly string[] CpuDrivers = { "coretemp", "k10temp", "zenpower", "cpu_thermal" };
        private long[] _lastTimes;
        private float? _load;

        public Cpu()
        {
            HardwareType = HardwareType.Cpu;
            Name = CpuInfo().Where(l => l.Key == "model name").Select(l => l.Value).FirstOrDefault() ?? "CPU";
        }

        public override void Update()
        {
            var sensors = new List<ISensor>();
            int core = 0;
            foreach (var mhz in CpuInfo().Where(l => l.Key == "cpu MHz"))
                sensors.Add(new Sensor("CPU Core #" + ++core, SensorType.Clock, float.Parse(mhz.Value, System.Globalization.CultureInfo.InvariantCulture)));

            // Load over the time since the last update (since boot on the first): the share of
            // jiffies that were neither idle nor iowait. The guest columns are already in user time.
            long[] times = File.ReadLines(Machine.Hardware("proc/stat")).First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
            long[] delta = times.Select((t, i) => t - (_lastTimes?[i] ?? 0)).ToArray();
            long total = delta.Sum();
            if (total > 0) _load = 100f * (total - delta[3] - (delta.Length > 4 ? delta[4] : 0)) / total;
            _lastTimes = times;
            if (_load != null) sensors.Add(new Sensor("CPU Total", SensorType.Load, _load));

            foreach (var monitor in Computer.Monitors().Where(m => CpuDrivers.Contains(Computer.Driver(m))))
                sensors.AddRange(Computer.Temperatures(monitor));
            Sensors = sensors.ToArray();
        }

        private static IEnumerable<KeyValuePair<string, string>> CpuInfo() =>
            File.ReadLines(Machine.Hardware("proc/cpuinfo")).Where(l => l.Contains(":"))
                .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf(':')).Trim(), l.Substring(l.IndexOf(':') + 1).Trim()));
    }

    internal sealed class Gpu : Device
    {
        private readonly string _monitor;

        public Gpu(string monitor, string driver, HardwareType type)
        {
            _monitor = monitor;
            HardwareType = type;
            // The name is the driver's, such as amdgpu, whereas the library names the graphics
            // card itself.
            Name = driver;
        }

        public override void Update() => Sensors = Computer.Temperatures(_monitor).ToArray<ISensor>();
    }
}
