/*
 * Holds the sample rate, bit depth and channel count of a stream, and converts them to and from
 * NAudio's WaveFormat and the Windows AudioEncodingProperties. Both output conversions describe
 * floating-point samples. AsWaveFormat passes only the rate and channel count, so the stored
 * BitsPerSample never reaches the NAudio format.
 */
using NAudio.Wave;
using Windows.Media.MediaProperties;

namespace RalriBex.Recast.Wpf.Models
{
    public class AudioFormat
    {
        /// <summary>
        /// Sample rate times bits per sample times channels, so 48000 Hz at 32 bits in stereo gives
        /// 3,072,000.
        /// </summary>
        public uint Bitrate => SampleRate * BitsPerSample * ChannelCount;

        public uint BitsPerSample { get; set; }

        public uint ChannelCount { get; set; }

        public uint SampleRate { get; set; }

        public AudioFormat()
        {
        }

        public AudioFormat(WaveFormat properties)
        {
            BitsPerSample = (uint)properties.BitsPerSample;
            ChannelCount = (uint)properties.Channels;
            SampleRate = (uint)properties.SampleRate;
        }

        public AudioFormat(AudioEncodingProperties properties)
        {
            BitsPerSample = properties.BitsPerSample;
            ChannelCount = properties.ChannelCount;
            SampleRate = properties.SampleRate;
        }

        public AudioEncodingProperties AsAudioEncodingProperties()
        {
            var properties = new AudioEncodingProperties();
            properties.BitsPerSample = BitsPerSample;
            properties.ChannelCount = ChannelCount;
            properties.Bitrate = Bitrate;
            properties.SampleRate = SampleRate;
            // The Float subtype marks the samples as floating point, which matches the 32 bits per
            // sample that Default sets.
            properties.Subtype = MediaEncodingSubtypes.Float;

            return properties;
        }

        public WaveFormat AsWaveFormat()
        {
            // The IEEE float factory fixes the sample size at 32 bits, so only SampleRate and
            // ChannelCount carry over.
            return WaveFormat.CreateIeeeFloatWaveFormat((int)SampleRate, (int)ChannelCount);
        }

        public static AudioFormat Default()
        {
            return new AudioFormat
            {
                BitsPerSample = 32,
                ChannelCount = 2,
                SampleRate = 48000
            };
        }
    }
}
