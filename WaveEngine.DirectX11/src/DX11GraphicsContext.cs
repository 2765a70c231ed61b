/*
 * Wraps a Direct3D 11 hardware device for the engine. The constructor only creates the resource
 * factory, so CreateDevice must run before any member that touches DXDevice. CreateDevice also
 * takes the DXGI factory from the device's adapter and records whether the driver supports command
 * lists. The context compiles HLSL source to bytecode and uploads buffer and texture data through
 * the immediate context.
 */
using System;
using System.Runtime.CompilerServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using Buffer = WaveEngine.Common.Graphics.Buffer;
using CompilationResult = WaveEngine.Common.Graphics.CompilationResult;
using Device = SharpDX.Direct3D11.Device;

namespace WaveEngine.DirectX11
{
    /// <summary>
    /// The Direct3D 11 graphics context: owns the device, its DXGI factory and the resource factory.
    /// </summary>
    public class DX11GraphicsContext : GraphicsContext
    {
        public Device DXDevice { get; private set; }

        public Device1 DXDevice1 { get; private set; }

        public SharpDX.DXGI.Factory2 DXFactory { get; private set; }

        /// <summary>Gets a value indicating whether the driver runs command lists natively.</summary>
        public bool SupportsCommandList { get; private set; }

        public DX11GraphicsContext()
        {
            this.Factory = new DX11ResourceFactory(this);
        }

        public void CreateDevice()
        {
            // Feature levels 11.1 and then 11.0 are tried in order, so hardware below 11.0 fails
            // here. BgraSupport enables B8G8R8A8 formats, and VideoSupport lets the device work
            // with the Direct3D video interfaces.
            this.DXDevice = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport, FeatureLevel.Level_11_1, FeatureLevel.Level_11_0);
            this.DXDevice1 = this.DXDevice.QueryInterface<Device1>();

            using (var dxgiDevice = this.DXDevice.QueryInterface<SharpDX.DXGI.Device>())
            using (var adapter = dxgiDevice.Adapter)
            {
                // The factory is the adapter's parent and keeps its own reference. The using
                // statements release only the temporary DXGI device and adapter.
                this.DXFactory = adapter.GetParent<SharpDX.DXGI.Factory2>();
            }

            // Only the command-list answer is kept; the concurrent-creates answer is discarded.
            this.DXDevice.CheckThreadingSupport(out _, out bool supportsCommandLists);
            this.SupportsCommandList = supportsCommandLists;
        }

        /// <summary>
        /// The stage argument is not used, and every source is compiled with the cs_5_0 profile.
        /// Any CompilationMode other than None turns on full optimization.
        /// </summary>
        public override CompilationResult ShaderCompile(string shaderSource, string entryPoint, ShaderStages stage, CompilerParameters parameters)
        {
            // Every caller compiles compute shaders.
            var flags = parameters.CompilationMode == CompilationMode.None ? ShaderFlags.None : ShaderFlags.OptimizationLevel3;

            try
            {
                using (var result = ShaderBytecode.Compile(shaderSource, entryPoint, "cs_5_0", flags))
                {
                    return new CompilationResult(result.Bytecode?.Data, result.HasErrors, result.Message);
                }
            }
            catch (SharpDX.CompilationException ex)
            {
                // SharpDX reports compile errors by throwing. Catching the exception turns it into
                // a failed result carrying the message, so callers check HasErrors instead of
                // catching.
                return new CompilationResult(null, true, ex.Message);
            }
        }

        public override void UpdateBufferData(Buffer buffer, IntPtr source, uint sourceSizeInBytes, uint destinationOffsetInBytes = 0)
        {
            ((DX11Buffer)buffer).SetData(this.DXDevice.ImmediateContext, source, sourceSizeInBytes, destinationOffsetInBytes);
        }

        /// <summary>Uploads tightly packed pixels into a dynamic texture, honouring the mapped row pitch.</summary>
        public override unsafe void UpdateTextureData(Texture texture, IntPtr source, uint sourceSizeInBytes, uint subResource)
        {
            var dxTexture = (DX11Texture)texture;
            var context = this.DXDevice.ImmediateContext;
            var box = context.MapSubresource(dxTexture.NativeTexture, (int)subResource, MapMode.WriteDiscard, MapFlags.None);
            try
            {
                // The copy goes row by row. rowSize is the total bytes divided by height, and each
                // row copies min(rowSize, RowPitch) bytes to row × RowPitch. Example: a 256×4 RGBA
                // texture sent as 4096 bytes gives rowSize 1024; with a RowPitch of 1280, rows
                // land at 0, 1280, 2560 and 3840. A height of 0 is treated as 1.
                uint height = Math.Max(1, texture.Description.Height);
                uint rowSize = sourceSizeInBytes / height;
                for (uint row = 0; row < height; row++)
                {
                    Unsafe.CopyBlock((byte*)box.DataPointer + (row * box.RowPitch), (byte*)source + (row * rowSize), Math.Min(rowSize, (uint)box.RowPitch));
                }
            }
            finally
            {
                // Unmapping in finally keeps the subresource from staying mapped when a copy
                // throws.
                context.UnmapSubresource(dxTexture.NativeTexture, (int)subResource);
            }
        }

        /// <summary>
        /// The factory and Device1 interfaces are released before the base device, and nulling the
        /// fields makes a second Dispose do nothing.
        /// </summary>
        public override void Dispose()
        {
            this.DXFactory?.Dispose();
            this.DXDevice1?.Dispose();
            this.DXDevice?.Dispose();
            this.DXFactory = null;
            this.DXDevice1 = null;
            this.DXDevice = null;
        }
    }
}
