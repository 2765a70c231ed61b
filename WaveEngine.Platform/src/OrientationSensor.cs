using System;
using Xamarin.Essentials;
using WaveEngine.Mathematics;
using WaveEngine.Common;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Converts the platform orientation quaternion into world space. The result is pre * reading *
    /// post, where pre depends on the display rotation at Start and post follows every later
    /// rotation change.
    /// </summary>
    public class OrientationSensor : IDisposable
    {
        private Quaternion preOrientationCorrection;
        private Quaternion postOrientationCorrection;
        private Quaternion orientation;

        /// <summary>
        /// Gets a value indicating whether the sensor is started.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Rotate matrix between the device's physical coordinate system and the world's coordinate system.
        /// </summary>
        public Quaternion Orientation => this.orientation;

        public OrientationSensor()
        {
            // Identity until the first reading arrives, so consumers never see a zero quaternion.
            this.orientation = Quaternion.Identity;
        }

        public void Start()
        {
            if (!this.IsStarted)
            {
                try
                {
                    // Both corrections must exist before the first reading is processed. They are
                    // computed from the rotation at start time.
                    var currentOrientation = DeviceDisplay.MainDisplayInfo.Rotation;
                    this.CalculatePreOrientationOffset(currentOrientation);
                    this.CalculatePostOrientationOffset(currentOrientation);

                    Xamarin.Essentials.OrientationSensor.Start(SensorSpeed.Game);
                    Xamarin.Essentials.OrientationSensor.ReadingChanged += this.OrientationSensor_ReadingChanged;
                    DeviceDisplay.MainDisplayInfoChanged += this.DeviceDisplay_MainDisplayInfoChanged;

                    this.IsStarted = true;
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

        public void Stop()
        {
            if (this.IsStarted)
            {
                Xamarin.Essentials.OrientationSensor.Stop();
                Xamarin.Essentials.OrientationSensor.ReadingChanged -= this.OrientationSensor_ReadingChanged;
                DeviceDisplay.MainDisplayInfoChanged -= this.DeviceDisplay_MainDisplayInfoChanged;

                this.IsStarted = false;
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void CalculatePreOrientationOffset(DisplayRotation currentRotation)
        {
            // https://developer.xamarin.com/api/type/Android.Hardware.SensorManager/
            // The world is defined with the X axis in the East direction, the Y axis in the 
            // geometrical North direction (not the magnetic North), and the Z axis pointing 
            // towards the sky and perpendicular to the ground.

            // On the phone, the X axis is in the direction of the short side of the display,
            // Y is in the direction of the long side of the display and Z axis is perpendicular
            // to the display, with the positive direction coming out the screen towards the user.
            this.preOrientationCorrection = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathHelper.PiOver2);
            // On every platform except Android, a display rotated 90 or 270 degrees adds a further
            // quarter-turn about Y. The pre-correction is fixed at Start and is not recomputed
            // when the display rotates.
            if (DeviceInfo.PlatformType != PlatformType.Android)
            {
                if (currentRotation == DisplayRotation.Rotation90)
                {
                    this.preOrientationCorrection = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathHelper.PiOver2) * this.preOrientationCorrection;
                }
                else if (currentRotation == DisplayRotation.Rotation270)
                {
                    this.preOrientationCorrection = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -MathHelper.PiOver2) * this.preOrientationCorrection;
                }
            }
        }

        private void CalculatePostOrientationOffset(DisplayRotation currentRotation)
        {
            // Counter-rotates about the screen normal: Rotation90 gives -pi/2 about Z and
            // Rotation270 gives +pi/2. Rotation180 is treated like Rotation0.
            switch (currentRotation)
            {
                case DisplayRotation.Rotation90:
                    this.postOrientationCorrection = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathHelper.PiOver2);
                    break;

                case DisplayRotation.Rotation270:
                    this.postOrientationCorrection = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
                    break;

                case DisplayRotation.Rotation0:
                default:
                    this.postOrientationCorrection = Quaternion.Identity;
                    break;
            }
        }

        private void OrientationSensor_ReadingChanged(object sender, OrientationSensorChangedEventArgs e)
        {
            var q = e.Reading.Orientation;
            Quaternion orientation = new Quaternion(q.X, q.Y, q.Z, q.W);

            // Order matters because quaternion multiplication is not commutative. The
            // pre-correction goes on the left and the post-correction on the right.
            Quaternion.Multiply(ref this.preOrientationCorrection, ref orientation, out orientation);
            Quaternion.Multiply(ref orientation, ref this.postOrientationCorrection, out orientation);

            this.orientation = orientation;
        }

        /// <summary>
        /// Only the post-correction is updated here. The pre-correction keeps the value computed at
        /// Start.
        /// </summary>
        private void DeviceDisplay_MainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            this.CalculatePostOrientationOffset(e.DisplayInfo.Rotation);
        }
    }
}
