using System;
using System.Collections.Generic;
using NWaves.Transforms;

namespace RalriBex.Recast.Wpf.AI.Audio
{
    /// <summary>
    /// Real FFT of a window of floats: size / 2 + 1 complex bins, their magnitude and phase, and
    /// the inverse back to size samples.
    /// </summary>
    public unsafe class RFFT
    {
        private readonly RealFft fft;
        private readonly float[] samples;

        public RFFT(int size)
        {
            this.fft = new RealFft(size);
            this.samples = new float[size];
        }

        /// <summary>Transforms the window's floats, read from its oldest to its newest.</summary>
        public void Direct(CircularWaveBuffer input, float[] re, float[] im)
        {
            int i = 0;
            using (IEnumerator<float> floats = input.GetFloatEnumerator())
            {
                while (floats.MoveNext() && i < this.samples.Length)
                {
                    this.samples[i++] = floats.Current;
                }
            }

            Array.Clear(this.samples, i, this.samples.Length - i);
            this.fft.Direct(this.samples, re, im);
        }

        public void MagnitudeSpectrum(float[] re, float[] im, float* output)
        {
            for (int i = 0; i < re.Length; i++)
            {
                output[i] = MathF.Sqrt((re[i] * re[i]) + (im[i] * im[i]));
            }
        }

        public void PhaseSpectrum(float[] re, float[] im, float[] output)
        {
            for (int i = 0; i < re.Length; i++)
            {
                output[i] = MathF.Atan2(im[i], re[i]);
            }
        }

        /// <summary>Writes size samples; normalize scales them by 1 / size.</summary>
        public void Inverse(float[] re, float[] im, float* output, bool normalize)
        {
            if (normalize)
            {
                this.fft.InverseNorm(re, im, this.samples);
            }
            else
            {
                this.fft.Inverse(re, im, this.samples);
            }

            for (int i = 0; i < this.samples.Length; i++)
            {
                output[i] = this.samples[i];
            }
        }
    }
}
