/*
 * Adds a stereo reverb. The two input channels are averaged to mono and fed through four parallel
 * feedback comb delays. Their sum passes through two chained allpass stages per output channel,
 * and the result is mixed half-and-half with the dry signal. Every delay line is a region of one
 * float buffer, addressed by a start offset plus a wrapping position. SetParameters must run
 * before SetFormat, because UpdateParameters reads both parameters. SetFormat must run before
 * ProcessSample, because region lengths stay zero until then and the integer modulo by them would
 * throw.
 */
namespace RalriBex.Recast.Wpf.Effects.Audio
{
    using RalriBex.Recast.Wpf.Models;
    using RalriBex.Recast.Wpf.Models.Parameters;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public class ReverbAudioEffect : BaseSampleEffect, IDisposable
    {
        /// <summary>
        /// Shared storage for all eight delay regions; its size is fixed, so the regions' combined
        /// extent at the largest room size and sample rate has to fit in 500000 floats.
        /// </summary>
        private readonly float[] buffer;
        /// <summary>
        /// Comb base delay in milliseconds, 10 to 100, mapped from the room percentage.
        /// </summary>
        private int roomSize;
        private float dry;
        private float wet;
        private float sampleRate;
        /// <summary>
        /// Start offsets of the comb regions in buffer; each matching Length is that comb's delay
        /// in samples and each Pos its current index, kept in [0, Length).
        /// </summary>
        private int comb1;
        private int comb2;
        private int comb3;
        private int comb4;
        private int comb1Length;
        private int comb2Length;
        private int comb3Length;
        private int comb4Length;
        private int comb1Pos;
        private int comb2Pos;
        private int comb3Pos;
        private int comb4Pos;
        /// <summary>
        /// Start offsets of the allpass regions, with the same Length and Pos pattern as the combs.
        /// </summary>
        private int allpassL1;
        private int allpassR1;
        private int allpassL2;
        private int allpassR2;
        private int allpassL1Start;
        private int allpassL1Length;
        private int allpassR1Length;
        private int allpassL2Length;
        private int allpassR2Length;
        private int allpassL1Pos;
        private int allpassR1Pos;
        private int allpassL2Pos;
        private int allpassR2Pos;
        private float damp;
        private float ring;

        private IntEffectParameter room;
        private IntEffectParameter damping;

        public ReverbAudioEffect()
        {
            // Allocated once; UpdateParameters only moves offsets inside it, so changing room size
            // or sample rate never reallocates.
            this.buffer = new float[500000];
        }

        public override void SetFormat(AudioFormat audioFormat)
        {
            this.sampleRate = audioFormat.SampleRate;
            this.UpdateParameters();
        }

        private void UpdateParameters()
        {
            // Room percentage maps linearly to 10–100 ms: 0% gives 10, 50% gives 55, 100% gives
            // 100.
            this.roomSize = Convert.ToInt32(10 + (this.room.Value / 100f) * 90);
            // Comb feedback is 1 minus Hardness/100, capped at 0.9: Hardness 24 gives 0.76, and
            // Hardness 0 would give 1 but is held to 0.9.
            this.damp = (float)Math.Min(1f - this.damping.Value / 100f, 0.9);
            this.ring = 0.5f;

            // Both mixes equal 2^-1 = 0.5, so dry and reverberated paths contribute equally.
            this.dry = (float)Math.Pow(2, -1);
            this.wet = (float)Math.Pow(2, -1);

            this.comb1 = 0;
            // Comb delays scale with room size at ratios 1, 1.1, 1.3 and 1.5; at room 100 and
            // 48000 Hz they are 4800, 5280, 6240 and 7200 samples, and each start comes from sums
            // of earlier starts and lengths.
            this.comb1Length = Convert.ToInt32(Math.Floor(roomSize * this.sampleRate / 1000));
            this.comb2 = this.comb1Length;
            this.comb2Length = Convert.ToInt32(Math.Floor(1.1 * roomSize * this.sampleRate / 1000));

            this.comb3 = this.comb2Length + this.comb1Length;
            this.comb3Length = Convert.ToInt32(Math.Floor(1.3 * roomSize * this.sampleRate / 1000));

            // Allpass delays ignore room size: 2 and 1 ms on the left, 2.5 and 1.5 ms on the
            // right. In the 48000 Hz, room 100 example, the left allpass starts at 16320 and
            // 33072, the right at 16416 and 33120, comb4 at 16536, and the last region ends at
            // 33192.
            this.allpassL1 = this.comb3Length + this.comb2Length + this.comb1Length;
            this.allpassL1Length = Convert.ToInt32(Math.Floor(2f * this.sampleRate / 1000));
            this.allpassR1 = this.allpassL1Length + this.allpassL1Start + this.comb3Length + this.comb2Length + this.comb1Length;
            this.allpassR1Length = Convert.ToInt32(Math.Floor(2.5 * this.sampleRate / 1000d));

            this.comb4 = this.allpassR1Length + this.allpassL1Length + this.allpassL1Start + this.comb3Length + this.comb2Length + this.comb1Length;
            this.comb4Length = Convert.ToInt32(Math.Floor(1.5 * roomSize * this.sampleRate / 1000));

            this.allpassL2 = this.comb4 + this.allpassR1Length + this.allpassL1Length + this.allpassL1Start + this.comb3Length + this.comb2Length + this.comb1Length;
            this.allpassL2Length = Convert.ToInt32(Math.Floor(1f * this.sampleRate / 1000));
            this.allpassR2 = this.allpassL2Length + this.comb4 + this.allpassR1Length + this.allpassL1Length + this.allpassL1Start + this.comb3Length + this.comb2Length + this.comb1Length;
            this.allpassR2Length = Convert.ToInt32(Math.Floor(1.5 * this.sampleRate / 1000));
        }

        protected override void ProcessSample(ref float spl0, ref float spl1)
        {
            // The reverb runs on one mono input, and the dry channels are scaled before the wet
            // signal is added back.
            var inp = (spl0 + spl1) / 2;
            spl0 = spl0 * this.dry;
            spl1 = spl1 * this.dry;

            // Each comb stores input times its gain (1, 0.7, 0.5, 0.2) plus damp times the value
            // written at this index one full length ago, giving a decaying repeat every Length
            // samples.
            this.buffer[this.comb1 + this.comb1Pos] = inp + this.buffer[this.comb1 + this.comb1Pos] * this.damp;
            this.buffer[this.comb2 + this.comb2Pos] = inp * 0.7f + this.buffer[this.comb2 + this.comb2Pos] * this.damp;
            this.buffer[this.comb3 + this.comb3Pos] = inp * 0.5f + this.buffer[this.comb3 + this.comb3Pos] * this.damp;
            this.buffer[this.comb4 + this.comb4Pos] = inp * 0.2f + this.buffer[this.comb4 + this.comb4Pos] * this.damp;
            // Positions advance before the read below, so the sum takes each comb's oldest stored
            // sample, the one to be overwritten next.
            this.comb1Pos = ++this.comb1Pos % this.comb1Length;
            this.comb2Pos = ++this.comb2Pos % this.comb2Length;
            this.comb3Pos = ++this.comb3Pos % this.comb3Length;
            this.comb4Pos = ++this.comb4Pos % this.comb4Length;
            inp = this.buffer[this.comb1 + this.comb1Pos]
                + this.buffer[this.comb2 + this.comb2Pos]
                + this.buffer[this.comb3 + this.comb3Pos] + this.buffer[this.comb4 + this.comb4Pos];

            // Each allpass stage stores its input plus ring times the old value, then outputs the
            // input minus ring times the value just stored; the left chain runs L1 then L2.
            this.buffer[this.allpassL1 + this.allpassL1Pos] = inp + this.buffer[this.allpassL1 + this.allpassL1Pos] * this.ring;
            var outL1 = inp - this.buffer[this.allpassL1 + this.allpassL1Pos] * this.ring;
            this.allpassL1Pos = ++this.allpassL1Pos % this.allpassL1Length;
            this.buffer[this.allpassL2 + this.allpassL2Pos] = outL1 + this.buffer[this.allpassL2 + this.allpassL2Pos] * this.ring;
            var outL2 = outL1 - this.buffer[this.allpassL2 + this.allpassL2Pos] * this.ring;
            spl0 = spl0 + outL2 * this.wet;
            this.allpassL2Pos = ++this.allpassL2Pos % this.allpassL2Length;

            // The right chain repeats the same steps with R1 and R2 from the same comb sum, so
            // only the allpass delays differ between channels.
            this.buffer[this.allpassR1 + this.allpassR1Pos] = inp + this.buffer[this.allpassR1 + this.allpassR1Pos] * this.ring;
            var outR1 = inp - this.buffer[this.allpassR1 + this.allpassR1Pos] * this.ring;
            this.allpassR1Pos = ++this.allpassR1Pos % this.allpassR1Length;
            this.buffer[this.allpassR2 + this.allpassR2Pos] = outR1 + this.buffer[this.allpassR2 + this.allpassR2Pos] * this.ring;
            var outR2 = outR1 - this.buffer[this.allpassR2 + this.allpassR2Pos] * this.ring;
            spl1 = spl1 + outR2 * this.wet;
            this.allpassR2Pos = ++this.allpassR2Pos % this.allpassR2Length;
        }

        /// <summary>
        /// Defaults are room 100% and Hardness 24; SetParameters takes them by position, so this
        /// order must match.
        /// </summary>
        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new[]
            {
                new IntEffectParameter { Name = "Room Size (%)", Value = 100, Default = 100, MinValue = 0, MaxValue = 100 },
                new IntEffectParameter { Name = "Hardness", Value = 24, Default = 24, MinValue = 0, MaxValue = 100 },
            };
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // Parameters are read by index and cast, and a change to either one triggers a full
            // UpdateParameters.
            this.room = (IntEffectParameter)parameters.ElementAt(0);
            this.room.PropertyChanged += this.Parameter_PropertyChanged;
            this.damping = (IntEffectParameter)parameters.ElementAt(1);
            this.damping.PropertyChanged += this.Parameter_PropertyChanged;
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Recomputes lengths and offsets without clearing buffer or resetting positions, so
            // stored echo content carries into the new layout.
            this.UpdateParameters();
        }

        public void Dispose()
        {
            // Unsubscribes only from parameters that SetParameters assigned, so disposing before
            // that call does nothing.
            if (this.room != null)
            {
                this.room.PropertyChanged -= this.Parameter_PropertyChanged;
            }

            if (this.damping != null)
            {
                this.damping.PropertyChanged -= this.Parameter_PropertyChanged;
            }
        }
    }
}
