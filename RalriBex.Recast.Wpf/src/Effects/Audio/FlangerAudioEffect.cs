/*
 * Runs a stereo flanger one sample pair at a time, with a separate NWaves flanger for each
 * channel. SetParameters must come first: it stores the three user parameters and subscribes to
 * their changes. SetFormat then takes the sample rate and builds both flangers, which
 * ProcessSample needs before its first call. Any change to a parameter rebuilds both flangers from
 * the current values, so their delay lines start again empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NWaves.Effects;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;

namespace RalriBex.Recast.Wpf.Effects.Audio
{
    /// <summary>
    /// Mixes the signal with a copy of itself delayed by a small period that an LFO sweeps.
    /// </summary>
    public class FlangerAudioEffect : BaseSampleEffect, IDisposable
    {
        private int sampleRate;
        private DoubleEffectParameter lfoFrequency;
        private DoubleEffectParameter width;
        private DoubleEffectParameter depth;
        private FlangerEffect flangerCh1;
        private FlangerEffect flangerCh2;

        public override void SetFormat(AudioFormat audioFormat)
        {
            // A new format also rebuilds both flangers at the new rate, since CreateFlanger reads
            // sampleRate.
            this.sampleRate = (int)audioFormat.SampleRate;
            this.UpdateParameters();
        }

        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            sample1 = this.flangerCh1.Process(sample1);
            sample2 = this.flangerCh2.Process(sample2);
        }

        private void UpdateParameters()
        {
            // One flanger a channel, because each keeps its own delay line.
            this.flangerCh1 = this.CreateFlanger();
            this.flangerCh2 = this.CreateFlanger();
        }

        /// <summary>The output is (1 - depth) of the signal plus depth of its swept, delayed copy.</summary>
        private FlangerEffect CreateFlanger()
        {
            // Width is given in milliseconds and passed in seconds, so the default 3 ms becomes
            // 0.003; with the default depth of 0.5, Dry is 0.5.
            return new FlangerEffect(this.sampleRate, (float)this.lfoFrequency.Value, (float)(this.width.Value / 1000), (float)this.depth.Value)
            {
                Dry = 1 - (float)this.depth.Value,
                Wet = 1,
            };
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            // SetParameters reads these by position, so the order LFO frequency, width, depth must
            // stay in step with it.
            return new IEffectParameter[]
            {
                new DoubleEffectParameter { Name = "LFO frequency (Hz)", Value = 1, Default = 1, MinValue = 0.1, MaxValue = 5, Step = 0.1 },
                new DoubleEffectParameter { Name = "Width (ms)", Value = 3, Default = 3, MinValue = 1, MaxValue = 10, Step = 0.5 },
                new DoubleEffectParameter { Name = "Depth", Value = 0.5, Default = 0.5, MinValue = 0, MaxValue = 1, Step = 0.05 },
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.lfoFrequency = (DoubleEffectParameter)parameters.ElementAt(0);
            this.width = (DoubleEffectParameter)parameters.ElementAt(1);
            this.depth = (DoubleEffectParameter)parameters.ElementAt(2);
            this.lfoFrequency.PropertyChanged += this.Parameter_PropertyChanged;
            this.width.PropertyChanged += this.Parameter_PropertyChanged;
            this.depth.PropertyChanged += this.Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateParameters();
        }

        public void Dispose()
        {
            // The three parameters are set together, so checking one tells whether SetParameters
            // ran and the handlers need removing.
            if (this.lfoFrequency != null)
            {
                this.lfoFrequency.PropertyChanged -= this.Parameter_PropertyChanged;
                this.width.PropertyChanged -= this.Parameter_PropertyChanged;
                this.depth.PropertyChanged -= this.Parameter_PropertyChanged;
            }
        }
    }
}
