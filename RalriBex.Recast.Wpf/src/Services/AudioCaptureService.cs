/*
 * Keeps the list of audio capture devices reported by Windows current and hands out one cached
 * AudioCapture per device id. StartAsync loads the list once, then starts a DeviceWatcher whose
 * Added, Removed and Updated events each reload it through UpdateDevices. UpdateDevices runs one
 * at a time under a one-slot semaphore and drops devices whose name contains the excluded name. On
 * the dispatcher it then disposes cached captures whose device vanished, raises
 * InputDevicesChanged and repoints the saved device when that device is gone. A cached capture is
 * also removed and disposed when it raises Stopped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using RalriBex.Recast.Wpf.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Windows.Devices.Enumeration;

namespace RalriBex.Recast.Wpf.Services
{
    public partial class AudioCaptureService : IHostedService
    {
        /// <summary>
        /// Matched as a substring, so any capture device whose name contains this text is left out
        /// of inputDevices.
        /// </summary>
        private const string VirtualAudioCableDeviceName = "RalriBex Magic";

        private readonly SettingsService settingsService;
        private readonly Dispatcher dispatcher;
        private readonly IConfiguration configuration;

        private DeviceWatcher watcher;
        /// <summary>
        /// Entries come from GetAudioCapture and leave either through Capture_Stopped or when
        /// UpdateDevices no longer finds their device id.
        /// </summary>
        private ConcurrentDictionary<string, AudioCapture> audioCaptures;
        /// <summary>
        /// Initial count of one, so watcher events arriving together queue their reloads instead of
        /// overlapping.
        /// </summary>
        private SemaphoreSlim updateDevicesSemaphore;
        /// <summary>
        /// Null until the first UpdateDevices completes, which makes InputDevices return null
        /// before then.
        /// </summary>
        private List<DeviceInformation> inputDevices;

        private AudioFormat desiredFormat;

        public IReadOnlyDictionary<string, string> InputDevices
        {
            get { return this.inputDevices?.ToDictionary(x => x.Id, x => x.Name); }
        }

        public event EventHandler InputDevicesChanged;

        public AudioCaptureService(
            SettingsService settingsService,
            Dispatcher dispatcher,
            IConfiguration configuration)
        {
            this.updateDevicesSemaphore = new SemaphoreSlim(1);
            this.audioCaptures = new ConcurrentDictionary<string, AudioCapture>();
            this.settingsService = settingsService;
            this.dispatcher = dispatcher;
            this.configuration = configuration;
            // Values under Data:DefaultAudioFormat overwrite the defaults property by property;
            // keys missing from configuration keep their AudioFormat.Default() values.
            this.desiredFormat = AudioFormat.Default();
            IConfigurationSection audioFormatSection = this.configuration.GetSection("Data:DefaultAudioFormat");
            audioFormatSection?.Bind(this.desiredFormat);
        }

        public AudioCapture GetAudioCapture(string deviceId)
        {
            // A null id gets a fresh capture on every call, kept out of the cache and not hooked
            // to Stopped.
            if (deviceId is null)
            {
                return new AudioCapture(null, null, this.desiredFormat);
            }
            return this.audioCaptures.GetOrAdd(deviceId, x =>
            {
                // If the id is not in the current device list, the device information passed is
                // null.
                AudioCapture capture = new AudioCapture(deviceId, this.inputDevices.FirstOrDefault(y => y.Id == x), this.desiredFormat);
                capture.Stopped += Capture_Stopped;
                return capture;
            });
        }

        private void Capture_Stopped(object sender, EventArgs e)
        {
            AudioCapture capture = (AudioCapture)sender;
            capture.Stopped -= Capture_Stopped;
            // If UpdateDevices already removed and disposed this capture, TryRemove finds nothing
            // and nothing is disposed twice.
            if (this.audioCaptures.TryRemove(capture.DeviceId, out AudioCapture c))
            {
                c.Dispose();
            }
        }

        private async Task UpdateDevices()
        {
            await this.updateDevicesSemaphore.WaitAsync();
            DeviceInformationCollection result = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            this.inputDevices = result
                .Where(x => !x.Name.Contains(AudioCaptureService.VirtualAudioCableDeviceName))
                .ToList();
            // Invoke blocks until the dispatcher finishes, so pruning, the event and the settings
            // fallback all stay inside the semaphore.
            this.dispatcher.Invoke(() =>
            {
                // Takes a list snapshot of the cached entries whose id is absent from the new
                // device list before removing them.
                foreach (var pairCapture in this.audioCaptures.Where(x => this.inputDevices.FirstOrDefault(y => y.Id == x.Key) is null).ToList())
                {
                    if (this.audioCaptures.TryRemove(pairCapture.Key, out AudioCapture c))
                    {
                        c.Dispose();
                    }
                }
                InputDevicesChanged?.Invoke(this, EventArgs.Empty);
                // Example: the saved device is unplugged and no id matches, so the setting becomes
                // the first remaining id, or null if no devices remain.
                if (this.inputDevices.All(x => x.Id != this.settingsService.AudioDevice))
                {
                    settingsService.AudioDevice = this.inputDevices.FirstOrDefault()?.Id;
                }
            });
            this.updateDevicesSemaphore.Release();
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // The watcher starts only after the initial load, so the first list comes from
            // FindAllAsync.
            this.watcher = DeviceInformation.CreateWatcher(DeviceClass.AudioCapture);
            this.watcher.Added += Watcher_Added;
            this.watcher.Removed += Watcher_Removed;
            this.watcher.Updated += Watcher_Updated;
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
            // Waits 500 ms before reloading; being async void, the handler returns to the watcher
            // at once.
            await Task.Delay(500);
            await UpdateDevices();
        }

        private void Cleanup()
        {
            // Disposes every cached capture but leaves the entries in the dictionary.
            foreach (var pairCapture in this.audioCaptures)
            {
                pairCapture.Value.Dispose();
            }
        }
    }
}
