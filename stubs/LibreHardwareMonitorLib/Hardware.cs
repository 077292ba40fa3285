// Stand-in for LibreHardwareMonitorLib: only the members NorneRia uses (LhmBridge, LhmUpdateVisitor,
// PowerLhm). Hardware and sensors come from the fake PC's sensors.json ($FAKEPC); each Update moves a
// value by up to its "jitter", as real sensors drift between reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }
    public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }
    public interface IParameter { string Name { get; } float Value { get; } }
    public interface IComputer { void Traverse(IVisitor visitor); }
    public interface ISensor
    {
        Identifier Identifier { get; }
        SensorType SensorType { get; }
        string Name { get; }
        int Index { get; }
        bool IsDefaultHidden { get; }
        float? Value { get; }
    }
    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public class Identifier
    {
        readonly string path;
        public Identifier(string path) { this.path = path; }
        public override string ToString() { return path; }
    }

    class Sensor : ISensor
    {
        internal float Base, Jitter; internal bool HasValue;
        public Identifier Identifier { get; internal set; }
        public SensorType SensorType { get; internal set; }
        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public bool IsDefaultHidden { get; internal set; }
        public float? Value { get; internal set; }
    }

    class Hardware : IHardware
    {
        static readonly Random rnd = new Random();
        public string Name { get; internal set; }
        public HardwareType HardwareType { get; internal set; }
        public ISensor[] Sensors { get; internal set; }
        public IHardware[] SubHardware { get; internal set; }
        public void Update()
        {
            foreach (Sensor s in Sensors)
                if (s.HasValue) lock (rnd) s.Value = s.Base + (float)((rnd.NextDouble() * 2 - 1) * s.Jitter);
        }
        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }
    }

    public class Computer : IComputer
    {
        /// <summary>
        /// The Is…Enabled flags are read only inside Open, so changing one afterwards leaves
        /// Hardware unchanged. LibreHardwareMonitor instead adds or removes that hardware at once
        /// when a flag changes on an open Computer.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }
        public IList<IHardware> Hardware { get; private set; }

        public Computer() { Hardware = new List<IHardware>(); }

        public void Open()
        {
            Hardware = new List<IHardware>();
            string f = Path.Combine(Environment.GetEnvironmentVariable("FAKEPC") ?? ".", "sensors.json");
            if (!File.Exists(f)) return;
            int n = 0;
            foreach (object o in (IEnumerable)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(f)))
            {
                Hardware h = Make((Dictionary<string, object>)o, ref n);
                if (Enabled(h.HardwareType)) Hardware.Add(h);
            }
        }

        /// <summary>
        /// Close here only empties the list. A sensor keeps its last value until the next Open
        /// builds new objects.
        /// </summary>
        public void Close() { Hardware = new List<IHardware>(); }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor) { foreach (IHardware h in Hardware) h.Accept(visitor); }

        bool Enabled(HardwareType t)
        {
            switch (t)
            {
                case HardwareType.Cpu: return IsCpuEnabled;
                case HardwareType.GpuNvidia: case HardwareType.GpuAmd: case HardwareType.GpuIntel: return IsGpuEnabled;
                case HardwareType.Motherboard: return IsMotherboardEnabled;
                case HardwareType.Memory: return IsMemoryEnabled;
                case HardwareType.Storage: return IsStorageEnabled;
                case HardwareType.Battery: return IsBatteryEnabled;
                case HardwareType.Cooler: case HardwareType.EmbeddedController: return IsControllerEnabled;
                case HardwareType.Psu: return IsPsuEnabled;
                case HardwareType.Network: return IsNetworkEnabled;
                default: return IsPowerMonitorEnabled;
            }
        }

        static Hardware Make(Dictionary<string, object> d, ref int n)
        {
            var h = new Hardware { Name = (string)d["name"], HardwareType = (HardwareType)Enum.Parse(typeof(HardwareType), (string)d["type"]) };
            string id = "/" + h.HardwareType.ToString().ToLowerInvariant() + "/" + n++;
            var sensors = new List<ISensor>();
            object list;
            if (d.TryGetValue("sensors", out list))
                foreach (Dictionary<string, object> s in (IEnumerable)list)
                {
                    var t = (SensorType)Enum.Parse(typeof(SensorType), (string)s["type"]);
                    int idx = 0;
                    foreach (Sensor x in sensors) if (x.SensorType == t) idx++;
                    object v, j, hid;
                    s.TryGetValue("value", out v); s.TryGetValue("jitter", out j); s.TryGetValue("hidden", out hid);
                    var sn = new Sensor { SensorType = t, Name = (string)s["name"], Index = idx, IsDefaultHidden = hid is bool && (bool)hid,
                        HasValue = v != null, Base = Convert.ToSingle(v ?? 0), Jitter = Convert.ToSingle(j ?? 0),
                        Identifier = new Identifier(id + "/" + t.ToString().ToLowerInvariant() + "/" + idx) };
                    if (sn.HasValue) sn.Value = sn.Base;
                    sensors.Add(sn);
                }
            var subs = new List<IHardware>();
            if (d.TryGetValue("sub", out list))
                foreach (Dictionary<string, object> s in (IEnumerable)list) subs.Add(Make(s, ref n));
            h.Sensors = sensors.ToArray(); h.SubHardware = subs.ToArray();
            return h;
        }
    }
}
