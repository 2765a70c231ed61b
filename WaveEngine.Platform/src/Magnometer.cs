/*
 * Gives the platform magnetometer a start, stop and dispose lifecycle. Start requests Game-speed
 * sampling and hooks a handler that copies every reading into a field, which MagneticField
 * exposes. IsStarted guards against starting or stopping twice. If the platform reports the
 * feature as unsupported or not implemented, the exception is swallowed and the sensor remains
 * stopped. MagneticField reads zero before the first reading arrives, and after Stop it holds the
 * last value received.
 */
using System;
using WaveEngine.Mathematics;
using WaveEngine.Common;

namespace WaveEngine.Platform
{
    public class Magnometer : IDisposable
    {
        private Vector3 magneticField;

        /// <summary>
        /// Gets a value indicating whether the sensor is started.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Magnetic field in micro-teslas.
        /// </summary>
        public Vector3 MagneticField => this.magneticField;

        public void Start()
        {
            if (!this.IsStarted)
            {
                try
                {
                    Xamarin.Essentials.Magnetometer.Start(Xamarin.Essentials.SensorSpeed.Game);
                    Xamarin.Essentials.Magnetometer.ReadingChanged += Magnetometer_ReadingChanged;
                    // Reached only when sampling and subscription both succeeded, which keeps Stop
                    // from acting on a sensor that never started.
                    this.IsStarted = true;
                }
                catch (Xamarin.Essentials.FeatureNotSupportedException)
                {
                    // Feature not supported on device
                }
                catch (NotImplementedException)
                {
                    // Not implemented on this platform
                }
            }
        }

        public void Stop()
        {
            if (this.IsStarted)
            {
                Xamarin.Essentials.Magnetometer.Stop();
                Xamarin.Essentials.Magnetometer.ReadingChanged -= Magnetometer_ReadingChanged;
                this.IsStarted = false;
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Assigns each component separately into the engine vector, because the reading arrives in
        /// the platform's own vector type.
        /// </summary>
        private void Magnetometer_ReadingChanged(object sender, Xamarin.Essentials.MagnetometerChangedEventArgs e)
        {
            var magneticField = e.Reading.MagneticField;
            this.magneticField.X = magneticField.X;
            this.magneticField.Y = magneticField.Y;
            this.magneticField.Z = magneticField.Z;
        }
    }
}
