// Stand-in for WMI (System.Management), for running the program on Linux. Win32_Processor has one
// instance per processor in /proc/cpuinfo; its ProcessorId is made from that processor's
// identification lines (x86: cpu family, model, stepping; Arm: CPU implementer, CPU variant,
// CPU part, CPU revision) as upper-case hex. Any other class has no instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects = new List<ManagementObject>();

        internal void Add(ManagementObject mo) { objects.Add(mo); }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementClass
    {
        static readonly string[] idKeys = { "cpu family", "model", "stepping", "CPU implementer", "CPU variant", "CPU part", "CPU revision" };

        readonly string path;

        public ManagementClass(string path) { this.path = path; }

        public ManagementObjectCollection GetInstances()
        {
            ManagementObjectCollection moc = new ManagementObjectCollection();
            if (path != "Win32_Processor")
                return moc;
            // Processors are separated by blank lines.
            foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!block.StartsWith("processor"))
                    continue;
                string id = "";
                foreach (string line in block.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0 || Array.IndexOf(idKeys, line.Substring(0, colon).Trim()) < 0)
                        continue;
                    string value = line.Substring(colon + 1).Trim();
                    id += value.StartsWith("0x")
                        ? long.Parse(value.Substring(2), NumberStyles.HexNumber).ToString("X")
                        : long.Parse(value).ToString("X");
                }
                ManagementObject mo = new ManagementObject();
                mo["ProcessorId"] = id;
                moc.Add(mo);
            }
            return moc;
        }
    }
}
