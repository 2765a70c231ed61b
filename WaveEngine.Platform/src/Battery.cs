using System;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// This class provides information about the battery power available on the device.
    /// </summary>
    public class Battery : IDisposable
    {
        private DesktopBatteryTracker? desktopBatteryTracker;

        /// <summary>
        /// Initializes a new instance of the Battery class.
        /// </summary>
        public Battery()
        {
            // These defaults are reported when no source is available: full charge and every state
            // Unknown.
            this.ChargeLevel = 1.0f;
            this.PowerSource = BatteryPowerSources.Unknown;
            this.State = BatteryStates.Unknown;
            this.EnergySaverStatus = EnergySaverStates.Unknown;
            this.IsSupported = false;

            // Only Windows and Linux desktops get a tracker. Other desktop platforms keep the
            // defaults and IsSupported stays false.
            if (DeviceInfo.PlatformFamily == Common.PlatformFamily.Desktop)
            {
                if (DeviceInfo.PlatformType == Common.PlatformType.Windows)
                {
                    this.desktopBatteryTracker = new DesktopWinBatteryTracker();
                }
                else if (DeviceInfo.PlatformType == Common.PlatformType.Linux)
                {
                    this.desktopBatteryTracker = new DesktopLinuxBatteryTracker();
                }

                if (this.desktopBatteryTracker != null)
                {
                    // Handlers are attached before Start because Start performs a first check at
                    // once, and the events it raises fill in the initial values.
                    this.desktopBatteryTracker.BatteryInfoChanged += this.Battery_BatteryInfoChanged;
                    this.desktopBatteryTracker.EnergySaverStatusChanged += this.Battery_EnergySaverStatusChanged;
                    this.desktopBatteryTracker.Start(this);
                    this.IsSupported = true;
                }
            }
            else
            {
                // If any Essentials property throws as unsupported, no handler is attached and
                // IsSupported stays false. Values read before the throw are kept.
                try
                {
                    this.ChargeLevel = (float)Xamarin.Essentials.Battery.ChargeLevel;
                    this.PowerSource = (BatteryPowerSources)Xamarin.Essentials.Battery.PowerSource;
                    this.State = (BatteryStates)Xamarin.Essentials.Battery.State;
                    this.EnergySaverStatus = (EnergySaverStates)Xamarin.Essentials.Battery.EnergySaverStatus;

                    Xamarin.Essentials.Battery.BatteryInfoChanged += this.Battery_BatteryInfoChanged;
                    Xamarin.Essentials.Battery.EnergySaverStatusChanged += this.Battery_EnergySaverStatusChanged;
                    this.IsSupported = true;
                }
                catch (Exception ex) when (ex is FeatureNotSupportedException || ex is NotImplementedException)
                {
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the battery is supported.
        /// </summary>
        public bool IsSupported { get; private set; }

        /// <summary>
        /// Gets the charge percentage.
        /// </summary>
        public float ChargeLevel { get; private set; }

        /// <summary>
        /// Raised when charge level or state changed.
        /// </summary>
        public event EventHandler? BatteryInfoChanged;

        /// <summary>
        /// Raised when the energy saver status changed
        /// </summary>
        public event EventHandler? EnergySaverStatusChanged;

        /// <summary>
        /// Gets the current power source of the device.
        /// </summary>
        public BatteryPowerSources PowerSource { get; private set; }

        /// <summary>
        /// Gets the battery state.
        /// </summary>
        public BatteryStates State { get; private set; }

        /// <summary>
        /// Gets the status of battery saver, if supported on the deviice.
        /// </summary>
        public EnergySaverStates EnergySaverStatus { get; private set; }

        /// <summary>
        /// On desktop this runs on the tracker's polling thread, so BatteryInfoChanged may be
        /// raised off the main thread.
        /// </summary>
        private void Battery_BatteryInfoChanged(object? sender, BatteryInfoChangedEventArgs e)
        {
            // Properties are updated before the event so listeners read the new values. The
            // tracker compares against them, so the same change is not reported again.
            this.ChargeLevel = (float)e.ChargeLevel;
            this.PowerSource = (BatteryPowerSources)e.PowerSource;
            this.State = (BatteryStates)e.State;

            this.BatteryInfoChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Battery_EnergySaverStatusChanged(object? sender, EnergySaverStatusChangedEventArgs e)
        {
            this.EnergySaverStatus = (EnergySaverStates)e.EnergySaverStatus;
            this.EnergySaverStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Release the battery resources.
        /// </summary>
        public void Dispose()
        {
            // The tracker's polling loop is stopped after detaching. On other platforms only the
            // Essentials handlers are removed.
            if (this.desktopBatteryTracker != null)
            {
                this.desktopBatteryTracker.BatteryInfoChanged -= this.Battery_BatteryInfoChanged;
                this.desktopBatteryTracker.EnergySaverStatusChanged -= this.Battery_EnergySaverStatusChanged;
                this.desktopBatteryTracker.Dispose();
            }
            else
            {
                Xamarin.Essentials.Battery.BatteryInfoChanged -= this.Battery_BatteryInfoChanged;
                Xamarin.Essentials.Battery.EnergySaverStatusChanged -= this.Battery_EnergySaverStatusChanged;
            }            
        }
    }
}
