using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RalriBex.Recast.Wpf.Models.Renderers
{
    /// <summary>
    /// Plays the processed samples to the virtual audio cable: the active output device whose
    /// name contains the configured speaker name. Without that name or device it plays nowhere.
    /// </summary>
    public class VirtualAudioCableRenderer : WaveOutRenderer
    {
        private readonly string speakerName;

        public VirtualAudioCableRenderer(string speakerName)
        {
            this.speakerName = speakerName;
        }

        protected override IWavePlayer CreatePlayer()
        {
            if (string.IsNullOrEmpty(this.speakerName))
            {
                return null;
            }

            using (var enumerator = new MMDeviceEnumerator())
            {
                var device = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                    .FirstOrDefault(d => d.FriendlyName.Contains(this.speakerName));
                return device == null ? null : new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
            }
        }
    }
}
