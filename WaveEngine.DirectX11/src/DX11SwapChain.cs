/*
 * Wraps a DXGI swap chain for the Direct3D 11 backend and exposes its back buffer as an engine
 * frame buffer with a depth-stencil attachment. The constructor builds the native swap chain,
 * using a flip-sequential SwapChainDescription1 on UWP and a window-handle based discard
 * description elsewhere, then calls RecreateMainFrameBuffer. ResizeSwapChain disposes the frame
 * buffer, resizes the native buffers and rebuilds the frame buffer at the new size. Present turns
 * the VerticalSync flag into a swap interval, and Dispose releases the frame buffer before the
 * native swap chain.
 */
using SharpDX.DXGI;
using WaveEngine.Common;
using WaveEngine.Common.Graphics;
using WaveEngine.Platform;
using Device = SharpDX.Direct3D11.Device;
using SwapChain = WaveEngine.Common.Graphics.SwapChain;
using SwapChainDescription = WaveEngine.Common.Graphics.SwapChainDescription;
using SwapChainDescription1 = SharpDX.DXGI.SwapChainDescription1;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace WaveEngine.DirectX11
{
    public class DX11SwapChain : SwapChain
    {
        /// <summary>
        /// Assigned by the constructor and used by the Name setter, so Name must not be set before
        /// construction finishes.
        /// </summary>
        public SharpDX.DXGI.SwapChain NativeSwapChain;
        /// <summary>
        /// Holds the interval last passed to Present.
        /// </summary>
        internal int swapInterval;
        public override string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
                // Copies the name onto the native swap chain as its debug name.
                this.NativeSwapChain.DebugName = value;
            }
        }

        private string name;

        public DX11SwapChain(GraphicsContext context, SwapChainDescription description)
        {
            this.GraphicsContext = context;
            this.NativeSwapChain?.Dispose();

            // Both casts require the context to be a DX11GraphicsContext; any other type throws
            // InvalidCastException.
            var device = ((DX11GraphicsContext)context).DXDevice;
            var dxgiFactory = ((DX11GraphicsContext)context).DXFactory;

            if (DeviceInfo.PlatformType == PlatformType.UWP)
            {
                // Width, height and sample count are cast from the engine description, and the
                // buffer count is fixed at two.
                var swapChainDescription = new SwapChainDescription1()
                {
                    BufferCount = 2, // DoubleBuffered
                    Width = (int)description.Width,
                    Height = (int)description.Height,
                    Format = description.ColorTargetFormat.ToDirectX(),
                    SampleDescription = description.SampleCount.ToDirectX(),
                    SwapEffect = SharpDX.DXGI.SwapEffect.FlipSequential,
                    Scaling = SharpDX.DXGI.Scaling.Stretch,
                    Usage = SharpDX.DXGI.Usage.BackBuffer | SharpDX.DXGI.Usage.RenderTargetOutput,
                    Flags = SharpDX.DXGI.SwapChainFlags.None,
                    AlphaMode = SharpDX.DXGI.AlphaMode.Ignore
                };

                this.NativeSwapChain = new SharpDX.DXGI.SwapChain1(
                    dxgiFactory,
                    device,
                    ref swapChainDescription);
            }
            else
            {
                // The window handle for presentation is the first entry of the surface handles.
                var swapChainDescription = new SharpDX.DXGI.SwapChainDescription()
                {
                    BufferCount = 2,
                    ModeDescription = new SharpDX.DXGI.ModeDescription(
                        (int)description.Width,
                        (int)description.Height,
                        new SharpDX.DXGI.Rational((int)description.RefreshRate, 1),
                        description.ColorTargetFormat.ToDirectX()),
                    IsWindowed = description.IsWindowed,
                    OutputHandle = description.SurfaceInfo.Handles[0],
                    SampleDescription = description.SampleCount.ToDirectX(),
                    SwapEffect = SharpDX.DXGI.SwapEffect.Discard,
                    Usage = SharpDX.DXGI.Usage.BackBuffer | SharpDX.DXGI.Usage.RenderTargetOutput,
                    Flags = SharpDX.DXGI.SwapChainFlags.AllowModeSwitch
                };

                this.NativeSwapChain = new SharpDX.DXGI.SwapChain(
                    dxgiFactory,
                    device,
                    swapChainDescription);
            }

            // Builds the engine frame buffer over back buffer 0 and stores the description.
            this.RecreateMainFrameBuffer(description);
        }

        public override void ResizeSwapChain(uint width, uint height)
        {
            // The frame buffer holds the back buffer texture, and DXGI cannot resize buffers while
            // references to them remain, so it is released first.
            this.FrameBuffer.Dispose();

            // Buffer count and flags are read back from the native swap chain so only size
            // changes; the format comes from the stored description.
            this.NativeSwapChain.ResizeBuffers(
                this.NativeSwapChain.Description.BufferCount,
                (int)width,
                (int)height,
                this.SwapChainDescription.ColorTargetFormat.ToDirectX(),
                this.NativeSwapChain.Description.Flags);

            // Copies the stored description, changes only width and height, and writes it back
            // before the frame buffer is rebuilt with it.
            var newDescription = this.SwapChainDescription;
            newDescription.Width = width;
            newDescription.Height = height;
            this.SwapChainDescription = newDescription;

            this.RecreateMainFrameBuffer(this.SwapChainDescription);
        }

        public override void Present()
        {
            // An interval of 1 waits for one vertical blank before showing the frame; 0 presents
            // without waiting.
            this.swapInterval = (this.VerticalSync) ? 1 : 0;
            this.NativeSwapChain.Present(this.swapInterval, PresentFlags.None);
        }

        public override void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void RecreateMainFrameBuffer(SwapChainDescription description)
        {
            // CreateFrameBuffer
            var backbuffer = this.NativeSwapChain.GetBackBuffer<Texture2D>(0);

            // Wraps back buffer 0 as an engine texture to serve as the color attachment.
            var backBufferColor = DX11Texture.FromDirectXTexture(this.GraphicsContext as DX11GraphicsContext, backbuffer);
            this.SwapChainDescription = description;

            // The depth-stencil texture copies the back buffer's width, height and sample count
            // from the description, as a render pass needs matching attachment sizes and sample
            // counts.
            var descriptionTex = new TextureDescription()
            {
                Format = description.DepthStencilTargetFormat,
                ArraySize = 1,
                Faces = 1,
                MipLevels = 1,
                Width = description.Width,
                Height = description.Height,
                Depth = 1,
                SampleCount = description.SampleCount,
                Flags = description.DepthStencilTargetFlags,
                Type = TextureType.Texture2D
            };

            var stencilBuffer = this.GraphicsContext.Factory.CreateTexture(ref descriptionTex);

            FrameBufferAttachment depthAttach = new FrameBufferAttachment(stencilBuffer, 0, 1, 0);
            FrameBufferAttachment[] colorsAttach = new FrameBufferAttachment[1]
            {
                new FrameBufferAttachment(backBufferColor, 0, 1, 0)
            };

            // The new frame buffer pairs the depth texture with the single back-buffer color
            // attachment and replaces the current one.
            this.FrameBuffer = this.GraphicsContext.Factory.CreateFrameBuffer(depthAttach, colorsAttach, true);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The frame buffer goes first because it refers to the swap chain's back
                    // buffer.
                    this.FrameBuffer?.Dispose();
                    this.NativeSwapChain?.Dispose();
                }

                this.disposed = true;
            }
        }
    }
}
