/*
 * Exercises WaveEngine.Platform services on a Linux desktop. Device info, the battery read from
 * /sys/class/power_supply and connectivity are compared with what the host reports. Connectivity
 * is also read on a thread whose synchronization context never runs posted work. Sensors and
 * vibration must do nothing and throw nothing, and AssetsDirectory path handling is checked over a
 * temporary folder. The battery and connectivity checks branch on the hardware the machine really
 * has.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WaveEngine.Common;
using WaveEngine.Platform;
using Xunit;

namespace WaveEngine.Platform.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void DeviceInfoReportsThisDesktop()
        {
            // Fixed to Linux, so it fails on any other operating system.
            Assert.Equal(PlatformType.Linux, DeviceInfo.PlatformType);
            Assert.Equal(PlatformFamily.Desktop, DeviceInfo.PlatformFamily);
            Assert.Equal(WaveEngine.Common.Input.DisplayOrientation.Unknown, DeviceInfo.DisplayOrientation);
        }

        [Fact]
        public void BatteryReadsTheLinuxPowerSupplyTree()
        {
            const string root = "/sys/class/power_supply";
            // The first BAT* folder, or null if the machine has none. GetDirectories throws if the
            // power_supply folder itself is missing.
            var batteryDir = Directory.GetDirectories(root, "BAT*").FirstOrDefault();

            using var battery = new Battery();

            Assert.True(battery.IsSupported);
            if (batteryDir == null)
            {
                Assert.Equal(BatteryStates.NotPresent, battery.State);
                // A machine with no battery must report full charge, 1.
                Assert.Equal(1f, battery.ChargeLevel);
            }
            else
            {
                // The capacity file holds a whole percentage: 87 should read as a charge level of
                // 0.87.
                var capacity = int.Parse(File.ReadAllText(Path.Combine(batteryDir, "capacity")).Trim());
                Assert.Equal(capacity / 100f, battery.ChargeLevel);
                Assert.NotEqual(BatteryStates.NotPresent, battery.State);
            }
        }

        [Fact]
        public void ConnectivityUsesThePluginPathAndAnswersWithoutThrowing()
        {
            using var connectivity = new Connectivity();

            Assert.True(connectivity.IsSupported);
            // Counts only interfaces that are up and are not loopback, the same test the expected
            // answer depends on.
            var up = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            if (up)
            {
                Assert.Contains(connectivity.NetworkAccess, new[] { NetworkAccess.Local, NetworkAccess.Internet });
            }
            else
            {
                Assert.Equal(NetworkAccess.None, connectivity.NetworkAccess);
                Assert.Empty(connectivity.ConnectionProfiles);
            }

            // Read on a UI thread, whose context runs nothing while the getter blocks it.
            var uiThread = new Thread(() =>
            {
                // Posted callbacks are dropped, so if the getter waited for work posted back to
                // this context while blocking the thread, it would never return.
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                using var onUiThread = new Connectivity();
                _ = onUiThread.NetworkAccess;
            });
            // A background thread, so a stuck getter cannot keep the test process alive after the
            // join times out.
            uiThread.IsBackground = true;
            uiThread.Start();
            Assert.True(uiThread.Join(TimeSpan.FromSeconds(15)), "NetworkAccess deadlocked on a thread with a synchronization context");
        }

        [Fact]
        public void SensorsStayStoppedWithDefaultReadingsWhereThePlatformHasNone()
        {
            using var accelerometer = new Accelerometer();
            using var compass = new Compass();
            using var gyroscope = new Gyroscope();
            using var magnometer = new Magnometer();
            using var orientation = new OrientationSensor();

            accelerometer.Start();
            compass.Start();
            gyroscope.Start();
            magnometer.Start();
            orientation.Start();
            // The second Start checks that starting an already started sensor also throws nothing.
            orientation.Start();

            Assert.False(accelerometer.IsStarted || compass.IsStarted || gyroscope.IsStarted || magnometer.IsStarted || orientation.IsStarted);
            // The three components add up to zero, which their default value of zero gives.
            Assert.Equal(0f, accelerometer.Acceleration.X + accelerometer.Acceleration.Y + accelerometer.Acceleration.Z);
            Assert.Equal(0f, compass.HeadingMagneticNorth);
            Assert.Equal(0f, gyroscope.AngularVelocity.Z);
            Assert.Equal(0f, magnometer.MagneticField.Y);
            // W of 1 is the identity quaternion, the default orientation.
            Assert.Equal(1f, orientation.Orientation.W);

            // Stop is called on sensors that never started, and must throw nothing.
            accelerometer.Stop();
            orientation.Stop();
        }

        [Fact]
        public void VibrationReturnsSilentlyWhereThePlatformHasNone()
        {
            // No asserts: the test passes if none of the calls throws.
            var vibration = new DeviceVibration();
            vibration.Vibrate();
            vibration.Vibrate(TimeSpan.FromMilliseconds(10));
            vibration.Cancel();
        }

        [Fact]
        public void AssetsDirectoryNamesAreRelativeToItsRoot()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
                File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
                File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "b");
                var assets = new AssetsDirectory(root);

                // Names are relative to the root and use '/' between folders, including the nested
                // sub/deep.
                Assert.Equal(new[] { "sub", "sub/deep" }, assets.EnumerateDirectories(string.Empty, "*", SearchOption.AllDirectories).OrderBy(d => d));
                // A trailing '/' on the folder name is accepted.
                Assert.Equal(new[] { "deep" }, assets.EnumerateDirectories("sub/", "*", SearchOption.TopDirectoryOnly));
                Assert.Equal(new[] { "b.txt" }, assets.EnumerateFiles("sub", "*.txt", SearchOption.TopDirectoryOnly));
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, assets.EnumerateFiles(string.Empty, "*.txt", SearchOption.AllDirectories).OrderBy(f => f));
                Assert.True(assets.Exists("a.txt"));
                Assert.True(assets.Exists("sub/b.txt"));
                // Exists is true only for files, not folders.
                Assert.False(assets.Exists("sub"));
                Assert.False(assets.Exists("missing.txt"));

                using (var reader = new StreamReader(assets.Open("a.txt")))
                {
                    Assert.Equal("hello", reader.ReadToEnd());
                }

                // A missing file throws FileNotFoundException rather than returning null.
                Assert.Throws<FileNotFoundException>(() => assets.Open("missing.txt"));
            }
            finally
            {
                // Deletes the temporary folder with everything in it, even when an assert failed.
                Directory.Delete(root, true);
            }
        }

        private sealed class BlockedContext : SynchronizationContext
        {
            /// <summary>
            /// Only Post is overridden: Send keeps the base behaviour, which runs the callback at
            /// once on the calling thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }
    }
}
