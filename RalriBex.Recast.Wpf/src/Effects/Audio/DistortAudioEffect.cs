/*
 * Soft-clips both channels: samples are boosted by the gain parameter, then any magnitude above a
 * fixed threshold is compressed by a curve whose strength comes from the hardness parameter.
 * SetParameters must come before SetFormat, since UpdateParameters reads both parameter values.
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
    public class DistortAudioEffect : BaseSampleEffect, IDisposable
    {
        private float preamp;
        private float soft;
        private float maxv;
        /// <summary>
        /// After the 2^(x/6) conversion this is a factor of about 0.039, the level above which
        /// clipping starts.
        /// </summary>
        private float maxVolume = -28;

        private IntEffectParameter gain;
        private IntEffectParameter hardness;

        public override void SetFormat(AudioFormat audioFormat)
        {
            UpdateParameters();
        }


        private void UpdateParameters()
        {
            // Gain is in dB, so the default 15 gives 2^2.5 ≈ 5.66.
            preamp = MathF.Pow(2, gain.Value / 6.0F);
            // Hardness 6 gives 64 and hardness 1 gives 2; the larger value squeezes the excess
            // harder.
            soft = MathF.Pow(2, hardness.Value);
            maxv = MathF.Pow(2, maxVolume / 6.0F);
        }

        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            sample1 = sample1 * preamp;

            var u = MathF.Abs(sample1);
            if (u > maxv)
            {
                var sign = MathF.Sign(sample1);
                // The excess maps to msoft / (soft + msoft), which is below 1, so the magnitude
                // stays under maxv + 1 and the sign is kept. With the defaults, 0.1 × 5.66 = 0.566
                // gives an excess of 0.527, adds 0.527 / 64.527 ≈ 0.008, and ends at about 0.047.
                var msoft = u - maxv;
                sample1 = sign * (maxv + msoft / (soft + msoft));
            }

            sample2 = sample2 * preamp;

            u = MathF.Abs(sample2);
            if (u > maxv)
            {
                var sign = MathF.Sign(sample2);
                var msoft = u - maxv;
                sample2 = sign * (maxv + msoft / (soft + msoft));
            }
        }


        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[]
            {
                new IntEffectParameter()
                {
                    Name = "Gain (dB)",
                    Value = 15,
                    Default = 15,
                    MinValue = 0,
                    MaxValue = 30
                },
                new IntEffectParameter()
                {
                    Name = "Hardness",
                    Value = 6,
                    Default = 6,
                    MinValue = 1,
                    MaxValue = 10
                }
                
                
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Parameter order must match Parameters(): gain first, then hardness.
            this.gain = (IntEffectParameter)parameters.ElementAt(0);
            this.gain.PropertyChanged += Parameter_PropertyChanged;
            
            this.hardness = (IntEffectParameter)parameters.ElementAt(1);
            this.hardness.PropertyChanged += Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateParameters();
        }

        public void Dispose()
        {
            if (this.gain != null)
            {
                this.gain.PropertyChanged -= Parameter_PropertyChanged;
            }

            if (this.hardness != null)
            {
                this.hardness.PropertyChanged -= Parameter_PropertyChanged;
            }
        }
    }
}
