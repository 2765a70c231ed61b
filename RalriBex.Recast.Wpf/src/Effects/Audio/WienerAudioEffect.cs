/*
 * Filters each channel separately with an NWaves Wiener filter, one instance per channel so their
 * sample histories stay apart. UpdateParameters builds both filters from Size and Threshold, and
 * it runs on SetFormat and on every parameter change. SetParameters must therefore run first, and
 * SetFormat before ProcessSample, which uses the filters.
 */
namespace RalriBex.Recast.Wpf.Effects.Audio
{
    using NWaves.Filters;
    using RalriBex.Recast.Wpf.Models;
    using RalriBex.Recast.Wpf.Models.Parameters;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    internal class WienerAudioEffect : BaseSampleEffect, IDisposable
    {
        private IntEffectParameter size;
        private DoubleEffectParameter noise;
        private WienerFilter wienerFilterCh1;
        private WienerFilter wienerFilterCh2;

        public override void SetFormat(AudioFormat audioFormat)
        {
            // The audio format itself is not used; this only creates the filters.
            this.UpdateParameters();
        }

        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            sample1 = this.wienerFilterCh1.Process(sample1);
            sample2 = this.wienerFilterCh2.Process(sample2);
        }

        public void UpdateParameters()
        {
            // Rebuilding replaces both filters with new instances, so processing after any
            // parameter change starts from an empty history.
            this.wienerFilterCh1 = new WienerFilter(this.size.Value, this.noise.Value);
            this.wienerFilterCh2 = new WienerFilter(this.size.Value, this.noise.Value);
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new IntEffectParameter { Name = "Size", Value = 9, Default = 9, MinValue = 1, MaxValue = 29, Step = 2 },
                new DoubleEffectParameter { Name = "Threshold", Value = 0, Default = 0, MinValue = 0, MaxValue = 5, Step=0.05 },
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.size = (IntEffectParameter)parameters.ElementAt(0);
            this.size.PropertyChanged += this.Parameter_PropertyChanged;
            this.noise = (DoubleEffectParameter)parameters.ElementAt(1);
            this.noise.PropertyChanged += this.Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateParameters();
        }

        public void Dispose()
        {
            if (this.size != null)
            {
                this.size.PropertyChanged -= this.Parameter_PropertyChanged;
            }

            if (this.noise != null)
            {
                this.noise.PropertyChanged -= this.Parameter_PropertyChanged;
            }
        }
    }
}
