/*
 * Presents Direct3D 11 frames in WPF by sharing one BGRA D3D11 texture with a Direct3D 9Ex surface
 * that D3DImage can show. SetFormat runs on the UI dispatcher, drops the old texture and creates a
 * shared one of the frame size. CopyResource copies a frame into that texture on the frame's own
 * device. RequestRender then moves to the UI thread, where the first frame after a format change
 * attaches the texture as the back buffer and each drawn frame marks the whole image dirty. Calls
 * therefore go SetFormat first, then CopyResource and RequestRender for each frame.
 */
using SharpDX;
using SharpDX.Direct3D11;
using RalriBex.Recast.Wpf.Models;
using Device = SharpDX.Direct3D11.Device;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace RalriBex.Recast.Wpf.Controls
{
    /// <summary>
    /// Interoperability DirectX over WPF.
    /// https://github.com/Microsoft/InteropFreeWpfWin7ToWin10/blob/master/CSharp/Solution/DirectXD3DImage.cs.
    /// </summary>
    public class DirectXD3DImage : D3DImage, IVideoRenderer
    {
        private Texture2DDescription renderTargetDescription;
        /// <summary>
        /// Size of the current render target, used for the dirty rectangle on every drawn frame.
        /// </summary>
        private Size2 lastSize;

        /// <summary>
        /// Direct3D 9Ex objects, used only to open the shared render target as a surface that
        /// D3DImage accepts.
        /// </summary>
        private SharpDX.Direct3D9.Direct3DEx direct3d;
        private SharpDX.Direct3D9.DeviceEx d9device;
        /// <summary>
        /// Creates renderTarget; frames arrive on their own device and reach renderTarget through
        /// its shared handle.
        /// </summary>
        private Device d11device;
        private Texture2D renderTarget;

        // Indicates whether the back buffer has been set
        private bool backBufferSetted = false;

        // FPS.
        private long fpsCount = 0;
        /// <summary>
        /// Only every FpsDivider-th render request draws; it must stay at least 1 because it is the
        /// modulus in InnerRequestRender.
        /// </summary>
        public int FpsDivider { get; set; } = 1;

        public double RenderWidth { get; set; } = -1;

        public double RenderHeight { get; set; } = -1;

        private Action renderAction;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DirectXD3DImage()
        {
            // The devices, the front-buffer handler and renderAction are only set up when a main
            // window exists at construction.
            if (Application.Current.MainWindow != null)
            {
                var hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                var parameters = new SharpDX.Direct3D9.PresentParameters
                {
                    Windowed = true,
                    SwapEffect = SharpDX.Direct3D9.SwapEffect.Discard,
                    DeviceWindowHandle = hwnd,
                    PresentationInterval = SharpDX.Direct3D9.PresentInterval.Immediate
                };

                direct3d = new SharpDX.Direct3D9.Direct3DEx();
                // FpuPreserve stops Direct3D 9 from lowering the calling thread's floating-point
                // precision.
                d9device = new SharpDX.Direct3D9.DeviceEx(
                    direct3d,
                    0,
                    SharpDX.Direct3D9.DeviceType.Hardware,
                    IntPtr.Zero,
                    SharpDX.Direct3D9.CreateFlags.HardwareVertexProcessing | SharpDX.Direct3D9.CreateFlags.Multithreaded | SharpDX.Direct3D9.CreateFlags.FpuPreserve,
                    parameters);
                this.d11device = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport);

                IsFrontBufferAvailableChanged += this.GraphicItemD3DImageIsFrontBufferAvailableChanged;
                renderAction = InnerRequestRender;
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~DirectXD3DImage()
        {
            // Passes false so the finalizer neither locks the image nor changes its back buffer;
            // it only disposes the render target and the devices.
            ResetState(false);

            renderTarget?.Dispose();
            d9device?.Dispose();
            direct3d?.Dispose();
            d11device?.Dispose();
        }

        /// <inheritdoc />
        public void SetFormat(VideoFormat format)
        {
            // Runs synchronously on the UI dispatcher, which owns this D3DImage. A null format
            // also clears the back buffer, a valid one keeps the old surface until the next render
            // attaches the new one, and a zero width or height leaves no render target.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.ResetState(format == null);

                if (format != null && format.Width > 0 && format.Height > 0)
                {
                    this.renderTarget?.Dispose();
                    this.renderTarget = null;

                    this.lastSize = new Size2(format.Width, format.Height);
                    // B8G8R8A8 matches the D3D9 A8R8G8B8 format used to open the texture in
                    // InnerRequestRender, and the Shared option gives it a handle that other
                    // devices can open.
                    this.renderTargetDescription = new Texture2DDescription()
                    {
                        CpuAccessFlags = CpuAccessFlags.None,
                        Width = this.lastSize.Width,
                        Height = this.lastSize.Height,
                        Usage = ResourceUsage.Default,
                        Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                        ArraySize = 1,
                        BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                        OptionFlags = ResourceOptionFlags.Shared,
                        MipLevels = 1,
                        SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0)
                    };

                    this.renderTarget = new Texture2D(this.d11device, this.renderTargetDescription);
                }
            });
        }
        /// <inheritdoc />
        public void CopyResource(Resource frame)
        {
            // Check if the render target is still avaible after the current frame.
            if (this.renderTarget?.IsDisposed != true)
            {
                // Opening the shared handle on the frame's own device lets the copy run on that
                // device's immediate context, so the frame need not come from d11device; SetFormat
                // must have created the render target first.
                using (SharpDX.DXGI.Resource resources = this.renderTarget.QueryInterface<SharpDX.DXGI.Resource>())
                {
                    using (var sharedResource = frame.Device.OpenSharedResource<Texture2D>(resources.SharedHandle))
                    {
                        frame.Device.ImmediateContext.CopyResource(frame, sharedResource);
                    }
                }
            }
        }

        /// <inheritdoc />
        public void RequestRender()
        {
            // Invoke is synchronous, so the caller of RequestRender waits until the UI thread has
            // finished the render step.
            this.Dispatcher.Invoke(this.renderAction);
        }

        /// <summary>
        /// Example: with FpsDivider 3, calls 3, 6 and 9 draw while the others only count; the
        /// counter also advances while the front buffer is unavailable.
        /// </summary>
        private void InnerRequestRender()
        {
            // Count the number of frames
            this.fpsCount++;

            // Only draws one of every 'n' frames (according to the parameter that we set for the wpf)
            if (this.IsFrontBufferAvailable && this.fpsCount % this.FpsDivider == 0)
            {
                // A zero timeout skips the frame instead of waiting when the back buffer is busy.
                if (this.TryLock(new Duration(TimeSpan.Zero)))
                {
                    // The D3D9 surface is attached once per render target; ResetState clears the
                    // flag so the first frame after SetFormat attaches the new one.
                    if (backBufferSetted == false &&
                        this.renderTarget != null &&
                        this.renderTarget.IsDisposed == false)
                    {
                        using (SharpDX.DXGI.Resource resources = this.renderTarget.QueryInterface<SharpDX.DXGI.Resource>())
                        {
                            IntPtr sharedHandle = resources.SharedHandle;

                            // Opens the D3D11 texture through its shared handle as a one-level
                            // D3D9 render target of the same size.
                            using (SharpDX.Direct3D9.Texture texture = new SharpDX.Direct3D9.Texture(
                                this.d9device,
                                this.renderTarget.Description.Width,
                                this.renderTarget.Description.Height,
                                1,
                                SharpDX.Direct3D9.Usage.RenderTarget,
                                SharpDX.Direct3D9.Format.A8R8G8B8,
                                SharpDX.Direct3D9.Pool.Default,
                                ref sharedHandle))
                            {
                                using (SharpDX.Direct3D9.Surface surface0 = texture.GetSurfaceLevel(0))
                                {
                                    // Sets the back buffer through the surface
                                    this.SetBackBuffer(
                                        D3DResourceType.IDirect3DSurface9,
                                        surface0.NativePointer,
                                        true);
                                    backBufferSetted = true;
                                }
                            }
                        }
                    }

                    // Covers the whole lastSize, so WPF takes the full frame when the image is
                    // unlocked.
                    if (backBufferSetted)
                    {
                        // Mark the image as updated
                        this.AddDirtyRect(new System.Windows.Int32Rect(0, 0, this.lastSize.Width, this.lastSize.Height));
                    }
                }

                // Allows access to the image back buffer.
                // Because sometimes we have the problem of switching the state of the
                // front buffer available itself for a buffer paint too
                this.Unlock();
            }
        }

        /// <summary>
        /// Forgets the attached surface and disposes the render target. With resetBackBuffer, the
        /// default, it also detaches the surface from the image by setting a null back buffer under
        /// the image lock.
        /// </summary>
        private void ResetState(bool resetBackBuffer = true)
        {
            this.backBufferSetted = false;
            this.renderTarget?.Dispose();

            if (resetBackBuffer)
            {
                this.Lock();
                this.SetBackBuffer(D3DResourceType.IDirect3DSurface9, System.IntPtr.Zero, true);
                this.Unlock();
            }
        }

        /// <summary>
        /// Retries a render whenever the front buffer becomes available or unavailable, on the
        /// thread that raised the change.
        /// </summary>
        private void GraphicItemD3DImageIsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.InnerRequestRender();
        }
    }
}
