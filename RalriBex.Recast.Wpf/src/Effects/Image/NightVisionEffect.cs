/*
 * Runs the NightVision compute shader over the input frame with a sampler and a constant buffer
 * whose time value grows on each processed frame. Initialize creates the buffer with time 0.
 * CreateResourceSetDescription binds the buffer, input, output and sampler. ProcessingFrame
 * advances time and uploads it, and Dispose releases the buffer, layout and sampler.
 */
using System;
using System.Runtime.CompilerServices;
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class NightVisionEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\NightVision.fx";

        private ResourceLayout computeResourceLayout;
        private SamplerState sampler;
        private FilterData data;
        private WaveEngine.Common.Graphics.Buffer constantBuffer;

        protected override void Initialize()
        {
            base.Initialize();

            this.data = new FilterData()
            {
                time = 0
            };

            var constantBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<FilterData>(), BufferFlags.ConstantBuffer, ResourceUsage.Default);
            this.constantBuffer = this.graphicsContext.Factory.CreateBuffer(ref this.data, ref constantBufferDescription);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            var samplerDescription = SamplerStates.LinearClamp;
            this.sampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerDescription);

            // The element order must match the returned description: constant buffer 0, input as
            // texture 0, output as read-write texture 0 and sampler 0.
            var computeLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0, ResourceType.ConstantBuffer, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute)
                );

            this.computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref computeLayoutDescription);
            return new ResourceSetDescription(
                this.computeResourceLayout,
                this.constantBuffer,
                this.inputTexture2D,
                this.outputTexture2D,
                this.sampler);
        }

        protected override void ProcessingFrame(CommandBuffer commandBuffer)
        {
            // Adds DateTime.Now.Second, the clock's seconds field from 0 to 59. Three frames
            // processed 7 seconds into a minute raise time from 0 to 21, and a frame at the top of
            // a minute adds 0.
            this.data.time += DateTime.Now.Second;
            // Uploads the whole struct on every frame, so the shader sees the new time right away.
            commandBuffer.UpdateBufferData(this.constantBuffer, ref this.data);
        }

        /// <summary>
        /// Matches the shader's constant layout: time plus three padding floats makes 16 bytes. The
        /// field order must stay as it is.
        /// </summary>
        public struct FilterData
        {
            public float time;
            public float padding0;
            public float padding1;
            public float padding2;
        }

        public override void Dispose()
        {
            base.Dispose();
            this.constantBuffer?.Dispose();
            this.computeResourceLayout?.Dispose();
            this.sampler?.Dispose();

            this.constantBuffer = null;
            this.computeResourceLayout = null;
            this.sampler = null;
        }
    }
}
