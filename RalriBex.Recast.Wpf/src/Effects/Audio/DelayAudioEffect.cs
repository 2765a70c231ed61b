/*
 * Stereo feedback delay: each frame's two samples are mixed with the frame stored delaylen frames
 * earlier, written back into a circular interleaved buffer and sent out as a dry-plus-wet blend.
 * Gains are levels converted by 2^(x/6) and are recomputed when the format or the delay parameter
 * changes. SetParameters must come before SetFormat, because UpdateParameters reads the delay
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RalriBex.Recast.Wpf.Helpers;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;

namespace RalriBex.Recast.Wpf.Effects.Audio
{
    public class DelayAudioEffect : BaseSampleEffect, IDisposable
    {
        private float[] buffer = new float[500_000];
        private float delaypos = 0;
        private float delaylen;
        private int feedback = -5;
        private float wetmix;
        private float drymix;
        private int outputWet = -6;
        private float wetmix2;
        private float drymix2;
        private float sampleRate;


        private IntEffectParameter delay;
        private int mixIn;
        private int outputDry;

        public override void SetFormat(AudioFormat audioFormat)
        {
            this.sampleRate = audioFormat.SampleRate;
            UpdateParameters();
        }


        private void UpdateParameters()
        {
            // Milliseconds to frames, e.g. 200 ms at 48000 Hz gives 9600 frames.
            // The interleaved buffer holds two samples a frame, so it holds half its length in frames.
            delaylen = MathF.Min((delay.Value * sampleRate / 1000), buffer.Length / 2);
            // 2^(x/6) turns decibel-like levels into factors: the -5 feedback gives about 0.56 and
            // the -6 wet output gives 0.5, while the unset mixIn and outputDry give 1.
            wetmix = MathF.Pow(2, feedback / 6.0F);
            drymix = MathF.Pow(2, mixIn / 6.0F);
            wetmix2 = MathF.Pow(2, outputWet / 6.0F);
            drymix2 = MathF.Pow(2, outputDry / 6.0F);
        }

        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            var delaypos_n = (int)delaypos;
            delaypos_n *= 2;

            // Reading before writing yields the frame that was stored one full delay ago.
            var tmp0 = buffer[delaypos_n];
            var tmp1 = buffer[delaypos_n + 1];

            // Stored values are clamped to ±4, so repeated feedback cannot grow without bound.
            buffer[delaypos_n] = MathF.Min(MathF.Max(sample1 * drymix + tmp0 * wetmix, -4f), 4f);
            buffer[delaypos_n + 1] = MathF.Min(MathF.Max(sample2 * drymix + tmp1 * wetmix, -4), 4f);

            // Wraps after delaylen frames, e.g. after 9600 frames at 200 ms and 48 kHz.
            delaypos = (delaypos + 1) % delaylen;

            sample1 = sample1 * drymix2 + tmp0 * wetmix2;
            sample2 = sample2 * drymix2 + tmp1 * wetmix2;
        }


        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new IntEffectParameter()
                {
                    Name = "Delay (ms)",
                    Value = 200,
                    Default = 200,
                    MinValue = 100,
                    MaxValue = 1000
                }
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Expects the delay parameter first, in the order Parameters() returns.
            this.delay = (IntEffectParameter)parameters.ElementAt(0);
            this.delay.PropertyChanged += Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateParameters();
        }

        public void Dispose()
        {
            if (this.delay != null)
            {
                this.delay.PropertyChanged -= Parameter_PropertyChanged;
            }

            this.buffer = null;
        }
    }
}
