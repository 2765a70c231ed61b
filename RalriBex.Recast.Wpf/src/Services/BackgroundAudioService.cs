using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using RalriBex.Recast.Wpf.Models.Renderers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalriBex.Recast.Wpf.Services
{
    /// <summary>
    /// A service that captures audio from microphone and sends it to Virtual Audio Cable
    /// </summary>
    public class BackgroundAudioService : AudioService, IHostedService
    {
        private readonly AudioCaptureService captureService;
        private readonly SettingsService settingsService;
        private readonly IConfiguration configuration;

        /// <summary>
        /// Creates a new instance of the <see cref="BackgroundAudioService"/>
        /// </summary>
        /// <param name="captureService">An instance of a capture service</param>
        /// <param name="effectsService">An instance of an effects service</param>
        /// <param name="settingsService">An instance of a settings service</param>
        /// <param name="configuration">An instance of configuration</param>
        public BackgroundAudioService(
            AudioCaptureService captureService,
            EffectsService effectsService,
            SettingsService settingsService,
            IConfiguration configuration)
            : base(effectsService)
        {
            this.captureService = captureService;
            this.settingsService = settingsService;
            this.configuration = configuration;
            this.settingsService.AudioDeviceChanged += SettingsService_AudioDeviceChanged;
            this.settingsService.AudioEffectsChanged += SettingsService_AudioEffectsChanged;
        }

        /// <summary>
        /// The whole effect chain is rebuilt from the current settings on each change.
        /// </summary>
        private void SettingsService_AudioEffectsChanged(object sender, EventArgs e)
        {
            SetEffects(settingsService.AudioEffects);
        }

        /// <summary>
        /// Follows the selected device by asking the capture service for the matching shared
        /// capture, or an untracked one when the id is null.
        /// </summary>
        private void SettingsService_AudioDeviceChanged(object sender, EventArgs e)
        {
            SetAudioCapture(captureService.GetAudioCapture(settingsService.AudioDevice));
        }

        /// <summary>
        /// Initializes the virtual audio cable renderer
        /// </summary>
        /// <param name="cancellationToken">An optional cancellation token</param>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The name of the virtual speaker comes from the "Data:VirtualSpeakerName"
            // configuration key.
            var renderer = new VirtualAudioCableRenderer(this.configuration.GetValue<string>("Data:VirtualSpeakerName"));
            RegisterRenderer(renderer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes immediately
        /// </summary>
        /// <param name="cancellationToken">An optional cancellation token</param>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
