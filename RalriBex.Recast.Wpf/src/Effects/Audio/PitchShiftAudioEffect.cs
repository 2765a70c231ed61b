/*
 * Shifts the pitch of a stereo stream sample by sample, with one NWaves vocoder for each channel.
 * SetParameters stores the shift parameter and watches it. SetFormat then builds both vocoders
 * from the sample rate and the shift, so it must follow SetParameters. Every later change to the
 * parameter replaces both vocoders, dropping the frames they held.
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
    /// Moves the pitch up or down by a ratio, keeping the duration, with a phase vocoder.
    /// </summary>
    public class PitchShiftAudioEffect : BaseSampleEffect, IDisposable
    {
        private int sampleRate;
        private DoubleEffectParameter shift;
        private PitchShiftVocoderEffect pitchShiftCh1;
        private PitchShiftVocoderEffect pitchShiftCh2;

        public override void SetFormat(AudioFormat audioFormat)
        {
            this.sampleRate = (int)audioFormat.SampleRate;
            this.UpdateParameters();
        }

        protected override void ProcessSample(ref float sample1, ref float sample2)
        {
            sample1 = this.pitchShiftCh1.Process(sample1);
            sample2 = this.pitchShiftCh2.Process(sample2);
        }

        private void UpdateParameters()
        {
            // One vocoder a channel, because each keeps its own frames.
            this.pitchShiftCh1 = new PitchShiftVocoderEffect(this.sampleRate, this.shift.Value);
            this.pitchShiftCh2 = new PitchShiftVocoderEffect(this.sampleRate, this.shift.Value);
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            // The shift is a frequency ratio: 2 raises the pitch by an octave, 0.5 lowers it by
            // one, and the default 1.5 raises it by about a fifth.
            return new IEffectParameter[]
            {
                new DoubleEffectParameter { Name = "Shift", Value = 1.5, Default = 1.5, MinValue = 0.5, MaxValue = 2, Step = 0.05 },
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.shift = (DoubleEffectParameter)parameters.ElementAt(0);
            this.shift.PropertyChanged += this.Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateParameters();
        }

        public void Dispose()
        {
            // A null shift means SetParameters never ran, so there is no handler to remove.
            if (this.shift != null)
            {
                this.shift.PropertyChanged -= this.Parameter_PropertyChanged;
            }
        }
    }
}
