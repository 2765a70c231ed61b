/*
 * Checks CircularWaveBuffer with a capacity of 8 bytes. Push copies bytes in from a WaveBuffer,
 * Pop copies them out and removes them, Read copies without removing, and Advance drops bytes. The
 * tests check byte order across the wrap-around point, that refused calls return false and leave
 * Count as it was, and how a zero-filled buffer starts.
 */
using System.Linq;
using NAudio.Wave;
using RalriBex.Recast.Wpf.AI.Audio;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    public class CircularWaveBufferTests
    {
        [Fact]
        public void PushAndPopWrapAroundTheEnd()
        {
            var buffer = new CircularWaveBuffer(8);
            var dst = new WaveBuffer(8);

            // After 6 bytes in and 4 out, bytes 5 and 6 remain at positions 4 and 5. The next 6
            // bytes fill positions 6 and 7, then wrap to positions 0 to 3.
            Assert.True(buffer.Push(Bytes(1, 2, 3, 4, 5, 6), 6));
            Assert.True(buffer.Pop(dst, 4));
            Assert.True(buffer.Push(Bytes(7, 8, 9, 10, 11, 12), 6));

            Assert.True(buffer.Full);
            Assert.Equal(8, buffer.Count);
            Assert.True(buffer.Pop(dst, 8));
            // The pop reads across the wrap-around point and still returns the bytes in the order
            // they were pushed.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10, 11, 12 }, dst.ByteBuffer.Take(8));
            Assert.False(buffer.Full);
            Assert.Equal(0, buffer.Count);
        }

        [Fact]
        public void RefusedPushesAndPopsChangeNothing()
        {
            var buffer = new CircularWaveBuffer(8);
            var dst = new WaveBuffer(8);
            buffer.Push(Bytes(1, 2, 3, 4, 5), 5);

            // 5 stored plus 4 more would be 9, over the capacity of 8, so the whole push is
            // refused and no part of it is written.
            Assert.False(buffer.Push(Bytes(6, 7, 8, 9), 4));
            // A zero-length push is refused too, as is a zero-length pop below.
            Assert.False(buffer.Push(Bytes(6), 0));
            Assert.False(buffer.Pop(dst, 6));
            Assert.False(buffer.Pop(dst, 0));
            Assert.Equal(5, buffer.Count);

            // Read copies the bytes without removing them, so Count stays at 5 and the same bytes
            // can still be popped.
            Assert.True(buffer.Read(dst, 5));
            Assert.Equal(5, buffer.Count);
            Assert.True(buffer.Pop(dst, 5));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, dst.ByteBuffer.Take(5));
        }

        [Fact]
        public void AZeroFilledBufferStartsFullOfSilence()
        {
            // The buffer starts with all 8 bytes counted as stored zeros, so it is full from the
            // start.
            var buffer = new CircularWaveBuffer(8, fill_with_zeroes: true);
            // The destination is filled with 9s beforehand, so any byte the pop did not write
            // would show.
            var dst = new WaveBuffer(Bytes(9, 9, 9, 9, 9, 9, 9, 9).ByteBuffer);

            Assert.True(buffer.Full);
            Assert.False(buffer.Push(Bytes(1), 1));
            // Dropping 4 zeros frees room for the 4 bytes pushed next.
            Assert.True(buffer.Advance(4));
            Assert.True(buffer.Push(Bytes(1, 2, 3, 4), 4));
            Assert.True(buffer.Pop(dst, 8));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 2, 3, 4 }, dst.ByteBuffer);
        }

        private static WaveBuffer Bytes(params byte[] bytes)
        {
            // Always 8 bytes long. Bytes after the given ones stay zero, and more than 8 given
            // bytes would throw.
            var buffer = new WaveBuffer(8);
            bytes.CopyTo(buffer.ByteBuffer, 0);
            return buffer;
        }
    }
}
