/*
 * Keeps a fixed-size ring of audio bytes on top of an NAudio WaveBuffer. Push writes at end; Pop
 * and Advance consume from start; Read copies without consuming. Any transfer that crosses the end
 * of storage is split into two block copies. Count is worked out from the two offsets and the Full
 * flag. The enumerators walk the stored region from start, wrapping to index zero, and their
 * Current setter writes back into the shared storage, which is how AddFloat mixes samples in
 * place.
 */
using NAudio.Wave;
using System;
using System.Collections;
using System.Collections.Generic;

namespace RalriBex.Recast.Wpf.AI.Audio
{
    public class CircularWaveBuffer : IEnumerable
    {
        private WaveBuffer buffer;

        /// <summary>
        /// Byte offsets: start is where the next read begins and end is where the next write lands.
        /// When they are equal the buffer is empty unless Full is set.
        /// </summary>
        internal int start;
        internal int end;

        public bool Full { get; private set; }

        public int Count
        {
            get
            {
                // With start at or before end the data is contiguous. Otherwise it wraps: with
                // MaxSize 2048, start 1536 and end 512, the count is 2048 - 1536 + 512 = 1024
                // bytes.
                if (start <= end)
                {
                    if (this.Full)
                        return this.buffer.MaxSize;

                    return end - start;
                }

                return this.buffer.MaxSize - start + end;
            }
            private set { }
        }

        public CircularWaveBuffer(int bytes_size, bool fill_with_zeroes = false)
        {
            this.buffer = new WaveBuffer(bytes_size);
            this.buffer.ByteBufferCount = bytes_size;
            this.start = 0;
            this.end = 0;
            // With fill_with_zeroes both offsets stay at 0, but Full makes Count report the whole
            // buffer, so it can be read or advanced at once.
            this.Full = fill_with_zeroes;
        }

        public virtual bool Push(WaveBuffer src, int count)
        {
            // A zero count, or one that would exceed capacity, is refused with false and nothing
            // is copied.
            if (count == 0 || this.Count + count > this.buffer.MaxSize)
                return false;

            int new_end = (end + count) % this.buffer.MaxSize;

            // The copy is one piece unless the write crosses the end. With MaxSize 2048, end 1536
            // and count 1024, new_end is 512, so 512 bytes go at 1536 and the next 512 go at 0.
            if (this.end < new_end || new_end == 0)
            {
                Buffer.BlockCopy(src.ByteBuffer, 0, this.buffer.ByteBuffer, this.end, count);
            }
            else
            {
                Buffer.BlockCopy(src.ByteBuffer, 0, this.buffer.ByteBuffer, this.end, this.buffer.MaxSize - this.end);
                Buffer.BlockCopy(src.ByteBuffer, this.buffer.MaxSize - this.end, this.buffer.ByteBuffer, 0, new_end);
            }

            this.end = new_end;
            // end meeting start after a write means the buffer is now full, not empty.
            if (this.end == this.start)
                this.Full = true;


            return true;
        }

        /// <summary>
        /// Adds array[0], array[1], … to the stored floats in order from start. The caller must
        /// supply at least Count/4 floats.
        /// </summary>
        public virtual unsafe void AddFloat(float *array)
        {
            int s = 0;
            var f = (CircularBufferEnum<float>)GetFloatEnumerator();
            while (f.MoveNext())
            {
                f.Current += array[s++];
            }
        }

        public virtual bool Pop(WaveBuffer dst, int count)
        {
            return this.GetData(dst, count);
        }

        public virtual bool Advance(int count)
        {
            return this.GetData(null, count);
        }

        public virtual bool Read(WaveBuffer dst, int count)
        {
            return this.GetData(dst, count, false);
        }

        /// <summary>
        /// Shared by three callers: Pop copies and consumes, Read copies only (delete false), and
        /// Advance passes no destination and only consumes. It uses the same one- or two-piece
        /// split as Push.
        /// </summary>
        private bool GetData(WaveBuffer dst, int count, bool delete = true)
        {
            if (count == 0 || count > this.Count)
                return false;

            int new_start = (start + count) % this.buffer.MaxSize;

            if (dst != null)
            {
                if (this.start < new_start || new_start == 0)
                {
                    Buffer.BlockCopy(this.buffer.ByteBuffer, this.start, dst.ByteBuffer, 0, count);
                }
                else
                {
                    Buffer.BlockCopy(this.buffer.ByteBuffer, this.start, dst.ByteBuffer, 0, this.buffer.MaxSize - this.start);
                    Buffer.BlockCopy(this.buffer.ByteBuffer, 0, dst.ByteBuffer, this.buffer.MaxSize - this.start, new_start);
                }
            }

            if (delete)
            {
                this.start = new_start;
                // Consuming any amount leaves room, so Full is cleared.
                this.Full = false;
            }

            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)this).GetEnumerator();
        }

        public IEnumerator<float> GetFloatEnumerator()
        {
            // start is passed in bytes and the enumerator converts it to a float index. The
            // element count is Count/4.
            return new CircularBufferEnum<float>(this.buffer.FloatBuffer, start, this.Count / sizeof(float));
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new CircularBufferEnum<byte>(this.buffer.ByteBuffer, this.start, this.Count);
        }
    }

    public class CircularBufferEnum<T> : IEnumerator<T>
    {
        T[] buffer;
        int start;
        int count;
        int max_size;

        int index;
        int position;

        public CircularBufferEnum(T[] buffer, int start, int count)
        {
            this.buffer = buffer;
            // start is a byte offset. With a count of zero, MoveNext returns false on its first
            // call.
            this.start = count > 0 ? start : -1;
            this.count = count;
            // Element capacity used for wrapping: the array Length divided by the element size.
            this.max_size = this.buffer.Length / System.Runtime.InteropServices.Marshal.SizeOf(default(T));

            this.Reset();
        }

        public T Current
        {
            get
            {
                // An out-of-range slot is rethrown as InvalidOperationException, the usual
                // enumerator error. This happens, for example, at position -1 before the first
                // MoveNext from start 0.
                try
                {
                    return this.buffer[this.position];
                }
                catch (IndexOutOfRangeException) {
                    throw new InvalidOperationException();
                }
            }
            set {
                try
                {
                    this.buffer[this.position] = value;
                }
                catch (IndexOutOfRangeException) { 
                    throw new InvalidOperationException();
                }
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public void Dispose()
        {
            this.buffer = null;
            this.start = -1;
            this.count = -1;
        }

        public bool MoveNext()
        {
            // index counts steps and position is the array slot. With max_size 512, start slot 510
            // and count 4, the slots visited are 510, 511, 0, 1.
            this.index++;
            this.position++;
            if (this.position == this.max_size)
                this.position = 0;

            return this.index < this.count;
        }

        public void Reset()
        {
            this.index = -1;
            // Converts the byte offset to an element index and steps back one, so the first
            // MoveNext lands on it.
            this.position = (this.start / (System.Runtime.InteropServices.Marshal.SizeOf(default(T)))) - 1;
        }
    }
}
