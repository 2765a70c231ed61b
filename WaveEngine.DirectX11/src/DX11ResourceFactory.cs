/*
 * Maps each of the engine's resource requests to its Direct3D 11 class. Texture, buffer, shader,
 * sampler, command queue and frame buffer objects get the graphics context held since
 * construction. Textures and buffers each come in two forms; the form without data passes null or
 * IntPtr.Zero to the same constructor. Resource layouts, resource sets and compute pipelines take
 * only their description.
 */
using System;
using WaveEngine.Common.Graphics;
using Buffer = WaveEngine.Common.Graphics.Buffer;

namespace WaveEngine.DirectX11
{
    /// <summary>Creates the Direct3D 11 resources of one <see cref="DX11GraphicsContext"/>.</summary>
    public class DX11ResourceFactory : ResourceFactory
    {
        private readonly DX11GraphicsContext context;

        public DX11ResourceFactory(DX11GraphicsContext context)
        {
            this.context = context;
        }

        public override Texture CreateTexture(ref TextureDescription description) => new DX11Texture(this.context, ref description, null);

        public override Texture CreateTexture(DataBox[] data, ref TextureDescription description) => new DX11Texture(this.context, ref description, data);

        public override Buffer CreateBuffer(ref BufferDescription description) => new DX11Buffer(this.context, IntPtr.Zero, ref description);

        public override Buffer CreateBuffer(IntPtr data, ref BufferDescription description) => new DX11Buffer(this.context, data, ref description);

        public override Shader CreateShader(ref ShaderDescription description) => new DX11Shader(this.context, ref description);

        public override SamplerState CreateSamplerState(ref SamplerStateDescription description) => new DX11SamplerState(this.context, ref description);

        public override ResourceLayout CreateResourceLayout(ref ResourceLayoutDescription description) => new DX11ResourceLayout(ref description);

        public override ResourceSet CreateResourceSet(ref ResourceSetDescription description) => new DX11ResourceSet(ref description);

        public override ComputePipelineState CreateComputePipeline(ref ComputePipelineDescription description) => new DX11ComputePipelineState(ref description);

        /// <summary>
        /// queueType is not passed on: every queue made here is the same DX11CommandQueue over this
        /// context, whatever type is asked for.
        /// </summary>
        public override CommandQueue CreateCommandQueue(CommandQueueType queueType = CommandQueueType.Graphics) => new DX11CommandQueue(this.context);

        /// <summary>
        /// The depth target may be null for none; it goes to the frame buffer unchanged, with the
        /// color targets and the disposeAttachments choice, which defaults to true.
        /// </summary>
        public override FrameBuffer CreateFrameBuffer(FrameBufferAttachment? depthTarget, FrameBufferAttachment[] colorTargets, bool disposeAttachments = true) => new DX11FrameBuffer(this.context, depthTarget, colorTargets, disposeAttachments);
    }
}
