using System;
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace PCHealthLab.Diagnostics
{
    // LibreHardwareMonitor behind an open check: a library that fails to open leaves no computer to
    // read, and the reason is kept in OpenError.

    internal sealed class HardwareSensors : IDisposable
    {
        // Whether the PawnIO driver package has an uninstall entry.
        public static bool PawnIoInstalled { get { return PawnIoVersion != null; } }

        // The DisplayVersion of PawnIO's uninstall entry, or null when there is none. The 64-bit
        // registry view is tried first, then the default one.
        public static string PawnIoVersion
        {
            get
            {
                // Registry64 reaches the native uninstall key from a 32-bit process; Default is
                // the fallback where that view is unavailable.
                foreach ( var view in new[] { RegistryView.Registry64, RegistryView.Default } )
                {
                    try
                    {
                        using ( var machine = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, view ) )
                        using ( var uninstall = machine.OpenSubKey( @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO" ) )
                        {
                            var version = uninstall?.GetValue( "DisplayVersion" ) as string;
                            // A blank or whitespace-only value counts as not installed.
                            if ( version != null && version.Trim().Length > 0 ) return version.Trim();
                        }
                    }
                    catch { }
                }
                return null;
            }
        }

        private Computer _computer;
        public string OpenError { get; private set; }

        /// <summary>
        /// Returns false and leaves the computer null when the library fails to open, so later
        /// reads return empty results.
        /// </summary>
        public bool Open()
        {
            try
            {
                _computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
                _computer.Open();
                return true;
            }
            catch ( Exception exception )
            {
                OpenError = exception.Message;
                _computer = null;
                return false;
            }
        }

        public sealed class Reading
        {
            public string CpuName;
            public double? CpuTempC;
            public string CpuTempSensor;
            public double? CpuHottestCoreC;

            /// <summary>
            /// Taken from the highest non-bus clock sensor at read time, not an average.
            /// </summary>
            public double? CpuClockMhz;   // the core clock REPORTED RIGHT NOW, highest core
            public double? CpuLoadPercent;

            public string GpuName;
            public double? GpuTempC;
            public double? GpuHotSpotC;
            public double? GpuLoadPercent;

            public double? GpuClockMhz;
        }

        /// <summary>
        /// Fields stay null where no sensor supplied a value; an unopened library gives an all-null
        /// reading.
        /// </summary>
        public Reading Read()
        {
            var reading = new Reading();
            if ( _computer == null ) return reading;

            // An NVIDIA or AMD GPU takes precedence over Intel graphics.
            IHardware gpu = null;
            foreach ( var hardware in _computer.Hardware )
            {
                // Each hardware item is refreshed before its sensors are read; one that throws on
                // update is skipped entirely.
                try
                {
                    hardware.Update();
                    foreach ( var sub in hardware.SubHardware ) sub.Update();
                }
                catch
                {
                    continue;
                }

                switch ( hardware.HardwareType )
                {
                    case HardwareType.Cpu:
                        ReadCpu( hardware, reading );
                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                        // A later NVIDIA or AMD device replaces an earlier one, so with two
                        // discrete GPUs the last enumerated wins.
                        gpu = hardware;
                        break;
                    case HardwareType.GpuIntel:
                        if ( gpu == null ) gpu = hardware;
                        break;
                }
            }

            if ( gpu != null ) ReadGpu( gpu, reading );

            return reading;
        }

        // Intel and AMD publish temperature sensors under sub-names that differ by generation,
        // motherboard and monitoring chip. The CPU readout prefers Package, then Tctl/Tdie, then
        // Core Max, then the hottest core, and names the sensor it came from; Package is preferred
        // because it is the number that pairs with TjMax, while the per-core values can read hotter
        // under load.
        private static void ReadCpu( IHardware cpu, Reading r )
        {
            r.CpuName = cpu.Name;

            // Zero or negative values are dropped as unreported sensors, so a sensor reading 0
            // never becomes the temperature.
            var temps = cpu.Sensors
                .Where( s => s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value.Value > 0 )
                .ToList();

            var pick = temps.FirstOrDefault( s => s.Name.IndexOf( "Package", StringComparison.OrdinalIgnoreCase ) >= 0 )
                    ?? temps.FirstOrDefault( s => s.Name.IndexOf( "Tctl", StringComparison.OrdinalIgnoreCase ) >= 0 ||
                                                 s.Name.IndexOf( "Tdie", StringComparison.OrdinalIgnoreCase ) >= 0 )
                    ?? temps.FirstOrDefault( s => s.Name.Equals( "Core Max", StringComparison.OrdinalIgnoreCase ) );

            var cores = temps.Where( s =>
                s.Name.StartsWith( "CPU Core #", StringComparison.OrdinalIgnoreCase ) ||
                s.Name.StartsWith( "Core #", StringComparison.OrdinalIgnoreCase ) ).ToList();
            // Hottest core is recorded independently of which sensor is picked as the CPU
            // temperature.
            if ( cores.Count > 0 ) r.CpuHottestCoreC = cores.Max( s => s.Value.Value );

            // Without a named package-level sensor, the hottest core is used, then whatever
            // temperature is first.
            if ( pick == null )
                pick = cores.Count > 0 ? cores.OrderByDescending( s => s.Value ).First() : temps.FirstOrDefault();

            if ( pick != null )
            {
                r.CpuTempC = pick.Value;
                r.CpuTempSensor = pick.Name;
            }

            // Clock: the highest clock sensor that is not the bus clock.
            var cpuClocks = cpu.Sensors.Where( s =>
                s.SensorType == SensorType.Clock && s.Value.HasValue && s.Value.Value > 0 &&
                s.Name.IndexOf( "Bus", StringComparison.OrdinalIgnoreCase ) < 0 ).ToList();
            if ( cpuClocks.Count > 0 ) r.CpuClockMhz = cpuClocks.Max( s => s.Value.Value );

            // Only the aggregate load sensor is used; per-core loads are ignored.
            var cpuLoad = cpu.Sensors.FirstOrDefault( s =>
                s.SensorType == SensorType.Load && s.Name.Equals( "CPU Total", StringComparison.OrdinalIgnoreCase ) )?.Value;
            if ( cpuLoad.HasValue ) r.CpuLoadPercent = cpuLoad.Value;
        }

        // Hot spot is reported on its own and is the core temperature's last resort only: on hardware
        // that exposes it, it reads above the core figure.
        private static void ReadGpu( IHardware gpu, Reading r )
        {
            r.GpuName = gpu.Name;

            var temps = gpu.Sensors
                .Where( s => s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value.Value > 0 )
                .ToList();

            // A sensor named for the core first, then any that is not the hot spot, then any at all.
            var core = temps.FirstOrDefault( s => s.Name.IndexOf( "Core", StringComparison.OrdinalIgnoreCase ) >= 0 )
                    ?? temps.FirstOrDefault( s => s.Name.IndexOf( "Hot Spot", StringComparison.OrdinalIgnoreCase ) < 0 )
                    ?? temps.FirstOrDefault();
            if ( core != null ) r.GpuTempC = core.Value;

            // Junction is accepted as an alternative name for the hot spot sensor.
            var hot = temps.FirstOrDefault( s =>
                s.Name.IndexOf( "Hot Spot", StringComparison.OrdinalIgnoreCase ) >= 0 ||
                s.Name.IndexOf( "Junction", StringComparison.OrdinalIgnoreCase ) >= 0 )?.Value;
            if ( hot.HasValue ) r.GpuHotSpotC = hot.Value;

            // Only the first clock whose name contains Core is used, not the highest.
            var clock = gpu.Sensors.FirstOrDefault( s =>
                s.SensorType == SensorType.Clock && s.Value.HasValue && s.Value.Value > 0 &&
                s.Name.IndexOf( "Core", StringComparison.OrdinalIgnoreCase ) >= 0 )?.Value;
            if ( clock.HasValue ) r.GpuClockMhz = clock.Value;

            // Loads of 0 are kept here, unlike temperatures, since an idle GPU reads 0 percent.
            var loads = gpu.Sensors.Where( s => s.SensorType == SensorType.Load && s.Value.HasValue ).ToList();
            var load = ( loads.FirstOrDefault( s => s.Name.Equals( "GPU Core", StringComparison.OrdinalIgnoreCase ) )
                    ?? loads.FirstOrDefault( s => s.Name.Equals( "D3D 3D", StringComparison.OrdinalIgnoreCase ) ) )?.Value;
            if ( load.HasValue ) r.GpuLoadPercent = load.Value;
        }

        // Every GPU LibreHardwareMonitor found, one line per sensor including those of its
        // sub-hardware. On a machine where no GPU was enumerated the report says so and lists the
        // hardware that was seen instead.
        public IEnumerable<string> DescribeGpuSensors()
        {
            if ( _computer == null ) yield break;
            var gpus = _computer.Hardware.Where( h =>
                h.HardwareType == HardwareType.GpuNvidia || h.HardwareType == HardwareType.GpuAmd || h.HardwareType == HardwareType.GpuIntel )
                .ToList();
            if ( gpus.Count == 0 )
            {
                yield return "the sensor library enumerated no GPU at all (hardware seen: " +
                             string.Join( ", ", _computer.Hardware.Select( h => h.HardwareType.ToString() + " \"" + h.Name + "\"" ) ) + ")";
                yield break;
            }

            foreach ( var gpu in gpus )
            {
                // Sensors of sub-hardware are listed with their parent GPU.
                var sensors = gpu.Sensors.Concat( gpu.SubHardware.SelectMany( s => s.Sensors ) ).ToList();
                yield return gpu.HardwareType + " \"" + gpu.Name + "\": " + sensors.Count + " sensor(s)" +
                             ( sensors.Count == 0 ? " - the vendor API gave the library nothing" : "" );
                foreach ( var s in sensors.OrderBy( s => s.SensorType ).ThenBy( s => s.Name ) )
                    yield return "   " + s.SensorType + " \"" + s.Name + "\" = " + ( s.Value.HasValue ? s.Value.Value.ToString( "0.##" ) : "null" );
            }
        }

        public void Dispose()
        {
            // Close errors are swallowed so disposal always completes and clears the computer.
            try { _computer?.Close(); } catch { }
            _computer = null;
        }
    }
}
