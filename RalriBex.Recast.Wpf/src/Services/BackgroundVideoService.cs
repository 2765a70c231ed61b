/*
 * Drives a VideoService pipeline from the settings, rendering into a FakeCameraRenderer. A change
 * of video device swaps in the capture returned for the new device, and a change of the effect
 * list rebuilds the effects. Neither is set until the settings raise these events. StartAsync
 * creates and registers the renderer. When the renderer's size changes, the new width and height
 * go into VideoCapture's static desired size before the current device's capture updates its frame
 * reader.
 */
using Microsoft.Extensions.Hosting;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Renderers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalriBex.Recast.Wpf.Services
{
    /// <summary>
    /// A service that initializes and updates resources relative to video
    /// </summary>
    public class BackgroundVideoService : VideoService, IHostedService
    {
        private readonly VideoCaptureService captureService;
        private readonly SettingsService settingsService;

        /// <summary>
        /// Creates a new instance of the <see cref="BackgroundVideoService"/>
        /// </summary>
        /// <param name="captureService">An instance of a <see cref="VideoCaptureService"/></param>
        /// <param name="effectsService">An instance of an <see cref="EffectsService"/></param>
        /// <param name="settingsService">An instance of a <see cref="SettingsService"/></param>
        public BackgroundVideoService(
            VideoCaptureService captureService,
            EffectsService effectsService,
            SettingsService settingsService)
            : base(effectsService)
        {
            this.captureService = captureService;
            this.settingsService = settingsService;
            // Subscribed in the constructor, so settings changes raised before StartAsync already
            // reach the pipeline, which then has no renderer yet.
            this.settingsService.VideoDeviceChanged += SettingsService_VideoDeviceChanged;
            this.settingsService.VideoEffectsChanged += SettingsService_VideoEffectChanged;
        }

        private void SettingsService_VideoEffectChanged(object sender, EventArgs e)
        {
            SetEffects(settingsService.VideoEffects);
        }

        private void SettingsService_VideoDeviceChanged(object sender, EventArgs e)
        {
            SetVideoCapture(
                this.captureService.GetVideoCapture(this.settingsService.VideoDevice));
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var renderer = new FakeCameraRenderer();
            // Attached before registration so every later size change is caught.
            renderer.RenderSizeChanged += FakeRenderer_RenderSizeChanged;
            RegisterRenderer(renderer);
            return Task.CompletedTask;
        }

        private async void FakeRenderer_RenderSizeChanged(object sender, EventArgs e)
        {
            FakeCameraRenderer renderer = (FakeCameraRenderer)sender;
            // The static desired size is written first so UpdateDeviceFrameReader runs after the
            // new width and height are in place.
            VideoCapture.DesiredWidth = renderer.RendererWidth;
            VideoCapture.DesiredHeight = renderer.RendererHeight;
            var capture = this.captureService.GetVideoCapture(settingsService.VideoDevice);
            await capture.UpdateDeviceFrameReader();
        }

        /// <summary>
        /// Completes at once; the renderer stays registered.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
