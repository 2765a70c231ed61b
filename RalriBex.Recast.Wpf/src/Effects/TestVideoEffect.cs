/*
 * Implements a video effect that round-trips each frame through CPU memory. The GPU frame is
 * copied into a readable texture, and its bytes are copied into an unmanaged buffer. One byte of
 * every four-byte pixel can then be zeroed, and the result is uploaded into a writable texture
 * that is returned. Both textures are created on first use from stored descriptions and the
 * frame's device, then reused. SetParameters must run before ProcessFrame for the channel change
 * to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using SharpDX.Direct3D11;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using Buffer = SharpDX.Direct3D11.Buffer;
using CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;
using StreamOutputBufferBinding = SharpDX.Direct3D11.StreamOutputBufferBinding;
using Unsafe = System.Runtime.CompilerServices.Unsafe;

namespace RalriBex.Recast.Wpf.Effects
{
    public partial class TestVideoEffect : RalriBex.Recast.Wpf.Models.IVideoEffect, IDisposable
    {
        private int bufferLength;
        private IntPtr buffer;

        private Texture2DDescription cpuRenderTargetDescription;

        private Texture2D cpuRenderTarget;

        private Texture2DDescription dynamicRenderTargetDescription;

        private Texture2D dynamicRenderTarget;

        private IntEffectParameter channelParameter;

        public unsafe Texture2D ProcessFrame(Texture2D frame)
        {
            // Created lazily because the device is only known from the first frame; later frames
            // reuse this texture, so CopyResource needs them to match its size and format.
            if (this.cpuRenderTarget == null)
            {
                this.cpuRenderTarget = new Texture2D(frame.Device, this.cpuRenderTargetDescription);
            }

            if (this.dynamicRenderTarget == null)
            {
                this.dynamicRenderTarget = new Texture2D(frame.Device, this.dynamicRenderTargetDescription);
            }

            // Copy frame to CPU memory
            frame.Device.ImmediateContext.CopyResource(frame, this.cpuRenderTarget);
            // Mapping for read with no flags waits for the GPU copy above to finish, so the mapped
            // memory holds this frame.
            var inputData = frame.Device.ImmediateContext.MapSubresource(
                resourceRef: this.cpuRenderTarget,
                subresource: 0,
                mapType: MapMode.Read,
                mapFlags: MapFlags.None
            );

            // Copies exactly bufferLength bytes from the start of the mapped texture, so the
            // unmanaged buffer must be at least that large.
            Unsafe.CopyBlockUnaligned(
                destination: buffer.ToPointer(),
                source: inputData.DataPointer.ToPointer(),
                byteCount: (uint)this.bufferLength
            );

            frame.Device.ImmediateContext.UnmapSubresource(
                resourceRef: this.cpuRenderTarget,
                subresource: 0
            );


            // Apply the parameters
            if (this.channelParameter != null)
            {
                Span<byte> byteSpan = new Span<byte>(buffer.ToPointer(), this.bufferLength);
                // Treats the buffer as four-byte pixels; adding Value to each pixel start clears
                // the same channel everywhere, e.g. Value 1 zeroes bytes 1, 5, 9 and so on.
                for (int x = 0; x < byteSpan.Length; x += 4)
                {
                    byteSpan[x + this.channelParameter.Value] = 0;
                }
            }

            // WriteDiscard hands back memory whose old contents are dropped, which is why the
            // whole buffer is copied in below.
            var outputData = frame.Device.ImmediateContext.MapSubresource(
                resourceRef: this.dynamicRenderTarget,
                subresource: 0,
                mapType: MapMode.WriteDiscard,
                mapFlags: MapFlags.None
            );

            Unsafe.CopyBlockUnaligned(
                destination: outputData.DataPointer.ToPointer(),
                source: buffer.ToPointer(),
                byteCount: (uint)bufferLength
            );

            frame.Device.ImmediateContext.UnmapSubresource(
                resourceRef: this.dynamicRenderTarget,
                subresource: 0
            );

            // The same texture instance is returned on every call, so a caller holding the
            // previous result sees it overwritten by the next frame.
            return this.dynamicRenderTarget;
        }

        public void SetParameters(IEnumerable<RalriBex.Recast.Wpf.Models.IEffectParameter> parameters)
        {
            // With no parameter named Channel the field becomes null and frames pass through
            // unchanged; a Channel of another type makes the cast throw.
            this.channelParameter = (IntEffectParameter)parameters.FirstOrDefault(x => x.Name == "Channel");
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            // The 0 to 3 range keeps the byte offset inside each four-byte pixel.
            return new IntEffectParameter[]
            {
                new IntEffectParameter()
                {
                    Name = "Channel",
                    Default = 0,
                    MinValue = 0,
                    MaxValue = 3
                }
            };
        }


        #region IDisposable Support

        private bool disposedValue;

        ~TestVideoEffect()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization after the explicit release keeps the finalizer from
            // disposing a second time.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
