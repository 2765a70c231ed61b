/*
 * Applies a stereo sample effect in place: Process reinterprets the byte range as 32-bit floats
 * and passes each consecutive pair to the subclass's ProcessSample. It then returns the same
 * buffer, offset and count it was given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RalriBex.Recast.Wpf.Models;

namespace RalriBex.Recast.Wpf.Effects.Audio
{
    public abstract class BaseSampleEffect : IAudioEffect
    {
        public abstract void SetFormat(AudioFormat audioFormat);
        public abstract void SetParameters(IEnumerable<IEffectParameter> parameters);
        protected abstract void ProcessSample(ref float sample1, ref float sample2);

        public (byte[] buffer, int offset, int length) Process(byte[] buffer, int bufferOffset, int bufferCount)
        {
            var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(bufferOffset, bufferCount));
            // Steps two floats at a time, so the samples are treated as interleaved pairs;
            // trailing bytes that do not make a whole float are dropped by the cast.
            for (int i = 0; i < samples.Length; i += 2)
            {
                this.ProcessSample(ref samples[i], ref samples[i + 1]);
            }

            return (buffer, bufferOffset, bufferCount);
        }
    }
}
