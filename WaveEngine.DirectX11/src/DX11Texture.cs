/*
 * Creates or wraps a Direct3D 11 Texture2D and the views it needs. The description constructor and
 * both FromDirectXTexture paths end in SetNative. SetNative stores the texture and adds a shader
 * resource view or unordered access view only when the bind flags include it. The pointer overload
 * hands on to the Texture2D overload, which rebuilds an engine description from the native one.
 * CopyTo records per-layer copies on a device context, and Dispose releases the views before the
 * texture.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using Texture = WaveEngine.Common.Graphics.Texture;

namespace WaveEngine.DirectX11
{
    /// <summary>A texture backed by a Direct3D 11 Texture2D, with the views its bind flags allow.</summary>
    public class DX11Texture : Texture
    {
        public Resource NativeTexture { get; private set; }

        public ShaderResourceView ShaderResourceView { get; private set; }

        public UnorderedAccessView UnorderedAccessView { get; private set; }

        public DX11Texture(DX11GraphicsContext context, ref TextureDescription description, DataBox[] data)
            : base(context, ref description)
        {
            // A mip count, array size or face count of 0 is raised to 1. Faces multiply into the
            // array size, so 6 faces with ArraySize 2 give 12 slices.
            var nativeDescription = new Texture2DDescription
            {
                Width = (int)description.Width,
                Height = (int)description.Height,
                MipLevels = (int)Math.Max(1, description.MipLevels),
                ArraySize = (int)(Math.Max(1, description.ArraySize) * Math.Max(1, description.Faces)),
                Format = description.Format.ToDirectX(),
                SampleDescription = description.SampleCount.ToDirectX(),
                Usage = description.Usage.ToDirectX(),
                BindFlags = description.Flags.ToDirectX(),
                CpuAccessFlags = description.CpuAccess.ToDirectX(),
                OptionFlags = ResourceOptionFlags.None,
            };

            // With data, each engine DataBox becomes a SharpDX.DataBox of the same pointer, row
            // pitch and slice pitch, giving the subresources' initial contents.
            var texture = data == null
                ? new Texture2D(context.DXDevice, nativeDescription)
                : new Texture2D(context.DXDevice, nativeDescription, Array.ConvertAll(data, d => new SharpDX.DataBox(d.DataPointer, (int)d.RowPitch, (int)d.SlicePitch)));
            this.SetNative(context, texture);
        }

        private DX11Texture(DX11GraphicsContext context, Texture2D texture, TextureDescription description)
            : base(context, ref description)
        {
            this.SetNative(context, texture);
        }

        /// <summary>Wraps a native ID3D11Texture2D given its COM pointer; the wrapper holds its own reference.</summary>
        public static DX11Texture FromDirectXTexture(DX11GraphicsContext context, IntPtr nativeTexture)
        {
            // A SharpDX Texture2D built from a raw pointer takes over one reference without adding
            // one, so this AddRef leaves the caller's own reference untouched.
            Marshal.AddRef(nativeTexture);
            return FromDirectXTexture(context, new Texture2D(nativeTexture));
        }

        /// <summary>Wraps a native Texture2D; the wrapper takes over this reference.</summary>
        public static DX11Texture FromDirectXTexture(DX11GraphicsContext context, Texture2D texture)
        {
            var native = texture.Description;
            // Format, sample count and usage are cast directly from the native values, while CPU
            // access and bind flags are translated bit by bit. Depth and Faces are fixed at 1, so
            // any slices come back in ArraySize.
            var description = new TextureDescription
            {
                Type = native.ArraySize > 1 ? TextureType.Texture2DArray : TextureType.Texture2D,
                Width = (uint)native.Width,
                Height = (uint)native.Height,
                Depth = 1,
                MipLevels = (uint)native.MipLevels,
                ArraySize = (uint)native.ArraySize,
                Faces = 1,
                Format = (PixelFormat)native.Format,
                SampleCount = (TextureSampleCount)native.SampleDescription.Count,
                Usage = (WaveEngine.Common.Graphics.ResourceUsage)native.Usage,
                CpuAccess = ((native.CpuAccessFlags & CpuAccessFlags.Write) != 0 ? ResourceCpuAccess.Write : ResourceCpuAccess.None)
                    | ((native.CpuAccessFlags & CpuAccessFlags.Read) != 0 ? ResourceCpuAccess.Read : ResourceCpuAccess.None),
                Flags = ((native.BindFlags & BindFlags.ShaderResource) != 0 ? TextureFlags.ShaderResource : TextureFlags.None)
                    | ((native.BindFlags & BindFlags.RenderTarget) != 0 ? TextureFlags.RenderTarget : TextureFlags.None)
                    | ((native.BindFlags & BindFlags.UnorderedAccess) != 0 ? TextureFlags.UnorderedAccess : TextureFlags.None)
                    | ((native.BindFlags & BindFlags.DepthStencil) != 0 ? TextureFlags.DepthStencil : TextureFlags.None),
            };

            return new DX11Texture(context, texture, description);
        }

        /// <summary>Records a copy of a region of this texture into another texture.</summary>
        public void CopyTo(DeviceContext context, uint sourceX, uint sourceY, uint sourceZ, uint sourceMipLevel, uint sourceBasedArrayLayer, Texture destination, uint destinationX, uint destinationY, uint destinationZ, uint destinationMipLevel, uint destinationBasedArrayLayer, uint width, uint height, uint depth, uint layerCount)
        {
            var target = (DX11Texture)destination;
            // Subresource index is mip + layer × mip count, with a mip count of 0 read as 1.
            // Example: mip 1, base layer 2, third pass (layer 1), 4 mips gives 1 + 3 × 4 = 13.
            int sourceMips = (int)Math.Max(1, this.Description.MipLevels);
            int targetMips = (int)Math.Max(1, target.Description.MipLevels);
            for (uint layer = 0; layer < layerCount; layer++)
            {
                // The region is the same on every pass; only the array layer changes, with both
                // sides stepping from their own base layer.
                var region = new ResourceRegion((int)sourceX, (int)sourceY, (int)sourceZ, (int)(sourceX + width), (int)(sourceY + height), (int)(sourceZ + depth));
                int sourceSubresource = (int)sourceMipLevel + ((int)(sourceBasedArrayLayer + layer) * sourceMips);
                int targetSubresource = (int)destinationMipLevel + ((int)(destinationBasedArrayLayer + layer) * targetMips);
                context.CopySubresourceRegion(this.NativeTexture, sourceSubresource, region, target.NativeTexture, targetSubresource, (int)destinationX, (int)destinationY, (int)destinationZ);
            }
        }

        public override void Dispose()
        {
            // Views go before the texture they reference; nulling the properties makes a second
            // Dispose do nothing.
            this.ShaderResourceView?.Dispose();
            this.UnorderedAccessView?.Dispose();
            this.NativeTexture?.Dispose();
            this.ShaderResourceView = null;
            this.UnorderedAccessView = null;
            this.NativeTexture = null;
        }

        private void SetNative(DX11GraphicsContext context, Texture2D texture)
        {
            this.NativeTexture = texture;
            var bindFlags = texture.Description.BindFlags;
            // Without the matching bind flag, the view property stays null.
            if ((bindFlags & BindFlags.ShaderResource) != 0)
            {
                this.ShaderResourceView = new ShaderResourceView(context.DXDevice, texture);
            }

            if ((bindFlags & BindFlags.UnorderedAccess) != 0)
            {
                this.UnorderedAccessView = new UnorderedAccessView(context.DXDevice, texture);
            }
        }
    }
}
