/*
 * Declares two connectivity enumerations: how much network access exists, and which kind of link
 * provides it.
 */
using Plugin.Connectivity;

namespace WaveEngine.Platform
{
    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public enum ConnectionProfiles
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4,
        Wimax = 5
    }
}
