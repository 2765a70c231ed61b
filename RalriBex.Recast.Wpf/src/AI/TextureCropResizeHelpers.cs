/*
 * Crops and resizes a GPU texture into a fixed-size RGBA 32-bit float texture using a compute
 * shader. The constructor does all setup once: it compiles the shader, creates the output texture,
 * and binds the given input texture, the output and a sampler into one resource set. Because of
 * this, the input cannot be swapped later without a new instance. CropResizeToRGBA32 then only
 * records one dispatch, submits it and waits for the GPU.
 */
using SharpDX.Direct3D11;
using System;
using System.IO;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;
using WaveEngine.Mathematics;

namespace RalriBex.Recast.Wpf.AI
{
    public class TextureCropResizeHelpers
    {
        private DX11GraphicsContext graphicsContext;

        private Texture inputTexture;
        private Texture outputTexture;

        private ResourceLayout computeResourceLayout;
        private ComputePipelineState computePipelineState;
        private CommandQueue computeCommandQueue;
        private ResourceSet computeResourceSet;

        private Vector2 outputSize;

        public TextureCropResizeHelpers(DX11GraphicsContext graphicsContext, Texture inputTexture, Vector2 inputSize, Vector2 outputSize)
        {
            this.graphicsContext = graphicsContext;
            this.outputSize = outputSize;

            var compilerParameters = new CompilerParameters()
            {
                CompilationMode = CompilationMode.Optimization,
                Profile = GraphicsProfile.DX11,
            };
            // Read from a path relative to the working directory at construction. A compile error
            // is raised as an exception carrying the compiler message.
            var shaderSrc = File.ReadAllText("AI/Video/Shaders/CropResizeCS.fx");
            var entryPoint = "CS";
            var compilationResult = graphicsContext.ShaderCompile(shaderSrc, entryPoint, ShaderStages.Compute, compilerParameters);
            if (compilationResult.HasErrors)
                throw new Exception(compilationResult.Message);
            ShaderDescription shaderDescription = new ShaderDescription(ShaderStages.Compute, entryPoint, compilationResult.ByteCode);
            Shader shader = graphicsContext.Factory.CreateShader(ref shaderDescription);

            this.inputTexture = inputTexture;

            TextureDescription outputTextureDescription = new TextureDescription()
            {
                Type = TextureType.Texture2D,
                Usage = WaveEngine.Common.Graphics.ResourceUsage.Default,
                Flags = TextureFlags.UnorderedAccess | TextureFlags.ShaderResource,
                Format = WaveEngine.Common.Graphics.PixelFormat.R32G32B32A32_Float,
                Width = (uint)outputSize.X,
                Height = (uint)outputSize.Y,
                Depth = 1,
                MipLevels = 1,
                ArraySize = 1,
                Faces = 1,
                CpuAccess = ResourceCpuAccess.None,
                SampleCount = TextureSampleCount.None
            };
            this.outputTexture = graphicsContext.Factory.CreateTexture(ref outputTextureDescription);

            // Anisotropic filtering with clamped edges, so samples near the border do not wrap to
            // the opposite side.
            var samplerStateDescription = SamplerStates.AnisotropicClamp;
            var linearSampler = graphicsContext.Factory.CreateSamplerState(ref samplerStateDescription);

            // The order must match the resource set below: sampled input, writable output,
            // sampler. Each uses slot 0 of its own resource kind.
            ResourceLayoutDescription computeResourceLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute)
            );
            computeResourceLayout = graphicsContext.Factory.CreateResourceLayout(ref computeResourceLayoutDescription);

            ComputePipelineDescription computePipelineDescription = new ComputePipelineDescription()
            {
                shaderDescription = new ComputeShaderStateDescription() { ComputeShader = shader },
                ResourceLayouts = new ResourceLayout[]
                {
                    this.computeResourceLayout
                }
            };

            this.computePipelineState = graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);

            this.computeCommandQueue = graphicsContext.Factory.CreateCommandQueue(CommandQueueType.Graphics);

            ResourceSetDescription computeResourceSetDescription = new ResourceSetDescription(this.computeResourceLayout,
                this.inputTexture,
                this.outputTexture,
                linearSampler
                );
            this.computeResourceSet = graphicsContext.Factory.CreateResourceSet(ref computeResourceSetDescription);
        }

        public Texture2D CropResizeToRGBA32()
        {
            CommandBuffer commandBuffer = this.computeCommandQueue.CommandBuffer();

            commandBuffer.Begin();
            commandBuffer.SetComputePipelineState(this.computePipelineState);
            commandBuffer.SetResourceSet(this.computeResourceSet);
            // The dispatch is sized from the output dimensions, not the input.
            commandBuffer.Dispatch2D((uint)this.outputSize.X, (uint)this.outputSize.Y);
            commandBuffer.End();
            commandBuffer.Commit();
            this.computeCommandQueue.Submit();
            // WaitIdle blocks until the GPU finishes, so the returned texture holds this call's
            // result. The same texture is reused and overwritten by the next call.
            this.computeCommandQueue.WaitIdle();
            // Returns the underlying SharpDX texture for code that works with Direct3D 11
            // directly.
            return (this.outputTexture as DX11Texture).NativeTexture as Texture2D;
        }
    }
}
