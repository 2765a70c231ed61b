/*
 * Wraps the platform gyroscope in an object that can be started, stopped and disposed. Start
 * begins sampling at Game speed and attaches a handler that copies each reading into a field, and
 * AngularVelocity returns that field. IsStarted makes repeated Start or Stop calls no-ops. If the
 * sensor is unsupported or not implemented, Start swallows the exception and IsStarted stays
 * false. AngularVelocity is zero until the first reading arrives, and it keeps the last reading
 * after Stop.
 */
using System;
using WaveEngine.Mathematics;
using WaveEngine.Common;

namespace WaveEngine.Platform
{
    public class Gyroscope : IDisposable
    {
        private Vector3 angularVelocity;

        /// <summary>
        /// Gets a value indicating whether the sensor is started.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Angular velocity in radians per second.
        /// </summary>
        public Vector3 AngularVelocity => this.angularVelocity;

        public void Start()
        {
            if (!this.IsStarted)
            {
                try
                {
                    Xamarin.Essentials.Gyroscope.Start(Xamarin.Essentials.SensorSpeed.Game);
                    Xamarin.Essentials.Gyroscope.ReadingChanged += Gyroscope_ReadingChanged;
                    // Set only after both calls succeed, so after a failed start Stop does
                    // nothing.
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
                Xamarin.Essentials.Gyroscope.Stop();
                Xamarin.Essentials.Gyroscope.ReadingChanged -= Gyroscope_ReadingChanged;
                this.IsStarted = false;
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Copies each component into the engine's own vector type, because the platform reading
        /// uses a different vector type.
        /// </summary>
        private void Gyroscope_ReadingChanged(object sender, Xamarin.Essentials.GyroscopeChangedEventArgs e)
        {
            var angularVelocity = e.Reading.AngularVelocity;
            this.angularVelocity.X = angularVelocity.X;
            this.angularVelocity.Y = angularVelocity.Y;
            this.angularVelocity.Z = angularVelocity.Z;
        }
    }
}
