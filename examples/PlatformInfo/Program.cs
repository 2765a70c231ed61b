// Calls each WaveEngine.Platform facade and prints what it reports on this machine.
using System;
using System.IO;
using WaveEngine.Platform;

Console.WriteLine("== DeviceInfo");
Console.WriteLine($"Model = {DeviceInfo.Model}, Manufacturer = {DeviceInfo.Manufacturer}, Name = {DeviceInfo.Name}, VersionString = {DeviceInfo.VersionString}");
Console.WriteLine($"PlatformType = {DeviceInfo.PlatformType}, PlatformFamily = {DeviceInfo.PlatformFamily}, DisplayOrientation = {DeviceInfo.DisplayOrientation}, IsPhysical = {DeviceInfo.IsPhysical}");

Console.WriteLine("== Battery");
// Battery, Connectivity and each sensor are created, read and disposed within one using block.
using (var battery = new Battery())
{
    Console.WriteLine($"IsSupported = {battery.IsSupported}, ChargeLevel = {battery.ChargeLevel}, PowerSource = {battery.PowerSource}, State = {battery.State}, EnergySaverStatus = {battery.EnergySaverStatus}");
}

Console.WriteLine("== Connectivity");
using (var connectivity = new Connectivity())
{
    // string.Join prints each profile's ToString separated by commas; an empty list prints as [].
    Console.WriteLine($"IsSupported = {connectivity.IsSupported}, ConnectionProfiles = [{string.Join(", ", connectivity.ConnectionProfiles)}], NetworkAccess = {connectivity.NetworkAccess}");
}

Console.WriteLine("== Sensors");
using (var accelerometer = new Accelerometer())
{
    // Start comes first so IsStarted shows the state after starting; the reading is taken at once,
    // with no wait for a sensor event.
    accelerometer.Start();
    Console.WriteLine($"Accelerometer: IsStarted = {accelerometer.IsStarted}, Acceleration = {accelerometer.Acceleration}");
}

using (var compass = new Compass())
{
    compass.Start();
    Console.WriteLine($"Compass: IsStarted = {compass.IsStarted}, HeadingMagneticNorth = {compass.HeadingMagneticNorth}");
}

using (var gyroscope = new Gyroscope())
{
    gyroscope.Start();
    Console.WriteLine($"Gyroscope: IsStarted = {gyroscope.IsStarted}, AngularVelocity = {gyroscope.AngularVelocity}");
}

using (var magnometer = new Magnometer())
{
    magnometer.Start();
    Console.WriteLine($"Magnometer: IsStarted = {magnometer.IsStarted}, MagneticField = {magnometer.MagneticField}");
}

using (var orientation = new OrientationSensor())
{
    orientation.Start();
    Console.WriteLine($"OrientationSensor: IsStarted = {orientation.IsStarted}, Orientation = {orientation.Orientation}");
}

Console.WriteLine("== DeviceVibration");
// The plain Vibrate, the one-second Vibrate and Cancel run back to back with no wait between them.
// The line printed afterwards only shows that the calls returned.
var vibration = new DeviceVibration();
vibration.Vibrate();
vibration.Vibrate(TimeSpan.FromSeconds(1));
vibration.Cancel();
Console.WriteLine("Vibrate(), Vibrate(1 s), Cancel() returned");

Console.WriteLine("== AssetsDirectory");
var assets = new AssetsDirectory();
// The empty path with pattern * and AllDirectories asks for every entry under the assets root,
// recursively, as Directory.EnumerateDirectories does for a folder.
Console.WriteLine($"Directories = [{string.Join(", ", assets.EnumerateDirectories(string.Empty, "*", SearchOption.AllDirectories))}]");
Console.WriteLine($"Files = [{string.Join(", ", assets.EnumerateFiles(string.Empty, "*", SearchOption.AllDirectories))}]");
Console.WriteLine($"Exists(a.txt) = {assets.Exists("a.txt")}");
// Disposing the reader also disposes the stream Open returns. Trim drops surrounding whitespace,
// such as a trailing newline, from the printed text.
using (var reader = new StreamReader(assets.Open("a.txt")))
{
    Console.WriteLine($"Open(a.txt) = {reader.ReadToEnd().Trim()}");
}
