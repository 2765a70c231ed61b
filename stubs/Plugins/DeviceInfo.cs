// Stand-in for Plugin.DeviceInfo (not served): a small working replacement over .NET's own APIs,
// with only the members WaveEngine.Platform.DeviceInfo calls.
using System;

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
            public string Model => "Desktop";

            public string Manufacturer => "Unknown";

            public string DeviceName => Environment.MachineName;

            public string Version => Environment.OSVersion.Version.ToString();

            public Idiom Idiom => Idiom.Desktop;

            public bool IsDevice => true;
        }
    }
}
