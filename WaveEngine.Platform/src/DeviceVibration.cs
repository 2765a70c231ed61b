using System;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Errors from unsupported devices or platforms are swallowed, so calls are silent no-ops
    /// there.
    /// </summary>
    public class DeviceVibration
    {
        public void Vibrate()
        {
            // Default duration is 500 ms.
            this.Vibrate(TimeSpan.FromMilliseconds(500));
        }

        public void Vibrate(TimeSpan duration)
        {
            try
            {
                Vibration.Vibrate(duration);
            }
            catch (FeatureNotSupportedException)
            {
                // Feature not supported on device
            }
            catch (NotImplementedException)
            {
                // Not implemented on this platform
            }
        }

        public void Cancel()
        {
            try
            {
                Vibration.Cancel();
            }
            catch (FeatureNotSupportedException)
            {
                // Feature not supported on device
            }
            catch (NotImplementedException)
            {
                // Not implemented on this platform
            }
        }
    }
}
