/*
 * Manages the size-dependent resources of the test effect: two texture descriptions, a staging one
 * the CPU reads and a dynamic one the CPU writes, and an unmanaged pixel buffer. SetFormat
 * rebuilds all of them for the new size and drops the old textures, and Dispose releases the
 * textures and the buffer once.
 */
using System;
using System.Runtime.InteropServices;
using RalriBex.Recast.Wpf.Models;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace RalriBex.Recast.Wpf.Effects
{
    public partial class TestVideoEffect
    {
        /// <summary>
        /// Describes the CPU copies for the new frame size; ProcessFrame recreates them on the next
        /// frame's device.
        /// </summary>
        public void SetFormat(VideoFormat format)
        {
            this.cpuRenderTargetDescription = new Texture2DDescription
            {
                Width = format.Width,
                Height = format.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Staging,
                BindFlags = SharpDX.Direct3D11.BindFlags.None,
                CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None,
            };
            // Texture2DDescription is a struct, so this copies the staging description, and the
            // three changes below leave the original untouched.
            this.dynamicRenderTargetDescription = this.cpuRenderTargetDescription;
            this.dynamicRenderTargetDescription.Usage = SharpDX.Direct3D11.ResourceUsage.Dynamic;
            this.dynamicRenderTargetDescription.BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource;
            this.dynamicRenderTargetDescription.CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Write;

            // The old textures no longer match the new size, so they are released now.
            this.ReleaseTextures();
            if (this.buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.buffer);
            }

            // Four bytes for each BGRA pixel: a 1280 × 720 frame needs 3,686,400 bytes.
            this.bufferLength = format.Width * format.Height * 4;
            this.buffer = Marshal.AllocHGlobal(this.bufferLength);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // The textures are managed objects and are released only on an explicit Dispose;
                // the unmanaged buffer is freed on either path and zeroed so it cannot be freed
                // twice.
                if (disposing)
                {
                    this.ReleaseTextures();
                }

                if (this.buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(this.buffer);
                    this.buffer = IntPtr.Zero;
                }

                this.disposedValue = true;
            }
        }

        private void ReleaseTextures()
        {
            this.cpuRenderTarget?.Dispose();
            this.dynamicRenderTarget?.Dispose();
            this.cpuRenderTarget = null;
            this.dynamicRenderTarget = null;
        }
    }
}
