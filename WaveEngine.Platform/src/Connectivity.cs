/*
 * Reports network access and the active connection profiles, trying Xamarin.Essentials first and,
 * when the constructor's calls to it throw FeatureNotSupportedException or
 * NotImplementedException, falling back to Plugin.Connectivity. Both paths keep a cached access
 * value and profile sequence, refresh them from their source's change events, and then raise
 * ConnectivityChanged. On the plugin path, network access comes from an asynchronous reachability
 * probe, and the first probe is kept as a task that the NetworkAccess getter waits on. This means
 * the first read reflects a finished probe rather than the Unknown default.
 */
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace WaveEngine.Platform
{
    /// <summary>
    /// Monitors the networking connectivity.
    /// </summary>
    public class Connectivity : IDisposable
    {
        /// <summary>
        /// Host the plugin path probes to tell Internet access from Local access.
        /// </summary>
        private const string ReachabilityHost = "http://google.com";

        private IEnumerable<ConnectionProfiles> connectionProfiles;
        private NetworkAccess networkAccess;

        /// <summary>
        /// Only set on the plugin path. On the Essentials path it stays null, so the NetworkAccess
        /// getter never blocks there.
        /// </summary>
        private Task initialNetworkAccessTask;

        /// <summary>
        /// Initializes a new instance of the Connectivity class.
        /// </summary>
        public Connectivity()
        {
            this.networkAccess = NetworkAccess.Unknown;
            this.connectionProfiles = Enumerable.Empty<ConnectionProfiles>();
            this.IsSupported = false;

            // If either Essentials update throws, no Essentials handler has been attached yet, so
            // only the plugin path below is ever active.
            try
            {
                // Use Xamarin Essentials implementation
                this.EssentialsUpdateConnectionProfiles();
                this.EssentialsUpdateNetworkAccess();
                Xamarin.Essentials.Connectivity.ConnectivityChanged += this.Essentials_ConnectivityChanged;
                this.IsSupported = true;
            }
            catch (Exception ex) when (ex is FeatureNotSupportedException || ex is NotImplementedException)
            {
                // On desktop platforms, use the Plugin.Connectivity implementation
                this.IsSupported = CrossConnectivity.IsSupported;

                // When the plugin is unsupported too, IsSupported stays false and the Unknown
                // access and empty profiles set above are kept.
                if (this.IsSupported)
                {
                    this.PluginUpdateConnectionProfiles();
                    // Not awaited. The constructor returns while the probe runs, which can take up
                    // to its 5000 ms timeout.
                    this.initialNetworkAccessTask = this.PluginUpdateNetworkAccess();

                    CrossConnectivity.Current.ConnectivityChanged += this.Plugin_ConnectivityChanged;
                    CrossConnectivity.Current.ConnectivityTypeChanged += this.Plugin_ConnectivityTypeChanged;
                }
            }
        }

        /// <summary>
        /// A event call when the network connectivity has change.
        /// </summary>
        public event EventHandler ConnectivityChanged;

        /// <summary>
        /// Gets a value indicating whether the Connectivity is supported on the target platform.
        /// </summary>
        public bool IsSupported { get; private set; }

        /// <summary>
        /// Gets the active connection profiles.
        /// </summary>
        /// <value>The connection profiles.</value>
        public IEnumerable<ConnectionProfiles> ConnectionProfiles
        {
            get
            {
                // The value is a deferred Select over the collection captured at the last update,
                // so it is projected again each time it is enumerated.
                return this.connectionProfiles;
            }
        }

        /// <summary>
        /// Gets the network access.
        /// </summary>
        /// <value>The network access.</value>
        public NetworkAccess NetworkAccess
        {
            get
            {
                // Blocks until the initial plugin probe has finished. Once that task has
                // completed, Wait returns at once.
                this.initialNetworkAccessTask?.Wait();
                return this.networkAccess;
            }
        }

        /// <summary>
        /// Dispose connectivity instance.
        /// </summary>
        public void Dispose()
        {
            // Handlers are removed from both sources whichever one was used. Removing a handler
            // that was never added leaves the event unchanged.
            Xamarin.Essentials.Connectivity.ConnectivityChanged -= this.Essentials_ConnectivityChanged;

            CrossConnectivity.Current.ConnectivityChanged -= this.Plugin_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged -= this.Plugin_ConnectivityTypeChanged;
        }

        private void Essentials_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            this.EssentialsUpdateConnectionProfiles();
            this.EssentialsUpdateNetworkAccess();

            this.ConnectivityChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The profiles are updated at once, but the event is raised only after the probe ends. In
        /// between, NetworkAccess still holds the previous value.
        /// </summary>
        private async void Plugin_ConnectivityTypeChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityTypeChangedEventArgs e)
        {
            this.PluginUpdateConnectionProfiles();
            await this.PluginUpdateNetworkAccess();

            this.ConnectivityChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void Plugin_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            this.PluginUpdateConnectionProfiles();
            await this.PluginUpdateNetworkAccess();

            this.ConnectivityChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EssentialsUpdateNetworkAccess()
        {
            // Converts by numeric value, so each member of the Essentials enum must have the same
            // number in this library's NetworkAccess.
            this.networkAccess = (NetworkAccess)Xamarin.Essentials.Connectivity.NetworkAccess;
        }

        private void EssentialsUpdateConnectionProfiles()
        {
            var essentialProfiles = Xamarin.Essentials.Connectivity.ConnectionProfiles;
            // Also a numeric cast, so the two profile enums must keep matching values.
            this.connectionProfiles = essentialProfiles.Select(p => (ConnectionProfiles)p);
        }

        private async Task PluginUpdateNetworkAccess()
        {
            // A disconnected device is reported as None without probing. If connected but the host
            // gives no answer within 5000 ms, or the probe fails, access is Local; an answer gives
            // Internet. The probe's end is not posted back to the caller's context, which the
            // NetworkAccess getter may be blocking.
            if (!CrossConnectivity.Current.IsConnected)
            {
                this.networkAccess = NetworkAccess.None;
            }
            else if (await CrossConnectivity.Current.IsReachable(ReachabilityHost, 5000).ContinueWith(probe => probe.Status == TaskStatus.RanToCompletion && probe.Result, TaskScheduler.Default).ConfigureAwait(false))
            {
                this.networkAccess = NetworkAccess.Internet;
            }
            else
            {
                this.networkAccess = NetworkAccess.Local;
            }
        }

        private void PluginUpdateConnectionProfiles()
        {
            var profiles = CrossConnectivity.Current.ConnectionTypes;
            // Unlike the Essentials path, plugin types are mapped member by member.
            this.connectionProfiles = profiles.Select(p => this.ToConnectionProfile(p));
        }

        private ConnectionProfiles ToConnectionProfile(Plugin.Connectivity.Abstractions.ConnectionType connectionType)
        {
            switch (connectionType)
            {
                case Plugin.Connectivity.Abstractions.ConnectionType.Cellular:
                    return WaveEngine.Platform.ConnectionProfiles.Cellular;

                case Plugin.Connectivity.Abstractions.ConnectionType.WiFi:
                    return WaveEngine.Platform.ConnectionProfiles.WiFi;

                case Plugin.Connectivity.Abstractions.ConnectionType.Desktop:
                    // The plugin's Desktop type is reported as Ethernet.
                    return WaveEngine.Platform.ConnectionProfiles.Ethernet;

                case Plugin.Connectivity.Abstractions.ConnectionType.Bluetooth:
                    return WaveEngine.Platform.ConnectionProfiles.Bluetooth;

                case Plugin.Connectivity.Abstractions.ConnectionType.Wimax:
                    return WaveEngine.Platform.ConnectionProfiles.Wimax;

                // Any plugin type not listed above maps to Unknown.
                default:
                    return WaveEngine.Platform.ConnectionProfiles.Unknown;
            }
        }
    }
}
