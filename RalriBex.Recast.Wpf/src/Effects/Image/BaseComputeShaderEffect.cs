/*
 * Runs a compute shader over each video frame on a Direct3D 11 device that this effect creates
 * itself. The first SetFormat creates the device, compiles the shader and makes a compute queue.
 * Every SetFormat then recreates the input and output textures at the new size and rebuilds the
 * resource set and pipeline that point at them. ProcessFrame moves the frame into the shared input
 * texture, records a command buffer in which subclasses may update their data, dispatches the
 * shader and waits for it before returning the output texture.
 */
using System.Collections.Generic;
using System.IO;
using RalriBex.Recast.Wpf.Models;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// A video effect that runs one compute shader (entry point CS, 8 × 8 threads a group) over
    /// each frame: t0 is the frame, u0 the output, and subclasses add their own resources by
    /// overriding CreateResourceSetDescription.
    /// </summary>
    public abstract class BaseComputeShaderEffect : IVideoEffect
    {
        protected DX11GraphicsContext graphicsContext;
        protected DX11Texture inputTexture2D;
        protected WaveEngine.Common.Graphics.Texture outputTexture2D;

        /// <summary>
        /// Makes Initialize run only once; Dispose clears it, so a later SetFormat would set
        /// everything up again.
        /// </summary>
        private bool initialized;
        private ShaderDescription shaderDescription;
        private CommandQueue commandQueue;
        private Shader shader;
        private ResourceSet computeResourceSet;
        private ComputePipelineState computePipeline;
        private ResourceLayout defaultLayout;
        private WaveEngine.Common.Graphics.SamplerState defaultSampler;
        private Texture2D inputNativeTexture;
        private Texture2D outputNativeTexture;

        protected abstract string ShaderPath { get; }

        public void SetFormat(VideoFormat format)
        {
            if (!this.initialized)
            {
                this.Initialize();
                this.initialized = true;
            }

            // The old textures no longer fit the new size; the null checks cover the first call,
            // when none exist yet.
            this.inputTexture2D?.Dispose();
            this.outputTexture2D?.Dispose();
            this.inputNativeTexture?.Dispose();
            this.outputNativeTexture?.Dispose();

            // The input is shared so that the capture device can copy each frame into it.
            this.inputNativeTexture = this.CreateNativeTexture(format, ResourceOptionFlags.Shared);
            this.inputTexture2D = DX11Texture.FromDirectXTexture(this.graphicsContext, this.inputNativeTexture.NativePointer);
            this.outputNativeTexture = this.CreateNativeTexture(format, ResourceOptionFlags.None);
            // The engine textures wrap the native ones by pointer, so what the shader writes to u0
            // is what ProcessFrame returns.
            this.outputTexture2D = DX11Texture.FromDirectXTexture(this.graphicsContext, this.outputNativeTexture.NativePointer);

            // The old resource set still points at the disposed textures, so it and the pipeline
            // must be rebuilt now.
            this.UpdateComputePipeline();
        }

        /// <summary>Creates the device, compiles the shader and creates the command queue.</summary>
        protected virtual void Initialize()
        {
            this.graphicsContext = new DX11GraphicsContext();
            this.graphicsContext.CreateDevice();

            // The path is relative, so it resolves against the process's working directory.
            var source = File.ReadAllText(this.ShaderPath);
            var parameters = new CompilerParameters
            {
                CompilationMode = CompilationMode.None,
                Profile = GraphicsProfile.Level_11_0,
            };
            // CS is the entry point the shader files must define; the bytecode is kept so
            // UpdateComputePipeline can create the shader once.
            var compilationResult = this.graphicsContext.ShaderCompile(source, "CS", ShaderStages.Compute, parameters);
            this.shaderDescription = new ShaderDescription(ShaderStages.Compute, "CS", compilationResult.ByteCode);
            this.commandQueue = this.graphicsContext.Factory.CreateCommandQueue(CommandQueueType.Compute);
        }

        /// <summary>The default bindings: t0 frame, u0 output, s0 linear clamp sampler.</summary>
        protected virtual ResourceSetDescription CreateResourceSetDescription()
        {
            var (layout, sampler) = this.CreateLayout(
                new LayoutElementDescription(0, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute));
            return new ResourceSetDescription(layout, this.inputTexture2D, this.outputTexture2D, sampler);
        }

        /// <summary>
        /// Creates the layout for the given slots and a linear clamp sampler once; later calls
        /// return the same two, which Dispose releases.
        /// </summary>
        protected (ResourceLayout Layout, WaveEngine.Common.Graphics.SamplerState Sampler) CreateLayout(params LayoutElementDescription[] elements)
        {
            // Only the first call builds anything: later calls return the first layout even if
            // given other elements, so a subclass must always pass the same slots.
            if (this.defaultLayout == null)
            {
                var layoutDescription = new ResourceLayoutDescription(elements);
                this.defaultLayout = this.graphicsContext.Factory.CreateResourceLayout(ref layoutDescription);
                var samplerDescription = SamplerStates.LinearClamp;
                this.defaultSampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerDescription);
            }

            return (this.defaultLayout, this.defaultSampler);
        }

        /// <summary>Runs inside the frame's command buffer, before the dispatch.</summary>
        protected virtual void ProcessingFrame(CommandBuffer commandBuffer)
        {
        }

        /// <summary>Rebuilds the resource set and the compute pipeline over the current resources.</summary>
        protected void UpdateComputePipeline()
        {
            this.computeResourceSet?.Dispose();
            this.computePipeline?.Dispose();

            // The subclass's description is built first because its layout is also the one the
            // pipeline takes; the shader is created once and reused across rebuilds.
            var resourceSetDescription = this.CreateResourceSetDescription();
            this.computeResourceSet = this.graphicsContext.Factory.CreateResourceSet(ref resourceSetDescription);
            this.shader ??= this.graphicsContext.Factory.CreateShader(ref this.shaderDescription);
            var pipelineDescription = new ComputePipelineDescription
            {
                shaderDescription = new ComputeShaderStateDescription { ComputeShader = this.shader },
                ResourceLayouts = new[] { resourceSetDescription.Layout },
            };
            this.computePipeline = this.graphicsContext.Factory.CreateComputePipeline(ref pipelineDescription);
        }

        public virtual Texture2D ProcessFrame(Texture2D frame)
        {
            // The shared handle lets the frame's device open the input texture as its own; the
            // flush sends the copy to the GPU before this effect's device reads the texture.
            using (var resource = this.inputNativeTexture.QueryInterface<SharpDX.DXGI.Resource>())
            using (var sharedTexture = frame.Device.OpenSharedResource<Texture2D>(resource.SharedHandle))
            {
                frame.Device.ImmediateContext.CopyResource(frame, sharedTexture);
                frame.Device.ImmediateContext.Flush();
            }

            var description = this.inputTexture2D.Description;
            var commandBuffer = this.commandQueue.CommandBuffer();
            commandBuffer.Begin();
            // This runs after Begin and before the pipeline is bound, so subclasses can upload
            // constant data into this buffer first.
            this.ProcessingFrame(commandBuffer);
            commandBuffer.SetComputePipelineState(this.computePipeline);
            commandBuffer.SetResourceSet(this.computeResourceSet);
            // Covers the frame in 8 × 8 tiles, for example 160 × 90 of them for a 1280 × 720
            // frame.
            commandBuffer.Dispatch2D(description.Width, description.Height, 8, 8);
            commandBuffer.End();
            commandBuffer.Commit();
            this.commandQueue.Submit();
            // Blocking until the queue is idle means the output is complete when it is returned,
            // at the cost of stalling the calling thread on each frame.
            this.commandQueue.WaitIdle();

            this.graphicsContext.DXDevice.ImmediateContext.Flush();
            // The returned texture belongs to this effect and is replaced by the next SetFormat,
            // so callers must not dispose of it or keep it.
            return this.outputNativeTexture;
        }

        public virtual void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
        }

        /// <summary>
        /// Releases this effect's GPU objects. Subclasses release theirs after calling this; the
        /// device lives on while their objects still hold it.
        /// </summary>
        public virtual void Dispose()
        {
            // The pipeline objects go before the shader, layout and textures they use, and the
            // device goes last; the fields are nulled and initialized cleared, so a second Dispose
            // does nothing and SetFormat can start again.
            this.computeResourceSet?.Dispose();
            this.computePipeline?.Dispose();
            this.shader?.Dispose();
            this.defaultLayout?.Dispose();
            this.defaultSampler?.Dispose();
            this.inputTexture2D?.Dispose();
            this.outputTexture2D?.Dispose();
            this.inputNativeTexture?.Dispose();
            this.outputNativeTexture?.Dispose();
            this.commandQueue?.Dispose();
            this.graphicsContext?.Dispose();
            this.computeResourceSet = null;
            this.computePipeline = null;
            this.shader = null;
            this.defaultLayout = null;
            this.defaultSampler = null;
            this.inputTexture2D = null;
            this.outputTexture2D = null;
            this.inputNativeTexture = null;
            this.outputNativeTexture = null;
            this.commandQueue = null;
            this.graphicsContext = null;
            this.initialized = false;
        }

        private Texture2D CreateNativeTexture(VideoFormat format, ResourceOptionFlags options)
        {
            // Both textures share this description: a shader resource for t0 and unordered access
            // for u0, with one mip level and no multisampling, in 8-bit BGRA.
            var description = new Texture2DDescription
            {
                CpuAccessFlags = CpuAccessFlags.None,
                Width = format.Width,
                Height = format.Height,
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                Format = Format.B8G8R8A8_UNorm,
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                OptionFlags = options,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
            };
            return new Texture2D(this.graphicsContext.DXDevice, description);
        }
    }
}
