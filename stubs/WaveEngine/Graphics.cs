// Stand-in for the engine core: WaveEngine.Common.Graphics, with only the types and members that
// the DX11 backend and the app's video effects use. Abstract bases, descriptions, enums and presets;
// no rendering of its own (the DX11 backend, WaveEngine.DirectX11, does the work). Enums that the
// backend casts straight to Direct3D 11 or DXGI enums keep those numbers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WaveEngine.Mathematics;

namespace WaveEngine.Common.Graphics.VertexFormats
{
    /// <summary>Placeholder: the namespace is imported, none of its vertex types is used.</summary>
    internal static class VertexFormatsNamespace
    {
    }
}

namespace WaveEngine.Common.Graphics
{
    /// <summary>
    /// Declares the engine's graphics enums, descriptions and abstract resource bases. Textures,
    /// buffers, samplers, layouts, sets, shaders and compute pipelines each keep the description
    /// they were built from, while creation goes through an abstract factory that a backend
    /// implements. Recording goes through an abstract command buffer, whose public helpers forward
    /// to protected abstract methods: the generic buffer updates pin an unmanaged value and pass
    /// its address and size, and CopyTextureDataTo copies a whole texture, counting a depth, array
    /// size or face count of zero as one.
    /// </summary>
    public enum ResourceType
    {
        ConstantBuffer,
        StructuredBuffer,
        StructuredBufferReadWrite,
        Texture,
        TextureView = Texture,
        TextureReadWrite,
        RWTextureView = TextureReadWrite,
        SamplerState,
        Sampler = SamplerState,
    }

    [Flags]
    public enum ShaderStages
    {
        None = 0,
        Vertex = 1,
        Hull = 2,
        Domain = 4,
        Geometry = 8,
        Pixel = 16,
        Compute = 32,
    }

    [Flags]
    public enum BufferFlags
    {
        None = 0,
        VertexBuffer = 1,
        IndexBuffer = 2,
        ConstantBuffer = 4,
        ShaderResource = 8,
        UnorderedAccess = 16,
        BufferStructured = 32,
        IndirectBuffer = 64,
    }

    [Flags]
    public enum TextureFlags
    {
        None = 0,
        ShaderResource = 1,
        RenderTarget = 2,
        UnorderedAccess = 4,
        DepthStencil = 8,
        GenerateMipmaps = 16,
    }

    [Flags]
    public enum ClearTarget
    {
        None = 0,
        Color = 1,
        Depth = 2,
        Stencil = 4,
        All = Color | Depth | Stencil,
    }

    public enum CommandBufferState { Initial, Begin, End, Committed }

    public enum CommandQueueType { Graphics, Compute }

    public enum CompilationMode { None, Release, Optimization = Release }

    public enum GraphicsProfile { Level_11_0, DX11 = Level_11_0 }

    /// <summary>Pixel formats, numbered as DXGI_FORMAT.</summary>
    public enum PixelFormat
    {
        Unknown = 0,
        R32G32B32A32_Float = 2,
        R8G8B8A8_UNorm = 28,
        R32_Float = 41,
        B8G8R8A8_UNorm = 87,
    }

    public enum ResourceUsage { Default, Dynamic = 2, Staging }

    [Flags]
    public enum ResourceCpuAccess { None = 0, Write = 1, Read = 2 }

    public enum TextureSampleCount { None = 1 }

    public enum TextureType { Texture2D, Texture2DArray }

    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>Comparison functions, numbered as D3D11_COMPARISON_FUNC.</summary>
    public enum ComparisonFunction { Never = 1 }

    public enum TextureFilter { Point, Linear, Anisotropic, MinPoint_MagLinear_MipPoint, MinLinear_MagPoint_MipLinear }

    /// <summary>Address modes, numbered as D3D11_TEXTURE_ADDRESS_MODE.</summary>
    public enum TextureAddressMode { Wrap = 1, Mirror, Clamp, Border, MirrorOnce }

    public enum SamplerBorderColor { TransparentBlack, OpaqueBlack, OpaqueWhite }

    /// <summary>Cull modes, numbered as D3D11_CULL_MODE.</summary>
    public enum CullMode { }

    /// <summary>Fill modes, numbered as D3D11_FILL_MODE.</summary>
    public enum FillMode { }

    /// <summary>Blend factors, numbered as D3D11_BLEND.</summary>
    public enum Blend { }

    /// <summary>Blend operations, numbered as D3D11_BLEND_OP.</summary>
    public enum BlendOperation { }

    /// <summary>Stencil operations, numbered as D3D11_STENCIL_OP.</summary>
    public enum StencilOperation { }

    /// <summary>Colour write mask, with D3D11's bits.</summary>
    [Flags]
    public enum ColorWriteChannels : byte { None = 0, Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }

    public enum ElementSemanticType { Position, Normal, Tangent, Binormal, TexCoord, Color }

    public enum ElementFormat { Float, Float2, Float3, Float4, UByte4Normalized, UInt }

    public enum VertexStepFunction { PerVertexData, PerInstanceData }

    public static class Helpers
    {
        /// <summary>Rounds up to a multiple of 16 bytes.</summary>
        public static uint AlignUp(uint size) => (size + 15u) & ~15u;
    }

    public class ValidationLayer
    {
        public enum Severity { Error }

        /// <summary>
        /// Notify does nothing in this stub, so the tag, message and severity are dropped, whereas
        /// the engine's validation layer reports what it is told.
        /// </summary>
        public void Notify(string tag, string message, Severity severity)
        {
        }
    }

    /// <summary>The common base of everything a resource set can bind.</summary>
    public abstract class GraphicsResource : IDisposable
    {
        public abstract void Dispose();
    }

    public struct TextureDescription
    {
        public TextureType Type;
        public ResourceUsage Usage;
        public TextureFlags Flags;
        public PixelFormat Format;
        public uint Width;
        public uint Height;
        public uint Depth;
        public uint MipLevels;
        public uint ArraySize;
        public uint Faces;
        public ResourceCpuAccess CpuAccess;
        public TextureSampleCount SampleCount;

        public static TextureDescription CreateTexture2DDescription(uint width, uint height, PixelFormat format = PixelFormat.R8G8B8A8_UNorm, TextureFlags flags = TextureFlags.ShaderResource, ResourceUsage usage = ResourceUsage.Default, ResourceCpuAccess cpuAccess = ResourceCpuAccess.None)
        {
            return new TextureDescription
            {
                Type = TextureType.Texture2D,
                Width = width,
                Height = height,
                Depth = 1,
                ArraySize = 1,
                Faces = 1,
                MipLevels = 1,
                Format = format,
                Flags = flags,
                Usage = usage,
                CpuAccess = cpuAccess,
                SampleCount = TextureSampleCount.None,
            };
        }
    }

    public abstract class Texture : GraphicsResource
    {
        protected Texture(GraphicsContext context, ref TextureDescription description)
        {
            this.Context = context;
            this.Description = description;
        }

        public GraphicsContext Context { get; }

        public TextureDescription Description;
    }

    public struct BufferDescription
    {
        public uint SizeInBytes;
        public BufferFlags Flags;
        public ResourceUsage Usage;
        public ResourceCpuAccess CpuAccess;
        public int StructureByteStride;

        public BufferDescription(uint sizeInBytes, BufferFlags flags, ResourceUsage usage, ResourceCpuAccess cpuAccess = ResourceCpuAccess.None, int structureByteStride = 0)
        {
            this.SizeInBytes = sizeInBytes;
            this.Flags = flags;
            this.Usage = usage;
            this.CpuAccess = cpuAccess;
            this.StructureByteStride = structureByteStride;
        }
    }

    public abstract class Buffer : GraphicsResource
    {
        protected Buffer(GraphicsContext context, ref BufferDescription description)
        {
            this.Context = context;
            this.Description = description;
        }

        public GraphicsContext Context { get; }

        public BufferDescription Description;
    }

    public struct DataBox
    {
        public IntPtr DataPointer;
        public uint RowPitch;
        public uint SlicePitch;

        public DataBox(IntPtr dataPointer, uint rowPitch, uint slicePitch)
        {
            this.DataPointer = dataPointer;
            this.RowPitch = rowPitch;
            this.SlicePitch = slicePitch;
        }
    }

    public struct SamplerStateDescription
    {
        public TextureFilter Filter;
        public TextureAddressMode AddressU;
        public TextureAddressMode AddressV;
        public TextureAddressMode AddressW;
        public float MipLODBias;
        public uint MaxAnisotropy;
        public ComparisonFunction ComparisonFunc;
        public SamplerBorderColor BorderColor;
        public float MinLOD;
        public float MaxLOD;
    }

    public static class SamplerStates
    {
        public static SamplerStateDescription LinearClamp => Create(TextureFilter.Linear, TextureAddressMode.Clamp, 1);

        public static SamplerStateDescription AnisotropicClamp => Create(TextureFilter.Anisotropic, TextureAddressMode.Clamp, 16);

        private static SamplerStateDescription Create(TextureFilter filter, TextureAddressMode address, uint maxAnisotropy) => new SamplerStateDescription
        {
            Filter = filter,
            AddressU = address,
            AddressV = address,
            AddressW = address,
            MaxAnisotropy = maxAnisotropy,
            ComparisonFunc = ComparisonFunction.Never,
            BorderColor = SamplerBorderColor.TransparentBlack,
            MinLOD = float.MinValue,
            MaxLOD = float.MaxValue,
        };
    }

    public abstract class SamplerState : GraphicsResource
    {
        protected SamplerState(GraphicsContext context, ref SamplerStateDescription description)
        {
            this.Context = context;
            this.Description = description;
        }

        public GraphicsContext Context { get; }

        public SamplerStateDescription Description;

        public abstract string Name { get; set; }

        public abstract IntPtr NativePointer { get; }
    }

    public struct LayoutElementDescription
    {
        public uint Slot;
        public ResourceType Type;
        public ShaderStages Stages;
        public uint Range;
        public bool AllowDynamicOffset;

        public LayoutElementDescription(uint slot, ResourceType type, ShaderStages stages)
        {
            this.Slot = slot;
            this.Type = type;
            this.Stages = stages;
            this.Range = 0;
            this.AllowDynamicOffset = false;
        }
    }

    public struct ResourceLayoutDescription
    {
        public LayoutElementDescription[] Elements;

        public ResourceLayoutDescription(params LayoutElementDescription[] elements)
        {
            this.Elements = elements;
        }
    }

    public abstract class ResourceLayout : IDisposable
    {
        protected ResourceLayout(ref ResourceLayoutDescription description)
        {
            this.Description = description;
        }

        public ResourceLayoutDescription Description { get; }

        public virtual void Dispose()
        {
        }
    }

    public struct ResourceSetDescription
    {
        public ResourceLayout Layout;
        public GraphicsResource[] Resources;

        public ResourceSetDescription(ResourceLayout layout, params GraphicsResource[] resources)
        {
            this.Layout = layout;
            this.Resources = resources;
        }
    }

    public abstract class ResourceSet : IDisposable
    {
        protected ResourceSet(ref ResourceSetDescription description)
        {
            this.Description = description;
        }

        public ResourceSetDescription Description { get; }

        public abstract string Name { get; set; }

        public abstract void Dispose();
    }

    public struct ShaderDescription
    {
        public ShaderStages Stage;
        public string EntryPoint;
        public byte[] ShaderBytes;

        public ShaderDescription(ShaderStages stage, string entryPoint, byte[] byteCode)
        {
            this.Stage = stage;
            this.EntryPoint = entryPoint;
            this.ShaderBytes = byteCode;
        }
    }

    public abstract class Shader : IDisposable
    {
        protected Shader(ref ShaderDescription description)
        {
            this.Description = description;
        }

        public ShaderDescription Description { get; }

        public abstract void Dispose();
    }

    public class CompilerParameters
    {
        public CompilationMode CompilationMode { get; set; }

        public GraphicsProfile Profile { get; set; }
    }

    public class CompilationResult
    {
        public CompilationResult(byte[] byteCode, bool hasErrors, string message)
        {
            this.ByteCode = byteCode;
            this.HasErrors = hasErrors;
            this.Message = message;
        }

        public byte[] ByteCode { get; }

        public bool HasErrors { get; }

        public string Message { get; }
    }

    public struct ComputeShaderStateDescription
    {
        public Shader ComputeShader;
    }

    public struct ComputePipelineDescription
    {
        public ComputeShaderStateDescription shaderDescription;
        public ResourceLayout[] ResourceLayouts;
        public uint ThreadGroupSizeZ;
    }

    public abstract class PipelineState : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public abstract class ComputePipelineState : PipelineState
    {
        protected ComputePipelineState(ref ComputePipelineDescription description)
        {
            this.Description = description;
        }

        public ComputePipelineDescription Description { get; }
    }

    public abstract class GraphicsPipelineState : PipelineState
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Viewport
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public float MinDepth;
        public float MaxDepth;
    }

    public struct RasterizerStateDescription
    {
        public CullMode CullMode;
        public FillMode FillMode;
        public bool FrontCounterClockwise;
        public int DepthBias;
        public float DepthBiasClamp;
        public float SlopeScaledDepthBias;
        public bool DepthClipEnable;
        public bool ScissorEnable;
        public bool AntialiasedLineEnable;
    }

    public struct BlendStateRenderTargetDescription
    {
        public bool BlendEnable;
        public Blend SourceBlendColor;
        public Blend DestinationBlendColor;
        public BlendOperation BlendOperationColor;
        public Blend SourceBlendAlpha;
        public Blend DestinationBlendAlpha;
        public BlendOperation BlendOperationAlpha;
        public ColorWriteChannels ColorWriteChannels;
    }

    public struct BlendStateDescription
    {
        public bool AlphaToCoverageEnable;
        public bool IndependentBlendEnable;
        public BlendStateRenderTargetDescription RenderTarget0;
        public BlendStateRenderTargetDescription RenderTarget1;
        public BlendStateRenderTargetDescription RenderTarget2;
        public BlendStateRenderTargetDescription RenderTarget3;
        public BlendStateRenderTargetDescription RenderTarget4;
        public BlendStateRenderTargetDescription RenderTarget5;
        public BlendStateRenderTargetDescription RenderTarget6;
        public BlendStateRenderTargetDescription RenderTarget7;
    }

    public struct DepthStencilFaceDescription
    {
        public StencilOperation StencilFailOperation;
        public StencilOperation StencilDepthFailOperation;
        public StencilOperation StencilPassOperation;
        public ComparisonFunction StencilFunction;
    }

    public struct DepthStencilStateDescription
    {
        public bool DepthEnable;
        public bool DepthWriteMask;
        public ComparisonFunction DepthFunction;
        public bool StencilEnable;
        public byte StencilReadMask;
        public byte StencilWriteMask;
        public DepthStencilFaceDescription FrontFace;
        public DepthStencilFaceDescription BackFace;
    }

    public struct ElementDescription
    {
        public ElementSemanticType Semantic;
        public uint SemanticIndex;
        public ElementFormat Format;
        public int Offset;
    }

    public class LayoutDescription
    {
        public List<ElementDescription> Elements { get; } = new List<ElementDescription>();

        public int StepRate { get; set; }

        public VertexStepFunction StepFunction { get; set; }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(this.StepRate);
            hash.Add(this.StepFunction);
            this.Elements.ForEach(hash.Add);
            return hash.ToHashCode();
        }
    }

    public class InputLayouts
    {
        public List<LayoutDescription> LayoutElements { get; } = new List<LayoutDescription>();

        public override int GetHashCode()
        {
            var hash = new HashCode();
            this.LayoutElements.ForEach(l => hash.Add(l.GetHashCode()));
            return hash.ToHashCode();
        }
    }

    public class SurfaceInfo
    {
        public IntPtr[] Handles;
    }

    public struct SwapChainDescription
    {
        public uint Width;
        public uint Height;
        public PixelFormat ColorTargetFormat;
        public PixelFormat DepthStencilTargetFormat;
        public TextureFlags DepthStencilTargetFlags;
        public TextureSampleCount SampleCount;
        public uint RefreshRate;
        public bool IsWindowed;
        public SurfaceInfo SurfaceInfo;
    }

    public struct FrameBufferAttachment
    {
        public Texture AttachmentTexture;
        public Texture ResolvedTexture;

        /// <summary>
        /// This stub keeps only the texture and ignores firstSlice, sliceCount and mipSlice, which
        /// the engine's attachment stores; ResolvedTexture is always null here.
        /// </summary>
        public FrameBufferAttachment(Texture attachedTexture, uint firstSlice, uint sliceCount, uint mipSlice)
        {
            this.AttachmentTexture = attachedTexture;
            this.ResolvedTexture = null;
        }
    }

    public abstract class FrameBuffer : IDisposable
    {
        protected FrameBuffer(FrameBufferAttachment? depthTarget, FrameBufferAttachment[] colorTargets)
        {
            this.DepthStencilTarget = depthTarget;
            this.ColorTargets = colorTargets ?? Array.Empty<FrameBufferAttachment>();
        }

        public FrameBufferAttachment[] ColorTargets { get; }

        public FrameBufferAttachment? DepthStencilTarget { get; }

        public abstract void Dispose();
    }

    public struct ClearValue
    {
        public ClearTarget Flags;
        public Vector4[] ColorValues;
        public float Depth;
        public byte Stencil;
    }

    public struct RenderPassDescription
    {
        public FrameBuffer FrameBuffer;
        public ClearValue ClearValue;
    }

    public abstract class SwapChain : IDisposable
    {
        protected bool disposed;

        public GraphicsContext GraphicsContext { get; set; }

        public FrameBuffer FrameBuffer { get; set; }

        public SwapChainDescription SwapChainDescription { get; set; }

        public bool VerticalSync { get; set; }

        public abstract string Name { get; set; }

        public abstract void ResizeSwapChain(uint width, uint height);

        public abstract void Present();

        public abstract void Dispose();
    }

    public abstract class CommandQueue : IDisposable
    {
        public abstract CommandBuffer CommandBuffer();

        public abstract void Submit();

        public abstract void WaitIdle();

        public abstract void Dispose();
    }

    /// <summary>Creates the backend's resources.</summary>
    public abstract class ResourceFactory
    {
        public abstract Texture CreateTexture(ref TextureDescription description);

        public abstract Texture CreateTexture(DataBox[] data, ref TextureDescription description);

        public abstract Buffer CreateBuffer(ref BufferDescription description);

        public unsafe Buffer CreateBuffer<T>(ref T data, ref BufferDescription description)
            where T : unmanaged
        {
            fixed (T* pointer = &data)
            {
                return this.CreateBuffer((IntPtr)pointer, ref description);
            }
        }

        public abstract Buffer CreateBuffer(IntPtr data, ref BufferDescription description);

        public abstract Shader CreateShader(ref ShaderDescription description);

        public abstract SamplerState CreateSamplerState(ref SamplerStateDescription description);

        public abstract ResourceLayout CreateResourceLayout(ref ResourceLayoutDescription description);

        public abstract ResourceSet CreateResourceSet(ref ResourceSetDescription description);

        public abstract ComputePipelineState CreateComputePipeline(ref ComputePipelineDescription description);

        public abstract CommandQueue CreateCommandQueue(CommandQueueType queueType = CommandQueueType.Graphics);

        public abstract FrameBuffer CreateFrameBuffer(FrameBufferAttachment? depthTarget, FrameBufferAttachment[] colorTargets, bool disposeAttachments = true);
    }

    public abstract class GraphicsContext : IDisposable
    {
        public ResourceFactory Factory { get; protected set; }

        public ValidationLayer ValidationLayer { get; protected set; }

        public abstract CompilationResult ShaderCompile(string shaderSource, string entryPoint, ShaderStages stage, CompilerParameters parameters);

        public unsafe void UpdateBufferData<T>(Buffer buffer, ref T data)
            where T : unmanaged
        {
            fixed (T* pointer = &data)
            {
                this.UpdateBufferData(buffer, (IntPtr)pointer, (uint)sizeof(T));
            }
        }

        public abstract void UpdateBufferData(Buffer buffer, IntPtr source, uint sourceSizeInBytes, uint destinationOffsetInBytes = 0);

        public abstract void UpdateTextureData(Texture texture, IntPtr source, uint sourceSizeInBytes, uint subResource);

        public abstract void Dispose();
    }

    public abstract class CommandBuffer : IDisposable
    {
        public CommandBufferState State { get; protected set; }

        protected abstract GraphicsContext GraphicsContext { get; }

        public abstract string Name { get; set; }

        public virtual IEnumerable<string> AvailablePointerKeys => Array.Empty<string>();

        public virtual bool GetNativePointer(string pointerKey, out IntPtr nativePointer)
        {
            nativePointer = IntPtr.Zero;
            return false;
        }

        public abstract void Begin();

        public abstract void Reset();

        public abstract void Commit();

        public void End() => this.EndInternal();

        protected abstract void EndInternal();

        public void SetComputePipelineState(ComputePipelineState pipeline) => this.SetComputePipelineStateInternal(pipeline);

        protected abstract void SetComputePipelineStateInternal(ComputePipelineState pipeline);

        protected abstract void SetGraphicsPipelineStateInternal(GraphicsPipelineState pipeline);

        public void SetResourceSet(ResourceSet resourceSet) => this.SetResourceSet(resourceSet, 0, null);

        public abstract void SetResourceSet(ResourceSet resourceSet, uint index, uint[] offsets);

        public abstract void UnsetResourceSet();

        public abstract void SetVertexBuffer(uint slot, Buffer buffer, uint offset);

        public abstract void SetIndexBuffer(Buffer buffer, IndexFormat format = IndexFormat.UInt16, uint offset = 0);

        public abstract void SetScissorRectangles(Rectangle[] rectangles);

        public abstract void SetViewports(Viewport[] viewports);

        public unsafe void UpdateBufferData<T>(Buffer buffer, ref T data)
            where T : unmanaged
        {
            fixed (T* pointer = &data)
            {
                this.UpdateBufferDataInternal(buffer, (IntPtr)pointer, (uint)sizeof(T));
            }
        }

        protected abstract void UpdateBufferDataInternal(Buffer buffer, IntPtr source, uint sourceSizeInBytes, uint destinationOffsetInBytes = 0);

        protected abstract void CopyBufferDataToInternal(Buffer buffer, Buffer destination, uint sizeInBytes, uint sourceOffset = 0, uint destinationOffset = 0);

        public void CopyTextureDataTo(Texture source, Texture destination)
        {
            var d = source.Description;
            this.CopyTextureDataToInternal(source, 0, 0, 0, 0, 0, destination, 0, 0, 0, 0, 0, d.Width, d.Height, Math.Max(1, d.Depth), Math.Max(1, d.ArraySize) * Math.Max(1, d.Faces));
        }

        protected abstract void CopyTextureDataToInternal(Texture source, uint sourceX, uint sourceY, uint sourceZ, uint sourceMipLevel, uint sourceBasedArrayLayer, Texture destination, uint destinationX, uint destinationY, uint destinationZ, uint destinationMipLevel, uint destinationBasedArrayLayer, uint width, uint height, uint depth, uint layerCount);

        public abstract void Dispatch(uint threadGroupCountX, uint threadGroupCountY, uint threadGroupCountZ);

        /// <summary>Dispatches enough groups of groupSizeX × groupSizeY threads to cover width × height pixels.</summary>
        public void Dispatch2D(uint width, uint height, uint groupSizeX = 8, uint groupSizeY = 8)
        {
            this.Dispatch((width + groupSizeX - 1) / groupSizeX, (height + groupSizeY - 1) / groupSizeY, 1);
        }

        public abstract void DispatchIndirect(Buffer argBuffer, uint offset);

        public abstract void Draw(uint vertexCount, uint startVertexLocation = 0);

        public abstract void DrawIndexed(uint indexCount, uint startIndexLocation = 0, uint baseVertexLocation = 0);

        public abstract void DrawIndexedInstanced(uint indexCountPerInstance, uint instanceCount, uint startIndexLocation = 0, uint baseVertexLocation = 0, uint startInstanceLocation = 0);

        public abstract void DrawInstanced(uint vertexCountPerInstance, uint instanceCount, uint startVertexLocation = 0, uint startInstanceLocation = 0);

        public abstract void DrawIndexedInstancedIndirect(Buffer argBuffer, uint offset, uint drawCount, uint stride);

        public abstract void DrawInstancedIndirect(Buffer argBuffer, uint offset, uint drawCount, uint stride);

        protected abstract void BeginRenderPassInternal(ref RenderPassDescription description);

        protected abstract void EndRenderPassInternal();

        public abstract void GenerateMipmaps(Texture texture);

        public abstract void Dispose();
    }
}
