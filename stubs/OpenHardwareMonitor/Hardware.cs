// Replacement for OpenHardwareMonitorLib (not served by NuGet), with only the members that
// SystemStatsOHM calls. The sensors are a device this machine lacks: they are read from a text
// file that stands in for the hardware, named by OHM_SENSORS, else sensors.txt beside the program.
// One sensor a line: HardwareType|hardware name|SensorType|sensor name|value; a line that starts
// with '#' is a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    /// <summary>
    /// Only three hardware types here, while the enum in OpenHardwareMonitorLib has more, such as
    /// Mainboard and HDD.
    /// </summary>
    public enum HardwareType { CPU, GpuNvidia, GpuAti }

    /// <summary>
    /// Only three sensor types here, while the enum in OpenHardwareMonitorLib also has Voltage,
    /// Fan, Power and others.
    /// </summary>
    public enum SensorType { Clock, Load, Temperature }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private List<IHardware> all = new List<IHardware>();

        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }

        public IHardware[] Hardware =>
            all.Where(h => h.HardwareType == HardwareType.CPU ? CPUEnabled : GPUEnabled).ToArray();

        public void Open()
        {
            all = SensorFile.Read()
                .GroupBy(line => (line.Type, line.Name))
                .Select(group => (IHardware)new Hardware(group.Key.Type, group.Key.Name,
                    group.Select(line => new Sensor(line.SensorType, line.SensorName, line.Value)).ToArray()))
                .ToList();
        }

        public void Close()
        {
            all.Clear();
        }
    }

    internal class Hardware : IHardware
    {
        public Hardware(HardwareType type, string name, Sensor[] sensors)
        {
            HardwareType = type;
            Name = name;
            Sensors = sensors;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public ISensor[] Sensors { get; }

        public void Update()
        {
            foreach (var line in SensorFile.Read().Where(l => l.Type == HardwareType && l.Name == Name))
            {
                foreach (Sensor sensor in Sensors)
                {
                    if (sensor.SensorType == line.SensorType && sensor.Name == line.SensorName)
                    {
                        sensor.Read(line.Value);
                    }
                }
            }
        }
    }

    internal class Sensor : ISensor
    {
        public Sensor(SensorType type, string name, float? value)
        {
            SensorType = type;
            Name = name;
            Read(value);
        }

        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        internal void Read(float? value)
        {
            Value = value;
            if (value != null)
            {
                Min = Min == null ? value : Math.Min(Min.Value, value.Value);
                Max = Max == null ? value : Math.Max(Max.Value, value.Value);
            }
        }
    }

    internal static class SensorFile
    {
        internal static IEnumerable<(HardwareType Type, string Name, SensorType SensorType, string SensorName, float? Value)> Read()
        {
            string path = Environment.GetEnvironmentVariable("OHM_SENSORS");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "sensors.txt");
            }
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
                float? value = f[4].Length == 0 ? null : float.Parse(f[4], CultureInfo.InvariantCulture);
                yield return (Enum.Parse<HardwareType>(f[0]), f[1], Enum.Parse<SensorType>(f[2]), f[3], value);
            }
        }
    }
}
