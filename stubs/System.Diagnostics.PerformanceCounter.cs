// Replacement for the two Windows performance counters Globals reads ("Memory"/"Available MBytes"
// and "Processor"/"% Processor Time"): mono answers the memory one with 0, so both are read from
// Linux's /proc here.
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter
    {
        private readonly string counterName;
        private long[] lastCpu;

        public PerformanceCounter(string categoryName, string counterName) : this(categoryName, counterName, "")
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            this.counterName = counterName;
        }

        public float NextValue()
        {
            if (counterName == "Available MBytes")
            {
                string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:"));
                return long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024f;
            }
            // The busy share of the processor time since the previous call; the first call gives 0.
            long[] cpu = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            float value = 0;
            if (lastCpu != null)
            {
                long total = cpu.Sum() - lastCpu.Sum();
                long idle = cpu[3] + cpu[4] - lastCpu[3] - lastCpu[4];
                value = total > 0 ? 100f * (total - idle) / total : 0;
            }
            lastCpu = cpu;
            return value;
        }
    }
}
