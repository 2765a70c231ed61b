using System;
using WaveEngine.Mathematics;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// This class provides support for the accelerometer sensor.
    /// </summary>
    public class Accelerometer : IDisposable
    {
        /// <summary>
        /// Holds the last converted reading and stays zero until the first ReadingChanged event.
        /// </summary>
        private Vector3 acceleration;

        /// <summary>
        /// Gets a value indicating whether the sensor is currently started.
        /// </summary>
        public bool IsStarted
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the accelerometer's current reading's details..
        /// </summary>
        public Vector3 Acceleration
        {
            get
            {
                return this.acceleration;
            }
        }

        /// <summary>
        /// Starts the sensor.
        /// </summary>
        public void Start()
        {            
            if (!this.IsStarted)
            {
                try
                {
                    // The handler is attached only after Start succeeds. On an unsupported
                    // platform the exception is swallowed, IsStarted stays false and Start may be
                    // called again.
                    Xamarin.Essentials.Accelerometer.Start(SensorSpeed.Game);
                    Xamarin.Essentials.Accelerometer.ReadingChanged += this.Accelerometer_ReadingChanged;
                    this.IsStarted = true;
                }
                catch (Exception ex) when (ex is FeatureNotSupportedException || ex is NotImplementedException)
                {
                }
            }            
        }

        /// <summary>
        /// Stops the sensor.
        /// </summary>
        public void Stop()
        {            
            // Stop does nothing when the sensor is not started, so Stop and Dispose can be called
            // repeatedly.
            if (this.IsStarted)
            {
                Xamarin.Essentials.Accelerometer.Stop();                
                Xamarin.Essentials.Accelerometer.ReadingChanged -= this.Accelerometer_ReadingChanged;                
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

        private void Accelerometer_ReadingChanged(object sender, AccelerometerChangedEventArgs e)
        {
            System.Numerics.Vector3 value = e.Reading.Acceleration;
            // X and Z are negated and Y is kept, mapping the sensor's axes to the engine's. A
            // reading of (1, 2, 3) is stored as (-1, 2, -3).
            this.acceleration.X = -value.X;
            this.acceleration.Y = value.Y;
            this.acceleration.Z = -value.Z;
        }
    }
}
