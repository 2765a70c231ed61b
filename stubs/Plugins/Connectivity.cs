// Stand-in for Plugin.Connectivity (not served): a small working replacement over .NET's own
// NetworkInterface and NetworkChange, with only the members WaveEngine.Platform.Connectivity calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Reports connectivity from .NET's list of network interfaces: the machine counts as connected
    /// while any interface that is not loopback is up, and the type of each such interface maps to
    /// one entry of this enum. Reachability is a TCP connection to the host's port within the
    /// timeout and gives false on any failure. Both change events are raised together on every
    /// change in network availability.
    /// </summary>
    public enum ConnectionType { Cellular, WiFi, Desktop, Wimax, Other, Bluetooth }

    public class ConnectivityChangedEventArgs : EventArgs
    {
    }

    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public static class CrossConnectivity
    {
        private static readonly Lazy<NetworkConnectivity> current = new Lazy<NetworkConnectivity>(() => new NetworkConnectivity());

        public static bool IsSupported => true;

        public static NetworkConnectivity Current => current.Value;
    }

    public sealed class NetworkConnectivity
    {
        internal NetworkConnectivity()
        {
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
            {
                this.ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs());
                this.ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs());
            };
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;

        public bool IsConnected => ActiveInterfaces().Any();

        public IEnumerable<ConnectionType> ConnectionTypes => ActiveInterfaces().Select(ToConnectionType).Distinct().ToList();

        /// <summary>Opens a TCP connection to the host of <paramref name="host"/> (a name or a URL) within the timeout.</summary>
        public async Task<bool> IsReachable(string host, int msTimeout = 5000)
        {
            int port = 80;
            if (Uri.TryCreate(host, UriKind.Absolute, out var uri))
            {
                host = uri.Host;
                port = uri.Port;
            }

            using var cancellation = new CancellationTokenSource(msTimeout);
            using var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port, cancellation.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IEnumerable<NetworkInterface> ActiveInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        private static ConnectionType ToConnectionType(NetworkInterface networkInterface)
        {
            switch (networkInterface.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionType.WiFi;
                case NetworkInterfaceType.Wman:
                    return ConnectionType.Wimax;
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                    return ConnectionType.Cellular;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.GigabitEthernet:
                    return ConnectionType.Desktop;
                default:
                    return ConnectionType.Other;
            }
        }
    }
}
