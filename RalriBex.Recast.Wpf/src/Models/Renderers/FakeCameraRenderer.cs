using System;
using RalriBex.Recast.NetClient;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace RalriBex.Recast.Wpf.Models.Renderers
{
    /// <summary>
    /// Hands the processed frames to the virtual camera: it copies each frame into a texture
    /// shared with the virtual-camera client and asks the client to send it. The camera renders at
    /// RendererWidth × RendererHeight; RenderSizeChanged tells the capture to match that size once
    /// the client runs. The shared texture lives on a device of the renderer's own, since each
    /// effect chain has its own device and the chain is rebuilt on every change.
    /// </summary>
    public unsafe class FakeCameraRenderer : IVideoRenderer, IDisposable
    {
        private readonly object sync = new object();
        private SharpDX.Direct3D11.Device device;
        private Texture2D sharedTexture;
        private IntPtr sharedHandle;
        private RalriBexRecastContext* context;
        private bool clientMissing;

        public event EventHandler RenderSizeChanged;

        public int RendererWidth { get; private set; } = 1280;

        public int RendererHeight { get; private set; } = 720;

        public void SetFormat(VideoFormat format)
        {
        }

        public void CopyResource(SharpDX.Direct3D11.Resource frame)
        {
            bool started = false;
            lock (this.sync)
            {
                if (this.sharedTexture == null && !this.clientMissing)
                {
                    started = this.Start();
                }

                if (this.context != null)
                {
                    // As in DirectXD3DImage.CopyResource: the shared texture is opened on the
                    // frame's device through its handle, and the copy runs there.
                    var frameDevice = frame.Device;
                    using (var source = frame.QueryInterface<Texture2D>())
                    using (var target = frameDevice.OpenSharedResource<Texture2D>(this.sharedHandle))
                    {
                        var region = new ResourceRegion(0, 0, 0, Math.Min(source.Description.Width, this.RendererWidth), Math.Min(source.Description.Height, this.RendererHeight), 1);
                        frameDevice.ImmediateContext.CopySubresourceRegion(source, 0, region, target, 0);
                        frameDevice.ImmediateContext.Flush();
                    }
                }
            }

            if (started)
            {
                this.RenderSizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void RequestRender()
        {
            lock (this.sync)
            {
                if (this.context != null)
                {
                    RalriBexRecastNative.ralriBexRecastUpdate(this.context);
                }
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                if (this.context != null)
                {
                    RalriBexRecastNative.stopAndDisposeRecastContext(this.context);
                    this.context = null;
                }

                this.sharedTexture?.Dispose();
                this.sharedTexture = null;
                this.device?.Dispose();
                this.device = null;
            }
        }

        private bool Start()
        {
            // BgraSupport is needed for the B8G8R8A8 texture shared with the client.
            this.device = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport);
            this.sharedTexture = new Texture2D(this.device, new Texture2DDescription
            {
                Width = this.RendererWidth,
                Height = this.RendererHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.Shared,
            });

            using (var resource = this.sharedTexture.QueryInterface<SharpDX.DXGI.Resource>())
            {
                this.sharedHandle = resource.SharedHandle;
                try
                {
                    this.context = RalriBexRecastNative.initRalriBexRecast(new RecastArguments
                    {
                        SharedTextureHandle = this.sharedHandle,
                        Width = this.RendererWidth,
                        Height = this.RendererHeight,
                    });
                }
                catch (DllNotFoundException)
                {
                    // The virtual-camera driver is not installed: frames go nowhere.
                    this.clientMissing = true;
                }
            }

            return this.context != null;
        }
    }
}
