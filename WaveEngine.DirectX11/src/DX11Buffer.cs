/*
 * Creates a Direct3D 11 buffer from the engine's buffer description and moves data into and
 * between such buffers. The constructor translates usage, CPU access and flag bits into the native
 * description, optionally uploads initial data, and adds a shader-resource view and an
 * unordered-access view when those flags are set. SetData picks one of three update paths by usage
 * and buffer kind, and CopyTo records a range copy; both run on whatever device context the caller
 * passes. Dispose releases the views before the buffer.
 */
using System;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using Buffer = WaveEngine.Common.Graphics.Buffer;
using BufferDescription = WaveEngine.Common.Graphics.BufferDescription;

namespace WaveEngine.DirectX11
{
    /// <summary>A buffer backed by a Direct3D 11 buffer, with views for structured buffers.</summary>
    public class DX11Buffer : Buffer
    {
        public SharpDX.Direct3D11.Buffer NativeBuffer { get; private set; }

        public ShaderResourceView ShaderResourceView { get; private set; }

        public UnorderedAccessView UnorderedAccessView { get; private set; }

        public DX11Buffer(DX11GraphicsContext context, IntPtr data, ref BufferDescription description)
            : base(context, ref description)
        {
            var flags = description.Flags;
            // Only constant buffers go through Helpers.AlignUp, since Direct3D 11 rejects a
            // constant buffer whose size is not a multiple of 16 bytes; other kinds keep the exact
            // requested size.
            uint size = (flags & BufferFlags.ConstantBuffer) != 0 ? Helpers.AlignUp(description.SizeInBytes) : description.SizeInBytes;
            // Each engine flag maps to exactly one native bind or option flag. IndirectBuffer
            // becomes DrawIndirectArguments, and flags that are not set contribute None.
            var nativeDescription = new SharpDX.Direct3D11.BufferDescription
            {
                SizeInBytes = (int)size,
                Usage = description.Usage.ToDirectX(),
                CpuAccessFlags = description.CpuAccess.ToDirectX(),
                StructureByteStride = description.StructureByteStride,
                BindFlags = ((flags & BufferFlags.VertexBuffer) != 0 ? BindFlags.VertexBuffer : BindFlags.None)
                    | ((flags & BufferFlags.IndexBuffer) != 0 ? BindFlags.IndexBuffer : BindFlags.None)
                    | ((flags & BufferFlags.ConstantBuffer) != 0 ? BindFlags.ConstantBuffer : BindFlags.None)
                    | ((flags & BufferFlags.ShaderResource) != 0 ? BindFlags.ShaderResource : BindFlags.None)
                    | ((flags & BufferFlags.UnorderedAccess) != 0 ? BindFlags.UnorderedAccess : BindFlags.None),
                OptionFlags = ((flags & BufferFlags.BufferStructured) != 0 ? ResourceOptionFlags.BufferStructured : ResourceOptionFlags.None)
                    | ((flags & BufferFlags.IndirectBuffer) != 0 ? ResourceOptionFlags.DrawIndirectArguments : ResourceOptionFlags.None),
            };

            // With a zero data pointer the buffer is created without initial contents. Otherwise
            // its contents are copied from data, which must hold at least the possibly aligned
            // size.
            this.NativeBuffer = data == IntPtr.Zero
                ? new SharpDX.Direct3D11.Buffer(context.DXDevice, nativeDescription)
                : new SharpDX.Direct3D11.Buffer(context.DXDevice, data, nativeDescription);

            // No view description is passed, so Direct3D derives each view from the buffer's own
            // description.
            if ((flags & BufferFlags.ShaderResource) != 0)
            {
                this.ShaderResourceView = new ShaderResourceView(context.DXDevice, this.NativeBuffer);
            }

            if ((flags & BufferFlags.UnorderedAccess) != 0)
            {
                this.UnorderedAccessView = new UnorderedAccessView(context.DXDevice, this.NativeBuffer);
            }
        }

        /// <summary>Writes data into the buffer on the given context.</summary>
        public unsafe void SetData(DeviceContext context, IntPtr source, uint sourceSizeInBytes, uint destinationOffsetInBytes)
        {
            // Dynamic buffers take the map path. WriteDiscard hands back fresh memory and drops
            // the previous contents, so the caller has to write every byte it needs on each call.
            if (this.Description.Usage == WaveEngine.Common.Graphics.ResourceUsage.Dynamic)
            {
                var box = context.MapSubresource(this.NativeBuffer, 0, MapMode.WriteDiscard, MapFlags.None);
                System.Runtime.CompilerServices.Unsafe.CopyBlock((byte*)box.DataPointer + destinationOffsetInBytes, (void*)source, sourceSizeInBytes);
                context.UnmapSubresource(this.NativeBuffer, 0);
            }
            else if ((this.Description.Flags & BufferFlags.ConstantBuffer) != 0)
            {
                // A constant buffer is updated whole.
                context.UpdateSubresource(new SharpDX.DataBox(source), this.NativeBuffer, 0);
            }
            else
            {
                // For a buffer, a region's left and right are byte offsets, and its other bounds
                // span 0 to 1. Example: 32 bytes at offset 64 give the range [64, 96).
                var region = new ResourceRegion((int)destinationOffsetInBytes, 0, 0, (int)(destinationOffsetInBytes + sourceSizeInBytes), 1, 1);
                context.UpdateSubresource(new SharpDX.DataBox(source), this.NativeBuffer, 0, region);
            }
        }

        /// <summary>Records a copy of a range of this buffer into another buffer.</summary>
        public void CopyTo(DeviceContext context, Buffer destination, uint sizeInBytes, uint sourceOffset, uint destinationOffset)
        {
            // Example: sizeInBytes 128 and sourceOffset 256 copy bytes [256, 384) to
            // destinationOffset in the destination. The destination must be a DX11Buffer, or the
            // cast throws InvalidCastException.
            var region = new ResourceRegion((int)sourceOffset, 0, 0, (int)(sourceOffset + sizeInBytes), 1, 1);
            context.CopySubresourceRegion(this.NativeBuffer, 0, region, ((DX11Buffer)destination).NativeBuffer, 0, (int)destinationOffset, 0, 0);
        }

        /// <summary>
        /// The views are released before the buffer they reference. Nulling the fields makes a
        /// second Dispose do nothing.
        /// </summary>
        public override void Dispose()
        {
            this.ShaderResourceView?.Dispose();
            this.UnorderedAccessView?.Dispose();
            this.NativeBuffer?.Dispose();
            this.ShaderResourceView = null;
            this.UnorderedAccessView = null;
            this.NativeBuffer = null;
        }
    }
}
