using System;
using WaveEngine.Mathematics;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// This class provides support for the compass sensor.
    /// </summary>
    public class Compass : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the sensor is currently started.
        /// </summary>
        public bool IsStarted
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the compass's current heading to magnetic north in radians.
        /// </summary>
        public float HeadingMagneticNorth { get; private set; }

        /// <summary>
        /// Starts the sensor.
        /// </summary>
        public void Start()
        {
            if (!this.IsStarted)
            {
                try
                {
                    // The handler is attached only after Start succeeds. If the sensor is
                    // unsupported, the exception is swallowed, IsStarted stays false and a later
                    // Start may retry.
                    Xamarin.Essentials.Compass.Start(SensorSpeed.Game);
                    Xamarin.Essentials.Compass.ReadingChanged += this.Compass_ReadingChanged;
                    this.IsStarted = true;
                }
                catch (Exception ex) when (ex is FeatureNotSupportedException || ex is NotImplementedException)
                {

                }
            }            
        }

        /// <summary>
        /// Stop the sensor.
        /// </summary>
        public void Stop()
        {
            // Stop does nothing when not started, so Stop and Dispose may be called repeatedly.
            if (this.IsStarted)
            {
                Xamarin.Essentials.Compass.Stop();
                Xamarin.Essentials.Compass.ReadingChanged -= this.Compass_ReadingChanged;
                this.IsStarted = false;
            }            
        }

        /// <summary>
        /// Stop the sensor.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        private void Compass_ReadingChanged(object sender, CompassChangedEventArgs e)
        {
            // Essentials reports degrees, which are converted to radians, e.g. 90 becomes about
            // 1.5708.
            this.HeadingMagneticNorth = MathHelper.ToRadians(e.Reading.HeadingMagneticNorth);
        }
    }
}
