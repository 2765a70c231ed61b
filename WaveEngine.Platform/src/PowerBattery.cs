/*
 * Declares enumerations for battery charge state and for the power source supplying the device,
 * each with Unknown as zero.
 */
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    public enum BatteryStates
    {
        Unknown = 0,
        Charging = 1,
        Discharging = 2,
        Full = 3,
        NotCharging = 4,
        NotPresent = 5
    }

    public enum BatteryPowerSources
    {
        Unknown = 0,
        Battery = 1,
        AC = 2,
        Usb = 3,
        Wireless = 4
    }
}
