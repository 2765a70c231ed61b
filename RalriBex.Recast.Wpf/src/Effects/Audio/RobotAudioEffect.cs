/*
 * Applies amplitude modulation: each sample of both channels is multiplied by a gain that follows
 * a raised sine, scaled by the Amplitude parameter. The phase advances by a per-sample step
 * derived from Frequency and the sample rate. SetParameters must run before SetFormat, since
 * UpdateParameters reads the frequency parameter.
 */
namespace RalriBex.Recast.Wpf.Effects.Audio
{
    using RalriBex.Recast.Wpf.Models;
    using RalriBex.Recast.Wpf.Models.Parameters;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public class RobotAudioEffect : BaseSampleEffect, IDisposable
    {
        private IntEffectParameter frequency;
        private DoubleEffectParameter amplitude;

        private float sampleRate;
        private float t;
        private float phaseStep;

        public override void SetFormat(AudioFormat audioFormat)
        {
            this.sampleRate = audioFormat.SampleRate;
            this.UpdateParameters();
        }

        private void UpdateParameters()
        {
            // For 440 Hz at 48000 Hz the step is 2π·440/48000 ≈ 0.0576 radians of t per sample.
            this.phaseStep = 2f * (float)Math.PI * this.frequency.Value / this.sampleRate;
        }

        protected override void ProcessSample(ref float spl0, ref float spl1)
        {
            // r swings between 0 and 1; because the sine is taken of 2t, it completes one cycle
            // each time t advances by π.
            var r = 0.5f + (float)Math.Sin(this.t * 2f) / 2f;
            // m stays within [1 - Amplitude, 1]: Amplitude 1 gives m = r, silencing the signal at
            // each trough, while 0 leaves it unchanged.
            var m = 1.0 + this.amplitude.Value * (r - 1f);

            spl0 *= (float)m;
            spl1 *= (float)m;

            // t wraps at pi, one period of sin(2t), so its float steps stay fine over long runs.
            this.t = (this.t + this.phaseStep) % (float)Math.PI;
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new IntEffectParameter { Name = "Frequency (Hz)", Value = 440, Default = 440, MinValue = 80, MaxValue = 2000, },
                new DoubleEffectParameter { Name = "Amplitude", Value = 1, Default = 1, MinValue = 0, MaxValue = 1 },
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.frequency = (IntEffectParameter)parameters.ElementAt(0);
            this.amplitude = (DoubleEffectParameter)parameters.ElementAt(1);

            this.frequency.PropertyChanged += this.Parameter_PropertyChanged;
            this.amplitude.PropertyChanged += this.Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only phaseStep is derived; amplitude is read on every sample, so its changes apply
            // at once either way.
            this.UpdateParameters();
        }

        public void Dispose()
        {
            if (this.frequency != null)
            {
                this.frequency.PropertyChanged -= this.Parameter_PropertyChanged;
            }

            if (this.amplitude != null)
            {
                this.amplitude.PropertyChanged -= this.Parameter_PropertyChanged;
            }
        }
    }
}
