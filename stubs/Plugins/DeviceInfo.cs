// Stand-in for Plugin.DeviceInfo (not served): a small working replacement over .NET's own APIs
// and the firmware's names for the machine, with only the members WaveEngine.Platform.DeviceInfo
// calls.
using System;
using System.IO;
using Microsoft.Win32;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Idiom { Tablet, Desktop, TV }

    public interface IDeviceInfo
    {
        string Model { get; }

        string Manufacturer { get; }

        string DeviceName { get; }

        string Version { get; }

        Idiom Idiom { get; }

        bool IsDevice { get; }
    }
}

namespace Plugin.DeviceInfo
{
    using Plugin.DeviceInfo.Abstractions;

    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new DesktopDeviceInfo();

        private sealed class DesktopDeviceInfo : IDeviceInfo
        {
            public string Model => Firmware("product_name", "SystemProductName");

            public string Manufacturer => Firmware("sys_vendor", "SystemManufacturer");

            public string DeviceName => Environment.MachineName;

            public string Version => Environment.OSVersion.Version.ToString();

            public Idiom Idiom => Idiom.Desktop;

            public bool IsDevice => true;

            /// <summary>
            /// The firmware's name: /sys/class/dmi/id on Linux, the BIOS key of the registry on
            /// Windows; "Unknown" where the system names none.
            /// </summary>
            private static string Firmware(string dmiFile, string biosValue)
            {
                string value = null;
                var dmiPath = Path.Combine("/sys/class/dmi/id", dmiFile);
                if (OperatingSystem.IsWindows())
                {
                    value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", biosValue, null) as string;
                }
                else if (File.Exists(dmiPath))
                {
                    value = File.ReadAllText(dmiPath);
                }

                return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
            }
        }
    }
}
