/*
 * Shuts down video capture. It detaches the watcher's Added, Removed and Updated handlers, stops
 * the device watcher if it is running, and then disposes the service. The work is synchronous, and
 * the cancellation token is not used.
 */
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace RalriBex.Recast.Wpf.Services
{
    public partial class VideoCaptureService
    {
        /// <summary>Stops watching for devices, then releases every capture.</summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (this.watcher != null)
            {
                this.watcher.Added -= Watcher_Added;
                this.watcher.Removed -= Watcher_Removed;
                this.watcher.Updated -= Watcher_Updated;
                // Stop is called only in Started or EnumerationCompleted, the states in which a
                // DeviceWatcher accepts Stop; a watcher in any other state is left as it is.
                if (this.watcher.Status == DeviceWatcherStatus.Started || this.watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                {
                    this.watcher.Stop();
                }
            }

            this.Dispose();
            return Task.CompletedTask;
        }
    }
}
