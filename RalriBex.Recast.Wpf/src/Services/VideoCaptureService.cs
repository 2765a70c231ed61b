/*
 * Keeps a list of frame source groups that have a color source and hands out one shared
 * VideoCapture per device id. StartAsync loads the list once and then starts a device watcher,
 * whose added, removed and updated events each reload it. Each reload runs under a one-slot
 * semaphore. It disposes cached captures whose device is gone, raises InputDevicesChanged on the
 * dispatcher, and picks the first device when the saved video device is missing. A capture that
 * raises Stopped leaves the cache and is disposed.
 */
namespace RalriBex.Recast.Wpf.Services
{
    using Microsoft.Extensions.Hosting;
    using RalriBex.Recast.Wpf.Models;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.Devices.Enumeration;
    using Windows.Media.Capture.Frames;
    using Windows.Media.Core;

    public partial class VideoCaptureService : IHostedService
    {
        /// <summary>
        /// Null until the first UpdateDevices. After that, only groups with at least one Color
        /// source.
        /// </summary>
        private List<MediaFrameSourceGroup> inputDevices;
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        private readonly SettingsService settingsService;
        private DeviceWatcher watcher;
        private readonly ConcurrentDictionary<string, VideoCapture> videoCaptures;
        private readonly SemaphoreSlim updateDevicesSemaphore;

        public event EventHandler InputDevicesChanged;

        /// <summary>
        /// Rebuilt on every read, and null before the first device load.
        /// </summary>
        public IReadOnlyDictionary<string, string> InputDevices => this.inputDevices?.ToDictionary(x => x.Id, x => x.DisplayName);

        public VideoCaptureService(System.Windows.Threading.Dispatcher dispatcher, SettingsService settingsService)
        {
            this.dispatcher = dispatcher;
            this.settingsService = settingsService;
            this.updateDevicesSemaphore = new SemaphoreSlim(1);
            this.videoCaptures = new ConcurrentDictionary<string, VideoCapture>();
        }

        public VideoCapture GetVideoCapture(string deviceId)
        {
            if (deviceId == null)
            {
                // A null id gets a new capture that isn't cached and isn't watched for Stopped.
                return new VideoCapture(null, null);
            }

            return this.videoCaptures.GetOrAdd(deviceId, (x) =>
            {
                // The device info comes from the current list, and is null if the id isn't in it.
                var capture = new VideoCapture(x, this.inputDevices.FirstOrDefault(y => y.Id == x));
                capture.Stopped += Capture_Stopped;
                return capture;
            });
        }

        private void Capture_Stopped(object sender, EventArgs e)
        {
            var stoppedCapture = (VideoCapture)sender;
            stoppedCapture.Stopped -= Capture_Stopped;
            // Disposes only if the entry is still cached, so a capture already removed by
            // UpdateDevices isn't disposed again here.
            if (this.videoCaptures.TryRemove(stoppedCapture.DeviceId, out var removedCapture))
            {
                removedCapture.Dispose();
            }
        }

        private async Task UpdateDevices()
        {
            await this.updateDevicesSemaphore.WaitAsync();
            var results = await MediaFrameSourceGroup.FindAllAsync();

            this.inputDevices = results.Where(x => x.SourceInfos.Any(e => e.SourceKind == MediaFrameSourceKind.Color)).ToList();

            // Runs synchronously on the dispatcher thread while the semaphore is held, so two
            // reloads can't interleave their removals and setting changes.
            this.dispatcher.Invoke(() =>
            {
                // ToList takes a snapshot, and each capture whose id is absent from the refreshed
                // list is removed and disposed.
                foreach (var pairCapture in this.videoCaptures.ToList().Where((x) => this.inputDevices.FirstOrDefault(y => y.Id == x.Key) == null))
                {
                    if (this.videoCaptures.TryRemove(pairCapture.Key, out var removedCapture))
                    {
                        removedCapture.Dispose();
                    }
                }

                this.InputDevicesChanged?.Invoke(this, EventArgs.Empty);

                // Also true when the setting is null. With an empty list, the setting becomes
                // null.
                if (this.inputDevices.All(x => x.Id != this.settingsService.VideoDevice))
                {
                    this.settingsService.VideoDevice = this.inputDevices.FirstOrDefault()?.Id;
                }
            });

            this.updateDevicesSemaphore.Release();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            this.watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
            this.watcher.Added += Watcher_Added;
            this.watcher.Removed += Watcher_Removed;
            this.watcher.Updated += Watcher_Updated;

            // The list is loaded before the watcher starts. The watcher's initial Added events for
            // existing devices then cause further reloads.
            await UpdateDevices();

            this.watcher.Start();
        }

        private async void Watcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            await UpdateDevices();
        }

        private async void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            await UpdateDevices();
        }

        private async void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Every Added event, including those from the initial enumeration, waits half a second
            // and then reloads the whole list.
            await Task.Delay(500);
            await UpdateDevices();
        }

        /// <summary>
        /// Disposes every cached capture but leaves them in the dictionary.
        /// </summary>
        private void Dispose()
        {
            foreach (var item in this.videoCaptures)
            {
                item.Value.Dispose();
            }
        }
    }
}
