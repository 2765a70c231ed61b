/*
 * Reads battery data from the Linux sysfs power_supply directory. The first entry matching ADP*
 * (or else AC*) supplies the adapter's online flag, and the first BAT* entry supplies capacity and
 * charging status. When an entry is missing, the defaults set at the start are kept, and the
 * energy saver state is always Unknown.
 */
using System.IO;
using System.Linq;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Battery tracker for Desktop Linux
    /// </summary>
    /// <seealso cref="DesktopBatteryTracker" />
    internal class DesktopLinuxBatteryTracker : DesktopBatteryTracker
    {
        private const string PowerSupplyPath = "/sys/class/power_supply";

        protected override void GetBatteryInfo(out float chargeLevel, out BatteryPowerSources powerSource, out BatteryStates state, out EnergySaverStates energySaver)
        {
            chargeLevel = 1.0f;
            powerSource = BatteryPowerSources.Unknown;
            state = BatteryStates.Unknown;
            energySaver = EnergySaverStates.Unknown;

            // AC* is searched only when no ADP* directory exists.
            if (this.TryGetPath("ADP*", out string adapterPath) || this.TryGetPath("AC*", out adapterPath))
            {
                // Read adapter information
                var adapterPower = this.ReadFileProperty(adapterPath, "online");
                // Any content other than "1", such as "0", counts as running on battery.
                powerSource = adapterPower == "1" ? BatteryPowerSources.AC : BatteryPowerSources.Battery;
            }

            if (this.TryGetPath("BAT*", out string batteryPath))
            {
                // Read capacity percentage
                var batteryCapacity = this.ReadFileProperty(batteryPath, "capacity");
                // Capacity is a whole percentage, so "57" becomes 0.57.
                chargeLevel = int.Parse(batteryCapacity) / 100f;

                // Read charging state
                var batteryState = this.ReadFileProperty(batteryPath, "status");
                state = this.ParseBatteryState(batteryState);
            }
            else
            {
                // Without a battery directory the state is NotPresent, while the charge level
                // keeps its 1.0 default.
                state = BatteryStates.NotPresent;
            }
        }

        private bool TryGetPath(string searchPattern, out string path)
        {
            // Only the first matching directory returned is used, so with several batteries only
            // one is read.
            path = Directory.GetDirectories(PowerSupplyPath, searchPattern).FirstOrDefault();
            return path != null;
        }

        private string ReadFileProperty(string path, string filename)
        {
            var content = File.ReadAllText(Path.Combine(path, filename));
            // Drops the last character, which is the newline sysfs writes after each value. For
            // example, "Charging\n" becomes "Charging".
            return content.Substring(0, content.Length - 1);
        }

        private BatteryStates ParseBatteryState(string statusStr)
        {
            switch (statusStr)
            {
                case "Charging": return BatteryStates.Charging;
                case "Discharging": return BatteryStates.Discharging;
                case "Full": return BatteryStates.Full;
                case "Not charging": return BatteryStates.NotCharging;
                // Any other status text maps to Unknown.
                default: return BatteryStates.Unknown;
            }
        }
    }
}
