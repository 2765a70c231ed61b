/*
 * Builds one render-target view per color attachment, plus a depth-stencil view when a depth
 * attachment is given, over DX11Texture attachments. No view description is passed, so each view
 * follows its texture's own description. Dispose always releases the views, and it releases the
 * attachment textures too only when the frame buffer was built with disposeAttachments set.
 */
using System;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;

namespace WaveEngine.DirectX11
{
    /// <summary>Render-target and depth-stencil views over the attached textures.</summary>
    public class DX11FrameBuffer : FrameBuffer
    {
        private readonly bool disposeAttachments;

        public DepthStencilView DepthTargetview;

        public RenderTargetView[] ColorTargetViews;

        public DX11FrameBuffer(DX11GraphicsContext context, FrameBufferAttachment? depthTarget, FrameBufferAttachment[] colorTargets, bool disposeAttachments)
            : base(depthTarget, colorTargets)
        {
            this.disposeAttachments = disposeAttachments;
            // Every attachment texture must be a DX11Texture; any other type makes the cast throw
            // InvalidCastException.
            this.ColorTargetViews = Array.ConvertAll(this.ColorTargets, a => new RenderTargetView(context.DXDevice, ((DX11Texture)a.AttachmentTexture).NativeTexture));
            if (depthTarget.HasValue)
            {
                this.DepthTargetview = new DepthStencilView(context.DXDevice, ((DX11Texture)depthTarget.Value.AttachmentTexture).NativeTexture);
            }
        }

        public override void Dispose()
        {
            foreach (var view in this.ColorTargetViews)
            {
                view.Dispose();
            }

            this.DepthTargetview?.Dispose();
            if (this.disposeAttachments)
            {
                foreach (var attachment in this.ColorTargets)
                {
                    attachment.AttachmentTexture?.Dispose();
                }

                // The depth attachment is read from the base class's DepthStencilTarget, which may
                // be null when there is none.
                this.DepthStencilTarget?.AttachmentTexture?.Dispose();
            }
        }
    }
}
