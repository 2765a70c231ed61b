/*
 * Mixes an optional background audio file, MP3 or WAV, into a live audio stream using NAudio.
 * SetFormat builds a buffered provider that Process feeds, and a mixer whose output Process reads
 * back into the caller's buffer. LoadBackgroundAudio only opens the file; the next Process call
 * attaches it to the mixer, converted to the stream's channel count and sample rate, and attaches
 * it again from the start each time it reaches its end. Parameter change events reload the file or
 * change the volume while it plays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;

namespace RalriBex.Recast.Wpf.Effects
{
    public class TestAudioEffect : IAudioEffect
    {
        /// <summary>
        /// Holds the caller's samples between AddSamples and the mixer read inside Process.
        /// </summary>
        private BufferedWaveProvider provider;
        private MixingSampleProvider effect;
        private IWaveProvider effectWave;

        private FileEffectParameter fileParameter;
        private WaveStream fileStream;
        private VolumeSampleProvider fileProvider;
        private DoubleEffectParameter volumeParameter;
        /// <summary>
        /// The last provider in the file's conversion chain; this is what the mixer holds, so it is
        /// what gets removed.
        /// </summary>
        private ISampleProvider finalFileProvider;

        public void SetFormat(AudioFormat audioFormat)
        {
            var waveFormat = audioFormat.AsWaveFormat();

            // When the buffer is full, extra samples are dropped instead of throwing, and a read
            // returns only what is buffered rather than padding with silence.
            provider = new BufferedWaveProvider(waveFormat)
            {
                DiscardOnBufferOverflow = true,
                ReadFully = false,
            };

            effect = new MixingSampleProvider(waveFormat);
            effectWave = effect.ToWaveProvider();
            effect.AddMixerInput(provider.ToSampleProvider());

            LoadBackgroundAudio();
        }

        /// <summary>
        /// Any previous file is released first; with no usable path the effect passes the input
        /// through the mixer alone.
        /// </summary>
        private void LoadBackgroundAudio()
        {
            DisposeBackground();

            if (fileParameter != null && fileParameter.Value != null && File.Exists(fileParameter.Value))
            {

                // ".mp3" in any letter case is opened as MP3, anything else as WAV.
                if (string.Equals(Path.GetExtension(fileParameter.Value), ".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    fileStream = new Mp3FileReader(fileParameter.Value);
                }
                else
                {
                    fileStream = new WaveFileReader(fileParameter.Value);
                }
            }
        }

        /// <summary>
        /// The file is detached from the mixer before its stream is closed, so the mixer never
        /// reads a disposed stream.
        /// </summary>
        private void DisposeBackground()
        {
            if (fileStream != null)
            {
                effect.RemoveMixerInput(finalFileProvider);
                fileStream.Dispose();
                fileStream = null;
                fileProvider = null;
            }
        }

        public (byte[] buffer, int offset, int length) Process(byte[] buffer, int offset, int length)
        {
            if (fileStream != null)
            {
                // A null fileProvider means a file was just loaded, and equal times mean it has
                // played to the end; either case rebuilds the chain from position zero, which
                // makes the file loop.
                if (fileProvider == null || fileStream.TotalTime == fileStream.CurrentTime)
                {
                    if (fileProvider != null)
                    {
                        effect.RemoveMixerInput(finalFileProvider);
                    }

                    fileStream.CurrentTime = TimeSpan.Zero;

                    fileProvider = new VolumeSampleProvider(fileStream.ToSampleProvider());
                    // Without a volume parameter the file plays at half volume.
                    fileProvider.Volume = (float)(volumeParameter?.Value ?? 0.5);

                    var effectFormat = provider.WaveFormat;
                    var fileFormat = fileProvider.WaveFormat;

                    ISampleProvider sampleProvider = fileProvider;
                    if (fileFormat.Channels != effectFormat.Channels)
                    {
                        // re-channel
                        var mux = new MultiplexingSampleProvider(new[] { sampleProvider }, effectFormat.Channels);

                        // Every file channel is connected to every output channel. For example, a
                        // mono file in a stereo stream sends input 0 to outputs 0 and 1.
                        for (int i = 0; i < fileFormat.Channels; ++i)
                        {
                            for (int x = 0; x < effectFormat.Channels; ++x)
                            {
                                mux.ConnectInputToOutput(i, x);
                            }
                        }
                        sampleProvider = mux;
                    }

                    if (fileFormat.SampleRate != effectFormat.SampleRate)
                    {
                        // resample
                        sampleProvider = new WdlResamplingSampleProvider(sampleProvider, effectFormat.SampleRate);
                    }

                    finalFileProvider = sampleProvider;
                    effect.AddMixerInput(sampleProvider);
                }
            }

            provider.AddSamples(buffer, offset, length);
            // The mix is written back over the caller's own bytes, and the returned length is the
            // byte count the mixer produced rather than the length passed in.
            var count = effectWave.Read(buffer.AsSpan(offset, length));

            return (buffer: buffer, offset: offset, length: count);
        }

        public void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Each parameter is matched by the name at the same position in Parameters: the first
            // is the file and the second is the volume.
            this.fileParameter = parameters.First(x => x.Name == Parameters().First().Name) as FileEffectParameter;
            this.fileParameter.PropertyChanged += FileParameter_PropertyChanged;

            this.volumeParameter = parameters.First(x => x.Name == Parameters().Skip(1).First().Name) as DoubleEffectParameter;
            this.volumeParameter.PropertyChanged += VolumeParameter_PropertyChanged;
        }

        private void FileParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileEffectParameter.Value))
            {
                LoadBackgroundAudio();
            }
        }

        private void VolumeParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Before a file is attached, the new value is read from volumeParameter when the chain
            // is next built.
            if (e.PropertyName == nameof(DoubleEffectParameter.Value) && fileProvider != null)
            {
                fileProvider.Volume = (float)volumeParameter.Value;
            }
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new FileEffectParameter { Name = "Audio file", AllowedExtensions = "Audio files (*.mp3;*.wav)|*.mp3;*.wav" },
                new DoubleEffectParameter { Name = "Audio volume", Value = 0.5, Default = 0.5, MaxValue=1, MinValue=0 }
            };
        }

        /// <summary>
        /// Handlers are removed before the file is released so a late change event cannot reopen a
        /// file on a disposed effect.
        /// </summary>
        public void Dispose()
        {
            if (fileParameter != null)
            {
                fileParameter.PropertyChanged -= FileParameter_PropertyChanged;
            }

            if (volumeParameter != null)
            {
                volumeParameter.PropertyChanged -= VolumeParameter_PropertyChanged;
            }

            DisposeBackground();
        }
    }
}
