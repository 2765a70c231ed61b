/*
 * Buffers each block handed to AddSamples and plays it on an output that the first block after
 * SetFormat creates, then reports that block's peak level. SetFormat stops the player and swaps in
 * a fresh buffer for the new format. Dispose stops it and drops the buffer, so later blocks are
 * ignored until SetFormat runs again. The lock guards only the player and the buffer; the level is
 * set and raised outside it.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace RalriBex.Recast.Wpf.Models.Renderers
{
    /// <summary>
    /// Plays the processed samples on the default output device and reports their peak level for
    /// the meter.
    /// </summary>
    public class WaveOutRenderer : IAudioRenderer, IDisposable
    {
        private readonly object sync = new object();
        private IWavePlayer player;
        private BufferedWaveProvider provider;

        public event EventHandler AudioLevelChanged;

        /// <summary>Gets the peak absolute sample value of the last block, from 0 to 1.</summary>
        public double AudioLevel { get; private set; }

        public void SetFormat(AudioFormat format)
        {
            lock (this.sync)
            {
                this.Stop();
                // Half a second of audio is kept. With DiscardOnBufferOverflow, blocks that arrive
                // while the buffer is full are dropped instead of throwing, so a stalled player
                // loses audio rather than failing the caller.
                this.provider = new BufferedWaveProvider(format.AsWaveFormat(), TimeSpan.FromMilliseconds(500))
                {
                    DiscardOnBufferOverflow = true,
                };
            }
        }

        public void AddSamples(byte[] buffer, int offset, int count)
        {
            lock (this.sync)
            {
                if (this.provider == null)
                {
                    return;
                }

                this.provider.AddSamples(buffer, offset, count);
                // The player is created here after SetFormat or Dispose has cleared it. When
                // CreatePlayer gives null, it is asked again on every later block.
                if (this.player == null)
                {
                    this.player = this.CreatePlayer();
                    this.player?.Init(this.provider);
                    this.player?.Play();
                }
            }

            float peak = 0;
            // The bytes are read as 32-bit floats, and a trailing partial sample is ignored. For
            // the samples 0.2, -0.7 and 1.3, the peak is 1.3, which is reported as 1.0.
            foreach (var sample in MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count)))
            {
                peak = Math.Max(peak, Math.Abs(sample));
            }

            this.AudioLevel = Math.Min(1.0, peak);
            this.AudioLevelChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Creates the output the samples are played on; null plays nowhere.</summary>
        protected virtual IWavePlayer CreatePlayer() => new WaveOut();

        public void Dispose()
        {
            lock (this.sync)
            {
                this.Stop();
                this.provider = null;
            }
        }

        private void Stop()
        {
            this.player?.Stop();
            this.player?.Dispose();
            this.player = null;
        }
    }
}
