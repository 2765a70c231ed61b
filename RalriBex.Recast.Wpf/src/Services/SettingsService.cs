/*
 * Holds the chosen audio and video devices and their effect lists, raising a change event on each
 * assignment, and persists them as indented JSON under the local application data folder.
 * StartAsync loads the file once at host start by deserializing a second SettingsService and
 * copying its four values through the setters, so subscribers see loaded values as changes. Save
 * and the load share one semaphore, so they never overlap.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.Hosting;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using System.Threading.Tasks;

namespace RalriBex.Recast.Wpf.Services
{
    public class SettingsService : IHostedService
    {
        /// <summary>
        /// Count of 1; a Save issued during the load waits until the load finishes.
        /// </summary>
        private SemaphoreSlim saveSemaphore;
        private string settingsFilePath;
        private JsonSerializerOptions options;
        private string audioDevice;
        private string videoDevice;
        private Effect[] videoEffects;
        private Effect[] audioEffects;

        public event EventHandler VideoDeviceChanged;
        public event EventHandler AudioDeviceChanged;
        public event EventHandler VideoEffectsChanged;
        public event EventHandler AudioEffectsChanged;

        /// <summary>
        /// Each setter raises its event on every assignment, even when the value is the same or
        /// null.
        /// </summary>
        public string AudioDevice
        {
            get => audioDevice;
            set
            {
                audioDevice = value;
                AudioDeviceChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public string VideoDevice
        {
            get => videoDevice;
            set
            {
                videoDevice = value;
                VideoDeviceChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public Effect[] VideoEffects
        {
            get => videoEffects;
            set
            {
                videoEffects = value;
                VideoEffectsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public Effect[] AudioEffects
        {
            get => audioEffects;
            set
            {
                this.audioEffects = value;
                AudioEffectsChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        public SettingsService()
        {
            this.saveSemaphore = new SemaphoreSlim(1);
            this.settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalriBex", "Recast", "settings.json");
            // The converter is registered for both writing and reading, so Save and StartAsync
            // must share these options.
            this.options = new JsonSerializerOptions { Converters = { new ParametersJsonConverter() }, WriteIndented = true };
        }

        /// <summary>
        /// async void: callers cannot await it or see errors; any failure is swallowed and the
        /// semaphore is still released in finally.
        /// </summary>
        public async void Save()
        {
            await saveSemaphore.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.settingsFilePath));

                // Written beside the file and then moved over it, so a failed save keeps the last
                // saved settings.
                using (var settingsStream = File.Create(this.settingsFilePath + ".tmp"))
                {
                    // Writes this object's public properties, i.e. the two device names and both
                    // effect arrays.
                    await JsonSerializer.SerializeAsync(settingsStream, this, this.options);
                    await settingsStream.FlushAsync();

                }

                File.Move(this.settingsFilePath + ".tmp", this.settingsFilePath, true);
            }
            catch (Exception)
            {

            }
            finally
            {
                this.saveSemaphore.Release();
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await saveSemaphore.WaitAsync();
            try
            {
                // A missing file leaves all four values null and raises no events; a read or parse
                // error is swallowed, keeping any values already copied.
                if (File.Exists(this.settingsFilePath))
                {
                    using (var settingsStream = File.OpenRead(settingsFilePath))
                    {
                        // The fresh instance comes from the parameterless constructor; only its
                        // four properties are used.
                        var deserializedService = await JsonSerializer.DeserializeAsync<SettingsService>(settingsStream, this.options);
                        this.AudioDevice = deserializedService.AudioDevice;
                        this.VideoDevice = deserializedService.VideoDevice;
                        this.AudioEffects = deserializedService.AudioEffects;
                        this.VideoEffects = deserializedService.VideoEffects;
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                this.saveSemaphore.Release();
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
