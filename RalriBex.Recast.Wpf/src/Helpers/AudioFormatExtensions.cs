/*
 * Matches NAudio formats. One method adapts a sample stream's channels and rate to a target. The
 * other probes a capture device for a 16-bit PCM format near a wanted one, checking each candidate
 * through its SupportedWaveFormat enum name.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RalriBex.Recast.Wpf.Helpers
{
    public static class AudioFormatExtensions
    {
        /// <summary>Converts the channel count, then the sample rate, to the target's.</summary>
        public static ISampleProvider WithFormat(this ISampleProvider source, WaveFormat target)
        {
            var result = source;
            // Only mono and stereo are converted; other channel counts pass through unchanged.
            if (result.WaveFormat.Channels == 1 && target.Channels == 2)
            {
                result = new MonoToStereoSampleProvider(result);
            }
            else if (result.WaveFormat.Channels == 2 && target.Channels == 1)
            {
                result = new StereoToMonoSampleProvider(result);
            }

            // Resampling comes after the channel change, so it runs on the final channel count.
            if (result.WaveFormat.SampleRate != target.SampleRate)
            {
                result = new WdlResamplingSampleProvider(result, target.SampleRate);
            }

            return result;
        }

        /// <summary>
        /// Picks the 16-bit PCM format the device supports that is closest to the desired one:
        /// its rate first, then its channel count.
        /// </summary>
        public static WaveFormat SelectBestWaveInFormat(this WaveInEvent waveIn, WaveFormat desired)
        {
            var capabilities = WaveIn.GetCapabilities(waveIn.DeviceNumber);
            // The desired rate is tried first, then the common ones, and a desired 48000 is simply
            // tried twice. For a desired 16000 mono, 16000 has no enum name, so the first real
            // candidate is 48000 mono, then 48000 stereo.
            var rates = new[] { desired.SampleRate, 48000, 44100, 96000, 22050, 11025 };
            var channels = new[] { desired.Channels, desired.Channels == 1 ? 2 : 1 };
            foreach (var rate in rates)
            {
                foreach (var channelCount in channels)
                {
                    if (TryGetSupportedFormat(rate, channelCount, out var format) && capabilities.SupportsWaveFormat(format))
                    {
                        return new WaveFormat(rate, 16, channelCount);
                    }
                }
            }

            // When the device supports none of the candidates, the desired rate and channels are
            // returned anyway at 16 bits.
            return new WaveFormat(desired.SampleRate, 16, desired.Channels);
        }

        private static bool TryGetSupportedFormat(int rate, int channels, out SupportedWaveFormat format)
        {
            string prefix = rate switch
            {
                11025 => "1",
                22050 => "2",
                44100 => "44",
                48000 => "48",
                96000 => "96",
                _ => null,
            };
            format = default;
            // The name is built from the prefix, M or S, and 16, so 44100 stereo looks up
            // WAVE_FORMAT_44S16; an unknown rate or channel count fails.
            return prefix != null && (channels == 1 || channels == 2)
                && Enum.TryParse($"WAVE_FORMAT_{prefix}{(channels == 1 ? 'M' : 'S')}16", out format);
        }
    }
}
