/*
 * Applies optional high-pass and low-pass biquad filtering to two channels, each with its own
 * filter chain so their states stay separate. Cutoffs come from two parameters and are divided by
 * the sample rate into the normalized frequencies that NWaves filters take. SetParameters must run
 * before SetFormat, because UpdateParameters reads both parameters and the rate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NWaves.Filters.Base;
using NWaves.Filters.BiQuad;
using RalriBex.Recast.Wpf.Helpers;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;

namespace RalriBex.Recast.Wpf.Effects.Audio
{
    internal class HLPassAudioEffect : BaseSampleEffect, IDisposable
    {
        private double srate;
        private DoubleEffectParameter highFreqParam;
        private DoubleEffectParameter lowFreqParam;
        private FilterChain filterChainCh1;
        private FilterChain filterChainCh2;

        public override void SetFormat(AudioFormat audioFormat)
        {
            srate = audioFormat.SampleRate;
            UpdateParameters();
        }


        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            sample1 = filterChainCh1.Process(sample1);
            sample2 = filterChainCh2.Process(sample2);
        }

        public void UpdateParameters()
        {
            // Chains are rebuilt from scratch on every change, so any filter state built up from
            // earlier samples is dropped.
            filterChainCh1 = new FilterChain();
            filterChainCh2 = new FilterChain();

            // A high-pass cutoff at its minimum of 0 means off, so no filter is added; otherwise,
            // e.g., 100 Hz at 44100 Hz gives a normalized cutoff of about 0.00227.
            if (highFreqParam.Value > highFreqParam.MinValue)
            {
                filterChainCh1.Add(new HighPassFilter(highFreqParam.Value / srate));
                filterChainCh2.Add(new HighPassFilter(highFreqParam.Value / srate));
            }

            // A low-pass cutoff at its 22000 maximum likewise leaves that filter out; when both
            // are added, the high-pass runs first.
            if (lowFreqParam.Value < lowFreqParam.MaxValue)
            {
                filterChainCh1.Add(new LowPassFilter(lowFreqParam.Value / srate));
                filterChainCh2.Add(new LowPassFilter(lowFreqParam.Value / srate));
            }
        }


        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new DoubleEffectParameter()
                {
                    Name = "High freq",
                    Value = 0,
                    Default = default,
                    MinValue = 0,
                    MaxValue = 1000,
                    Step = 10
                },
                new DoubleEffectParameter()
                {
                    Name = "Low freq",
                    Value = 22000,
                    Default = 22000,
                    MinValue = 1000,
                    MaxValue = 22000,
                    Step = 100
                }
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Order must match Parameters(): the high cutoff first, then the low cutoff.
            this.highFreqParam = (DoubleEffectParameter)parameters.ElementAt(0);
            this.highFreqParam.PropertyChanged += Parameter_PropertyChanged;

            this.lowFreqParam = (DoubleEffectParameter)parameters.ElementAt(1);
            this.lowFreqParam.PropertyChanged += Parameter_PropertyChanged;
        }


        private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateParameters();
        }

        public void Dispose()
        {
            if (this.highFreqParam != null)
            {
                this.highFreqParam.PropertyChanged -= Parameter_PropertyChanged;
            }

            if (this.lowFreqParam != null)
            {
                this.lowFreqParam.PropertyChanged -= Parameter_PropertyChanged;
            }
        }
    }

}
