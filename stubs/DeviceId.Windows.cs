// Replaces the DeviceId.Windows package (OnWindows, WindowsDeviceIdBuilder), which NuGet does
// not serve here; the DeviceId package itself is referenced and builds the id.
// A small stand-in written from this program's one caller (Globals.getWMInfo). There is no WMI
// under Mono, so each component reads the nearest fact of this Linux host instead, falling back
// to the machine id (or the machine name) so the id stays stable per machine.
using System;
using System.IO;
using System.Linq;
using DeviceId.Components;

namespace DeviceId
{
    public static class WindowsDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (builder == null) throw new ArgumentNullException(nameof(builder));
            windowsBuilderConfiguration?.Invoke(new WindowsDeviceIdBuilder(builder));
            return builder;
        }
    }

    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            this.baseBuilder = baseBuilder ?? throw new ArgumentNullException(nameof(baseBuilder));
        }

        public WindowsDeviceIdBuilder AddProcessorId()
        {
            baseBuilder.AddComponent("ProcessorId", new DeviceIdComponent(HostFacts.ProcessorId));
            return this;
        }

        public WindowsDeviceIdBuilder AddMotherboardSerialNumber()
        {
            baseBuilder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(HostFacts.MotherboardSerialNumber));
            return this;
        }

        public WindowsDeviceIdBuilder AddSystemDriveSerialNumber()
        {
            baseBuilder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(HostFacts.SystemDriveSerialNumber));
            return this;
        }
    }

    internal static class HostFacts
    {
        // Fields of the first processor in /proc/cpuinfo that name the chip (x86 and ARM);
        // clock speeds, core numbers and kernel-added flags are left out as they change.
        private static readonly string[] CpuKeys =
        {
            "vendor_id", "cpu family", "model", "model name", "stepping",
            "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision",
            "Hardware", "Serial"
        };

        // Serials firmware leaves in place of a real one.
        private static readonly string[] PlaceholderSerials =
        {
            "none", "default string", "to be filled by o.e.m.", "not specified", "not applicable",
            "n/a", "system serial number", "base board serial number", "0123456789"
        };

        public static string ProcessorId()
        {
            try
            {
                if (File.Exists("/proc/cpuinfo"))
                {
                    var parts = new System.Collections.Generic.List<string>();
                    foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
                    {
                        if (line.Trim().Length == 0)
                        {
                            if (parts.Count > 0) break; // first processor only
                            continue;
                        }
                        var colon = line.IndexOf(':');
                        if (colon < 0) continue;
                        var key = line.Substring(0, colon).Trim();
                        if (CpuKeys.Contains(key))
                            parts.Add(key + "=" + line.Substring(colon + 1).Trim());
                    }
                    if (parts.Count > 0) return string.Join(";", parts);
                }
            }
            catch (Exception)
            {
            }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? MachineId();
        }

        public static string MotherboardSerialNumber()
        {
            // board_serial is readable by root only; otherwise the machine id stands in.
            var serial = ReadFirstLine("/sys/class/dmi/id/board_serial");
            if (IsRealSerial(serial)) return serial;
            return MachineId();
        }

        public static string SystemDriveSerialNumber()
        {
            var disk = RootDisk();
            if (disk != null)
            {
                foreach (var file in new[] { "device/serial", "serial", "device/wwid" })
                {
                    var serial = ReadFirstLine(Path.Combine("/sys/block", disk, file));
                    if (IsRealSerial(serial)) return serial;
                }
            }

            var uuid = RootUuidFromFstab();
            if (!string.IsNullOrEmpty(uuid)) return uuid;
            return MachineId();
        }

        // The disk (a /sys/block name) holding the root filesystem, from /proc/mounts.
        private static string RootDisk()
        {
            try
            {
                if (!File.Exists("/proc/mounts") || !Directory.Exists("/sys/block")) return null;
                string device = null;
                foreach (var line in File.ReadAllLines("/proc/mounts"))
                {
                    var fields = line.Split(' ');
                    if (fields.Length > 1 && fields[1] == "/" && fields[0].StartsWith("/dev/", StringComparison.Ordinal))
                        device = fields[0]; // the last mount on / is the one in use
                }
                if (device == null) return null;

                var name = Path.GetFileName(device);
                if (Directory.Exists(Path.Combine("/sys/block", name))) return name;
                foreach (var disk in Directory.GetDirectories("/sys/block"))
                {
                    // A partition shows as a folder of its disk, e.g. /sys/block/sda/sda2.
                    if (Directory.Exists(Path.Combine(disk, name))) return Path.GetFileName(disk);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string RootUuidFromFstab()
        {
            try
            {
                if (!File.Exists("/etc/fstab")) return null;
                foreach (var line in File.ReadAllLines("/etc/fstab"))
                {
                    var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 1 && fields[1] == "/" && fields[0].StartsWith("UUID=", StringComparison.Ordinal))
                        return fields[0].Substring("UUID=".Length);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        internal static string MachineId()
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                var id = ReadFirstLine(path);
                if (!string.IsNullOrEmpty(id)) return id;
            }
            return Environment.MachineName;
        }

        private static bool IsRealSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial)) return false;
            if (serial.All(c => c == '0' || c == ' ')) return false;
            return !PlaceholderSerials.Contains(serial.ToLowerInvariant());
        }

        private static string ReadFirstLine(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (var reader = new StreamReader(path))
                {
                    return (reader.ReadLine() ?? "").Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
