/*
 * Each catalogue audio effect is run on synthetic signals and one audible property is checked.
 * Create finds the entry by id, builds the effect and sets the default format. Run feeds a mono
 * signal as interleaved stereo float bytes and collects the left channel. Sine, Rms, Frequency and
 * CountMinima then measure the result. Expected values are worked out from the entry's own
 * parameters rather than fixed numbers. An effect keeps its state between Run calls, and the robot
 * test relies on that when it runs the same effect again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using RalriBex.Recast.Wpf.Services;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    /// <summary>
    /// Each catalogue audio effect, created by EffectsService as AudioService creates it, on
    /// stereo float samples at 48 kHz.
    /// </summary>
    [Collection(AppDataFolder.Name)]
    public class AudioEffectTests
    {
        /// <summary>
        /// Samples per second per channel. Rate / 100 = 480 frames is the 10 ms block used by Run,
        /// and the delay and frequency maths below assume the default format has this rate.
        /// </summary>
        private const int Rate = 48000;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own started
        /// service, and parameter edits in one test stay on that test's catalogue entries.
        /// </summary>
        private readonly EffectsService service = AppDataFolder.StartedEffectsService();

        [Fact]
        public void RobotSwingsTheAmplitudeFasterWhenItsFrequencyRises()
        {
            var (effect, entry) = this.Create("robot");
            var ones = Enumerable.Repeat(1f, Rate).ToArray();

            // A constant input of 1 makes the output equal the effect's gain. A minimum near 0 and
            // a maximum near 1 show the gain swinging over its whole range.
            var output = Run(effect, ones);
            Assert.InRange(output.Min(), -0.01f, 0.01f);
            Assert.InRange(output.Max(), 0.99f, 1.01f);
            int swings = CountMinima(output);

            ((IntEffectParameter)entry.Parameters[0]).Value *= 2;
            // The effect is not recreated, so this passes only if the doubled first parameter
            // reaches the running effect. Twice the frequency should give twice the dips, within 2
            // for a dip gained or lost at the block edges: 50 dips would allow 98 to 102.
            int fasterSwings = CountMinima(Run(effect, ones));

            Assert.InRange(fasterSwings, (2 * swings) - 2, (2 * swings) + 2);

            // A minute on, the gain still swings as fast.
            for (int second = 0; second < 60; second++)
            {
                // Runs 60 more seconds of samples (2,880,000 frames) through the effect, so its
                // internal position has grown a lot before the swing rate is measured again.
                Run(effect, ones);
            }

            Assert.InRange(CountMinima(Run(effect, ones)), fasterSwings - 2, fasterSwings + 2);
        }

        [Fact]
        public void DelayEchoesAnImpulseAfterItsDelay()
        {
            var (effect, entry) = this.Create("delay");
            // The parameter is read as milliseconds and converted to samples. Multiplying before
            // dividing keeps the result exact: 250 ms gives 250 * 48000 / 1000 = 12000. The
            // impulse buffer is one second long, so a delay must stay under 1000 ms for that index
            // to exist.
            int delaySamples = ((IntEffectParameter)entry.Parameters[0]).Value * Rate / 1000;
            var impulse = new float[Rate];
            impulse[0] = 1f;

            var output = Run(effect, impulse);

            // The dry impulse passes at full level, nothing comes out until the delay has passed,
            // and then the echo arrives at about half level.
            Assert.Equal(1f, output[0]);
            Assert.All(output.Skip(1).Take(delaySamples - 1), s => Assert.Equal(0f, s));
            Assert.InRange(output[delaySamples], 0.4f, 0.6f);
        }

        [Fact]
        public void DistortAmplifiesQuietSamplesAndSqueezesLoudOnes()
        {
            var (effect, entry) = this.Create("distort");
            // The parameter acts like decibels: every 6 units doubles the gain, so 12 gives a
            // preamp of 4.
            float preamp = MathF.Pow(2, ((IntEffectParameter)entry.Parameters[0]).Value / 6f);

            var output = Run(effect, new[] { 0.001f, 0.5f, -0.5f });

            // A quiet sample stays in the linear range and is scaled exactly by the preamp, to 5
            // decimal places.
            Assert.Equal(0.001f * preamp, output[0], 5);
            // A loud sample comes out at under a tenth of what linear gain would give, but not
            // near zero.
            Assert.InRange(output[1], 0.04f, 0.5f * preamp / 10);
            // Equal and opposite inputs give equal and opposite outputs, so the curve is
            // odd-symmetric.
            Assert.Equal(-output[1], output[2]);
        }

        [Fact]
        public void ReverbLeavesATailAfterTheInputStops()
        {
            var (effect, _) = this.Create("reverb");
            var input = new float[Rate];
            // 100 ms of a 440 Hz tone, followed by 900 ms of silence.
            Sine(440, 0.5f).Take(Rate / 10).ToArray().CopyTo(input, 0);

            var output = Run(effect, input);

            // The window from 200 ms to 300 ms starts 100 ms after the input stopped, yet it must
            // still carry sound.
            Assert.True(Rms(output.Skip(Rate / 5).Take(Rate / 10)) > 0.001);
            // The tail just after the tone must be quieter than the tone itself.
            Assert.True(Rms(output.Skip(Rate / 10).Take(Rate / 10)) < Rms(output.Take(Rate / 10)));
        }

        [Fact]
        public void PitchShiftMovesTheSineFrequency()
        {
            var (effect, entry) = this.Create("pitchShift");
            // The parameter is a frequency ratio: with 1.5, a 400 Hz input should measure between
            // 570 and 630 Hz.
            double shift = ((DoubleEffectParameter)entry.Parameters[0]).Value;

            var output = Run(effect, Sine(400, 0.5f).Take(Rate).ToArray());

            // Only the second half is measured, so any start-up transient of the shifter is left
            // out.
            double frequency = Frequency(output.Skip(Rate / 2).ToArray());
            Assert.InRange(frequency, 400 * shift * 0.95, 400 * shift * 1.05);
        }

        [Fact]
        public void FlangerMixesInADelayThatVaries()
        {
            var (effect, _) = this.Create("flanger");
            // One second of a 3 kHz tone, high enough for comb filtering from a short delay to
            // change its level.
            var input = Sine(3000, 0.5f).Take(Rate).ToArray();

            var output = Run(effect, input);

            // Splits the output into 20 windows of 50 ms (2400 samples). A delay that varies
            // shifts the comb filtering, so the window levels must spread by more than 0.05. The
            // failure message lists all the levels.
            var levels = Enumerable.Range(0, 20).Select(i => Rms(output.Skip(i * Rate / 20).Take(Rate / 20))).ToList();
            Assert.True(levels.Max() - levels.Min() > 0.05, string.Join(", ", levels));
        }

        [Fact]
        public void NoiseReductionReturnsTheInputThroughItsWindowAfterItsLatency()
        {
            var (effect, _) = this.Create("dtln");
            var input = Sine(300, 0.1f).Take(Rate).ToArray();

            var output = Run(effect, input);

            // The effect may hold samples back as latency, so the output can be up to 1000 samples
            // shorter than the input, but never longer.
            Assert.InRange(output.Length, Rate - 1000, Rate);
            var settled = output.Skip(Rate / 2).ToArray();
            // Only the second half is checked. The 300 Hz tone must survive at its frequency and
            // at its level within 10%.
            Assert.InRange(Frequency(settled), 290, 310);
            Assert.InRange(Rms(settled), Rms(input) * 0.9, Rms(input) * 1.1);
        }

        private (IAudioEffect Effect, Effect Entry) Create(string id)
        {
            // Single throws if the id is missing from the catalogue or listed twice.
            var entry = this.service.GetAudioEffects().Single(e => e.Id == id);
            var effect = this.service.CreateAudioEffect(entry);
            effect.SetFormat(AudioFormat.Default());
            return (effect, entry);
        }

        /// <summary>Feeds mono samples as stereo in 10 ms blocks and returns the left channel out.</summary>
        private static float[] Run(IAudioEffect effect, float[] mono)
        {
            var output = new List<float>();
            // Steps through the input 480 frames (10 ms) at a time.
            for (int start = 0; start < mono.Length; start += Rate / 100)
            {
                // The last block is shorter when the input length is not a multiple of 480.
                int frames = Math.Min(Rate / 100, mono.Length - start);
                var stereo = new float[frames * 2];
                for (int i = 0; i < frames; i++)
                {
                    // The same mono sample is written to both the left and the right channel.
                    stereo[2 * i] = stereo[(2 * i) + 1] = mono[start + i];
                }

                // Reinterprets the floats as bytes in machine order, the raw form that Process
                // takes.
                var bytes = MemoryMarshal.AsBytes(stereo.AsSpan()).ToArray();
                // Process may return a different buffer, offset and length, so only the returned
                // slice is read. Its length may differ from the input's when the effect buffers
                // audio.
                var (buffer, offset, length) = effect.Process(bytes, 0, bytes.Length);
                var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, length));
                // Even indices are the left channel of each interleaved frame.
                for (int i = 0; i < samples.Length; i += 2)
                {
                    output.Add(samples[i]);
                }
            }

            return output.ToArray();
        }

        private static IEnumerable<float> Sine(double frequency, float amplitude)
        {
            // The sequence never ends, so callers must Take from it. The phase is worked out from
            // the sample index on each step instead of being added up.
            for (int i = 0; ; i++)
            {
                yield return amplitude * (float)Math.Sin(2 * Math.PI * frequency * i / Rate);
            }
        }

        /// <summary>
        /// Squares are taken in double to keep precision over 48000 samples. Average throws on an
        /// empty sequence.
        /// </summary>
        private static double Rms(IEnumerable<float> samples) => Math.Sqrt(samples.Average(s => (double)s * s));

        /// <summary>Frequency from the rising zero crossings.</summary>
        private static double Frequency(float[] samples)
        {
            int crossings = 0;
            for (int i = 1; i < samples.Length; i++)
            {
                if (samples[i - 1] < 0 && samples[i] >= 0)
                {
                    crossings++;
                }
            }

            // Counts rising crossings per second: 24000 samples of a 400 Hz tone hold about 200 of
            // them, and 200 * 48000 / 24000 = 400. Missing one crossing over half a second costs 2
            // Hz.
            return crossings * (double)Rate / samples.Length;
        }

        private static int CountMinima(float[] samples)
        {
            int minima = 0;
            for (int i = 1; i < samples.Length - 1; i++)
            {
                // The sample must lie below 0.01, must not be above the one before and must be
                // strictly below the one after. In a flat bottom of equal samples only the last
                // one counts, so each dip is counted once. The first and last samples are never
                // counted.
                if (samples[i] < 0.01f && samples[i] <= samples[i - 1] && samples[i] < samples[i + 1])
                {
                    minima++;
                }
            }

            return minima;
        }
    }
}
