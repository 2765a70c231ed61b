/*
 * Backs the main window: lists audio and video capture devices, the effects and a separate
 * overlay, remembers choices through the settings service, runs an audio test through a renderer,
 * and exposes update state. The constructor only stores services. Initialize must run next to
 * subscribe to service events, build the renderer and command, and load devices and effects.
 * Dispose undoes those subscriptions. Selecting an effect replaces the effects service's current
 * chain, and the video chain set here pairs the selected effect with the overlay.
 */
namespace RalriBex.Recast.Wpf.ViewModels
{
    using RalriBex.Recast.Wpf.Models;
    using RalriBex.Recast.Wpf.Models.Renderers;
    using RalriBex.Recast.Wpf.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class MainViewModel : NotifyPropertyObject, IDisposable
    {
        private readonly AudioCaptureService audioCaptureService;
        private readonly BackgroundAudioService audioService;
        private readonly VideoCaptureService videoCaptureService;
        private readonly SettingsService settingsService;
        private readonly EffectsService effectsService;
        private readonly UpdaterService updaterService;

        /// <summary>
        /// Public backing fields; writing them directly bypasses change notification and the
        /// persistence in the setters.
        /// </summary>
        public IReadOnlyDictionary<string, string> audioInputDevices;
        public KeyValuePair<string, string> selectedAudioInput;
        public Effect[] audioEffects;
        public Effect selectedAudioEffect;
        public IReadOnlyDictionary<string, string> videoInputDevices;
        public KeyValuePair<string, string> selectedVideoInput;
        public Effect[] videoEffects;
        public Effect selectedVideoEffect;
        private WaveOutRenderer audioRenderer;
        private bool isPlaying;

        private bool isDownloadingUpdate;
        private bool isUpdateAvailable;
        private Effect overlayEffect;

        public IReadOnlyDictionary<string, string> AudioInputDevices
        {
            get => this.audioInputDevices;
            set => this.SetProperty(ref this.audioInputDevices, value);
        }

        public KeyValuePair<string, string> SelectedAudioInput
        {
            get => this.selectedAudioInput;
            set
            {
                // Persists only when SetProperty reports a change and a settings service exists,
                // so a subclass with null services stays inert.
                if (this.SetProperty(ref this.selectedAudioInput, value)
                    && this.settingsService != null)
                {
                    this.settingsService.AudioDevice = value.Key;
                    this.settingsService.Save();
                }
            }
        }

        public Effect[] AudioEffects
        {
            get => this.audioEffects;
            set => this.SetProperty(ref this.audioEffects, value);
        }

        public Effect SelectedAudioEffect
        {
            get => this.selectedAudioEffect;
            set
            {
                if (this.SetProperty(ref this.selectedAudioEffect, value)
                    && this.effectsService != null)
                {
                    // The audio chain becomes just the selected effect; this branch also calls
                    // settingsService.Save, so settingsService must be present whenever
                    // effectsService is.
                    this.effectsService.CurrentAudioEffects = new Effect[] { this.SelectedAudioEffect };
                    this.settingsService.Save();
                }
            }
        }

        public IReadOnlyDictionary<string, string> VideoInputDevices
        {
            get => this.videoInputDevices;
            set => this.SetProperty(ref this.videoInputDevices, value);
        }

        public KeyValuePair<string, string> SelectedVideoInput
        {
            get => this.selectedVideoInput;
            set
            {
                if (this.SetProperty(ref this.selectedVideoInput, value)
                    && this.settingsService != null)
                {
                    this.settingsService.VideoDevice = value.Key;
                    this.settingsService.Save();
                }
            }
        }

        public Effect[] VideoEffects
        {
            get => this.videoEffects;
            set => this.SetProperty(ref this.videoEffects, value);
        }

        public Effect SelectedVideoEffect
        {
            get => this.selectedVideoEffect;
            set
            {
                if (this.SetProperty(ref this.selectedVideoEffect, value)
                    && this.effectsService != null)
                {
                    // The overlay rides along as the second element; Initialize sets OverlayEffect
                    // before choosing the video effect, so the first chain built here already
                    // contains it.
                    this.effectsService.CurrentVideoEffects = new Effect[] { this.SelectedVideoEffect, this.OverlayEffect };
                    this.settingsService.Save();
                }
            }
        }

        public double AudioLevel
        {
            get
            {
                // Reports 0 while not testing, so the meter drops even if the renderer last
                // reported a level.
                if (!this.isPlaying)
                {
                    return 0;
                }

                return this.audioRenderer?.AudioLevel ?? 0f;
            }
        }

        public bool IsTestingAudio
        {
            get => this.isPlaying;
            set
            {
                // Stores the flag unconditionally and adds or removes the renderer on the
                // background audio service; both calls are skipped when that service is null.
                this.isPlaying = value;
                if (value)
                {
                    this.audioService?.RegisterRenderer(this.audioRenderer);
                }
                else
                {
                    this.audioService?.RemoveRenderer(this.audioRenderer);
                }

                // Lets the meter re-read AudioLevel, which is 0 once testing stops.
                this.OnPropertyChanged(nameof(this.AudioLevel));
            }
        }

        public bool IsDownloadingUpdate
        {
            get => this.isDownloadingUpdate;
            set => this.SetProperty(ref this.isDownloadingUpdate, value);
        }

        public bool IsUpdateAvailable
        {
            get => this.isUpdateAvailable;
            set
            {
                if (this.SetProperty(ref this.isUpdateAvailable, value))
                {
                    // The command's can-execute check reads the updater directly, so it must be
                    // told to re-query when availability changes.
                    this.UpdateAppCommand.OnCanExecuteChanged();
                }
            }
        }

        public RelayCommand UpdateAppCommand { get; private set; }

        public Effect OverlayEffect { get => this.overlayEffect; set => this.SetProperty(ref this.overlayEffect, value); }

        public MainViewModel(AudioCaptureService audioCaptureService, BackgroundAudioService audioService, VideoCaptureService videoCaptureService, SettingsService settingsService, EffectsService effectsService, UpdaterService updaterService)
        {
            this.audioCaptureService = audioCaptureService;
            this.audioService = audioService;
            this.videoCaptureService = videoCaptureService;
            this.settingsService = settingsService;
            this.effectsService = effectsService;
            this.updaterService = updaterService;
        }

        private void UpdaterService_UpdateStateChanged(object sender, EventArgs e)
        {
            // Mirrors updater state into bindable properties whenever the updater signals a
            // change.
            this.IsDownloadingUpdate = this.updaterService.DownloadingUpdate;
            this.IsUpdateAvailable = this.updaterService.IsUpdateAvailable;
        }

        public void Initialize()
        {
            this.updaterService.UpdateStateChanged += this.UpdaterService_UpdateStateChanged;
            // UpdateAppCommand exists only from this point on; before Initialize it is null.
            this.UpdateAppCommand = new RelayCommand(this.updaterService.Update, () => this.updaterService.IsUpdateAvailable);

            this.audioCaptureService.InputDevicesChanged += this.AudioCaptureService_InputDevicesChanged;
            // Each handler is invoked once by hand after subscribing, so the lists are filled at
            // startup and not only on the first device change.
            this.AudioCaptureService_InputDevicesChanged(this, EventArgs.Empty);

            this.videoCaptureService.InputDevicesChanged += this.VideoCaptureService_InputDevicesChanged;
            this.VideoCaptureService_InputDevicesChanged(this, EventArgs.Empty);

            this.audioRenderer = new WaveOutRenderer();
            this.audioRenderer.AudioLevelChanged += this.AudioRenderer_AudioLevelChanged;

            this.AudioEffects = this.effectsService.GetAudioEffects().ToArray();
            // The overlay is kept out of the selectable list; it is held separately and appended
            // to the chain.
            this.VideoEffects = this.effectsService.GetVideoEffects().Where(x => x.Id != "overlay").ToArray();

            // Reuses the saved overlay only when the saved chain has exactly two effects with
            // overlay second, the shape the SelectedVideoEffect setter writes. Otherwise a fresh
            // overlay comes from the effect list, or null if none has that Id.
            if (this.effectsService.CurrentVideoEffects?.Count() == 2 && this.effectsService.CurrentVideoEffects?.Skip(1)?.First()?.Id == "overlay")
            {
                this.OverlayEffect = this.effectsService.CurrentVideoEffects?.Skip(1)?.FirstOrDefault();
            }
            else
            {
                this.OverlayEffect = this.effectsService.GetVideoEffects().FirstOrDefault(x => x.Id == "overlay");
            }

            // Restores the saved selections, falling back to the first listed effect when nothing
            // is saved.
            this.SelectedAudioEffect = this.effectsService.CurrentAudioEffects?.FirstOrDefault() ?? this.AudioEffects.FirstOrDefault();
            this.SelectedVideoEffect = this.effectsService.CurrentVideoEffects?.FirstOrDefault() ?? this.VideoEffects.FirstOrDefault();
        }

        private void VideoCaptureService_InputDevicesChanged(object sender, EventArgs e)
        {
            this.VideoInputDevices = this.videoCaptureService.InputDevices;
            // The saved key is read during the lookup; with no match, FirstOrDefault yields a pair
            // with a null Key, which triggers the fallback. For example, a saved "2" missing from
            // devices "0" and "1" selects "0", and the setter persists "0".
            this.SelectedVideoInput = this.VideoInputDevices.FirstOrDefault(x => x.Key == this.settingsService.VideoDevice);

            if (this.SelectedVideoInput.Key == null)
            {
                this.SelectedVideoInput = this.VideoInputDevices.FirstOrDefault();
            }
        }

        private void AudioRenderer_AudioLevelChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged(nameof(this.AudioLevel));
        }

        private void AudioCaptureService_InputDevicesChanged(object sender, EventArgs e)
        {
            this.AudioInputDevices = this.audioCaptureService.InputDevices;
            this.SelectedAudioInput = this.AudioInputDevices.FirstOrDefault(x => x.Key == this.settingsService.AudioDevice);

            if (this.SelectedAudioInput.Key == null)
            {
                this.SelectedAudioInput = this.AudioInputDevices.FirstOrDefault();
            }

            // Raised so bindings on the test toggle re-read after the device list changes.
            this.OnPropertyChanged(nameof(this.IsTestingAudio));
        }

        public void Dispose()
        {
            // Stopping the test first removes the renderer from the background audio service,
            // before settings are saved and handlers are detached.
            this.IsTestingAudio = false;
            this.settingsService?.Save();
            if (this.audioCaptureService != null)
            {
                this.audioCaptureService.InputDevicesChanged -= this.AudioCaptureService_InputDevicesChanged;
            }

            if (this.videoCaptureService != null)
            {
                this.videoCaptureService.InputDevicesChanged -= this.VideoCaptureService_InputDevicesChanged;
            }

            if (this.audioRenderer != null)
            {
                this.audioRenderer.AudioLevelChanged -= this.AudioRenderer_AudioLevelChanged;
            }

            if (this.updaterService != null)
            {
                this.updaterService.UpdateStateChanged -= this.UpdaterService_UpdateStateChanged;
            }
        }
    }
}
