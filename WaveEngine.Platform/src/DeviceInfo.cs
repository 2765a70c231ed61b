/*
 * Exposes read-only facts about the running device through static properties. Model, manufacturer,
 * name and version are read from CrossDeviceInfo.Current on every access. Platform type, family,
 * orientation and the physical flag are recomputed on every access by private helpers. The static
 * constructor caches the main display info from Xamarin.Essentials and subscribes to its change
 * event, so the orientation helper always works from the latest snapshot. If that setup throws,
 * the support flag stays false and orientation is reported as Unknown.
 */
using System;
using Plugin.DeviceInfo;
using Plugin.DeviceInfo.Abstractions;
using WaveEngine.Common;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    public static class DeviceInfo
    {
        /// <summary>
        /// The is xam essentials supported
        /// </summary>
        private static bool isXamEssentialsSupported = false;

        /// <summary>
        /// The current display information
        /// </summary>
        private static DisplayInfo currentDisplayInfo;

        public static string Model => CrossDeviceInfo.Current.Model;

        public static string Manufacturer => CrossDeviceInfo.Current.Manufacturer;

        public static string Name => CrossDeviceInfo.Current.DeviceName;

        public static string VersionString => CrossDeviceInfo.Current.Version;

        public static PlatformType PlatformType => GetPlatformType();

        public static PlatformFamily PlatformFamily => GetPlatformFamily();

        public static WaveEngine.Common.Input.DisplayOrientation DisplayOrientation => GetDisplayOrientation();

        public static bool IsPhysical => GetIsPhysical();

        /// <summary>
        /// Runs once, before any member is first used. The flag is set last, so it becomes true
        /// only if both reading the display info and subscribing succeed; any exception leaves it
        /// false and currentDisplayInfo at its default.
        /// </summary>
        static DeviceInfo()
        {
            try
            {
                currentDisplayInfo = DeviceDisplay.MainDisplayInfo;
                DeviceDisplay.MainDisplayInfoChanged += DeviceDisplay_MainDisplayInfoChanged;
                isXamEssentialsSupported = true;
            }
            catch (Exception)
            {
                // Display information is not available on this platform
            }
        }

        private static void DeviceDisplay_MainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            // Replaces the cached snapshot, so later orientation reads see the new orientation and
            // rotation together.
            currentDisplayInfo = e.DisplayInfo;
        }

        /// <summary>
        /// Tests in a fixed order and returns the first match. Xamarin.Essentials identifies
        /// Android, iOS and UWP first; only after that do the runtime OS checks run. A UWP device
        /// therefore reports UWP, not Windows, while any other process on Windows reports Windows.
        /// </summary>
        private static PlatformType GetPlatformType()
        {
            var devicePlatform = Xamarin.Essentials.DeviceInfo.Platform;
            if (devicePlatform == DevicePlatform.Android)
            {
                return PlatformType.Android;
            }
            else if (devicePlatform == DevicePlatform.iOS)
            {
                return PlatformType.iOS;
            }
            else if (devicePlatform == DevicePlatform.UWP)
            {
                return PlatformType.UWP;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return PlatformType.Windows;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                return PlatformType.MacOS;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                return PlatformType.Linux;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Create("WEBASSEMBLY")))
            {
                return PlatformType.Web;
            }
            else
            {
                return PlatformType.Unknown;
            }
        }

        /// <summary>
        /// Tablet maps to Tablet, while Desktop and TV both map to Desktop. Any other idiom,
        /// including an unrecognized one, falls through to Mobile.
        /// </summary>
        private static PlatformFamily GetPlatformFamily()
        {
            switch (CrossDeviceInfo.Current.Idiom)
            {
                case Plugin.DeviceInfo.Abstractions.Idiom.Tablet:
                    return PlatformFamily.Tablet;
                case Plugin.DeviceInfo.Abstractions.Idiom.Desktop:
                case Plugin.DeviceInfo.Abstractions.Idiom.TV:
                    return PlatformFamily.Desktop;
                default:
                    return PlatformFamily.Mobile;
            }
        }

        /// <summary>
        /// Xamarin.Essentials decides when it reports Physical or Virtual; for any other value, the
        /// plugin's IsDevice flag decides instead.
        /// </summary>
        private static bool GetIsPhysical()
        {
            switch (Xamarin.Essentials.DeviceInfo.DeviceType)
            {
                case DeviceType.Physical:
                    return true;
                case DeviceType.Virtual:
                    return false;
                default:
                    return CrossDeviceInfo.Current.IsDevice;
            }
        }

        /// <summary>
        /// Combines the cached orientation with the cached rotation. A 180-degree rotation selects
        /// the flipped variant, and any other rotation selects the plain one. For example,
        /// Landscape with Rotation180 gives LandscapeFlipped, while Landscape with Rotation90 gives
        /// Landscape.
        /// </summary>
        private static WaveEngine.Common.Input.DisplayOrientation GetDisplayOrientation()
        {
            if (isXamEssentialsSupported)
            {
                switch (currentDisplayInfo.Orientation)
                {
                    case Xamarin.Essentials.DisplayOrientation.Portrait:
                        switch (currentDisplayInfo.Rotation)
                        {
                            case DisplayRotation.Rotation180:
                                return WaveEngine.Common.Input.DisplayOrientation.PortraitFlipped;
                            default:
                                return WaveEngine.Common.Input.DisplayOrientation.Portrait;
                        }
                    case Xamarin.Essentials.DisplayOrientation.Landscape:
                        switch (currentDisplayInfo.Rotation)
                        {
                            case DisplayRotation.Rotation180:
                                return WaveEngine.Common.Input.DisplayOrientation.LandscapeFlipped;
                            default:
                                return WaveEngine.Common.Input.DisplayOrientation.Landscape;
                        }
                    // Any orientation other than Portrait or Landscape cannot be classified.
                    default:
                        return WaveEngine.Common.Input.DisplayOrientation.Unknown;
                }
            }
            else
            {
                // Reached when the static constructor failed, so no display snapshot was ever
                // stored.
                return WaveEngine.Common.Input.DisplayOrientation.Unknown;
            }
        }
    }
}
