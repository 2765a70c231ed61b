/*
 * Runs a background poll that reads platform battery data every 2000 ms and raises events only
 * when the reading differs from what the owning Battery currently holds. Battery's handlers copy
 * each reported value back into Battery, so later comparisons are made against the last values
 * reported. Start is called once. It reads immediately and then loops until Dispose cancels the
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Desktop battery tracker base class (Windows, Linux)
    /// </summary>
    internal abstract class DesktopBatteryTracker : IDisposable
    {
        private const int TrackerMillisecondsDelay = 2000;

        private CancellationTokenSource cancellationTokenSource;
        private Task batteryTrackerTask;

        private Battery battery;

        protected abstract void GetBatteryInfo(out float chargeLevel, out BatteryPowerSources powerSource, out BatteryStates state, out EnergySaverStates energySaver);

        internal event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged;

        internal event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged;
        
        public void Start(Battery battery)
        {
            // A non-null battery field marks the tracker as started, so a second Start throws.
            if (this.battery != null)
            {
                throw new InvalidOperationException("Tracker already started");
            }

            this.battery = battery;

            // The first read runs synchronously, so Battery receives values before its constructor
            // returns.
            this.CheckBatteryStatus();

            this.cancellationTokenSource = new CancellationTokenSource();
            // With an async lambda, the LongRunning task ends at the first await, and later
            // iterations continue on thread-pool threads.
            this.batteryTrackerTask = Task.Factory.StartNew(async () =>
            {
                while (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(TrackerMillisecondsDelay);
                    this.CheckBatteryStatus();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The loop tests cancellation only after a delay and a check, so one more
        /// CheckBatteryStatus can run up to 2000 ms after Dispose.
        /// </summary>
        public void Dispose() => this.cancellationTokenSource.Cancel();

        private void CheckBatteryStatus()
        {
            this.GetBatteryInfo(out float chargeLevel, out BatteryPowerSources powerSource, out BatteryStates state, out EnergySaverStates energySaver);
            
            // The comparison is exact. For example, a change from 0.80 to 0.81 raises the event.
            if (this.battery.ChargeLevel != chargeLevel || this.battery.PowerSource != powerSource || this.battery.State != state)
            {
                // Engine enums are cast to the Essentials enums by numeric value, and Battery
                // casts them back the same way.
                this.BatteryInfoChanged?.Invoke(this, new BatteryInfoChangedEventArgs(chargeLevel, (BatteryState)state, (BatteryPowerSource)powerSource));
            }

            if (this.battery.EnergySaverStatus != energySaver)
            {
                this.EnergySaverStatusChanged?.Invoke(this, new EnergySaverStatusChangedEventArgs((EnergySaverStatus)energySaver));
            }
        }
    }
}
