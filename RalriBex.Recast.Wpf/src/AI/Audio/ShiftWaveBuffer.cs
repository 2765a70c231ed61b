using NAudio.Wave;

namespace RalriBex.Recast.Wpf.AI.Audio
{
    /// <summary>
    /// A sliding window that starts as silence and moves by one hop on every push: the oldest hop
    /// drops out and the new one comes in at the end.
    /// </summary>
    public class ShiftWaveBuffer : CircularWaveBuffer
    {
        private readonly int shiftBytes;
        private readonly WaveBuffer zeroes;

        public ShiftWaveBuffer(int bufferBytes, int shiftBytes)
            : base(bufferBytes, fill_with_zeroes: true)
        {
            this.shiftBytes = shiftBytes;
            this.zeroes = new WaveBuffer(shiftBytes);
        }

        public bool Push(WaveBuffer src)
        {
            this.Advance(this.shiftBytes);
            return this.Push(src, this.shiftBytes);
        }

        public bool PushZeroes()
        {
            return this.Push(this.zeroes);
        }

        /// <summary>Copies the oldest hop without removing it.</summary>
        public bool Read(WaveBuffer dst)
        {
            return this.Read(dst, this.shiftBytes);
        }
    }
}
