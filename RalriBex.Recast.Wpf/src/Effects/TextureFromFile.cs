/*
 * Loads a file into a WaveEngine texture on a given DX11 context. A .jpg or .png file is decoded
 * once with WIC. Any other existing file is played through the Media Foundation media engine as a
 * muted, looping video into a native texture. A null, missing or undecodable file, or a video with
 * no size, gives a 1 by 1 blank texture instead. Update copies the newest video frame into the
 * texture whenever the engine reports one. TextureFromRaw keeps two unmanaged buffers, each
 * holding one frame: the caller fills one while the other is uploaded to a dynamic texture.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SharpDX.MediaFoundation;
using SharpDX.WIC;
using WicBitmap = SharpDX.WIC.Bitmap;
using Texture2DDescription = SharpDX.Direct3D11.Texture2DDescription;
using WE = WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects;

public class TextureFromFile : IDisposable
{
    private readonly WaveEngine.DirectX11.DX11GraphicsContext graphicsContext;
    private MediaEngineClassFactory mediaEngineFactory;
    private MediaEngine mediaEngine;
    /// <summary>
    /// A DXGI surface view of NativeTexture; it is the target that Update transfers video frames
    /// into.
    /// </summary>
    public Surface surface;
    /// <summary>
    /// Hands the context's D3D11 device to the media engine, so decoded frames are produced on the
    /// same device as the texture.
    /// </summary>
    private DXGIDeviceManager manager;
    private MediaEngineEx mediaEngineEx;

    /// <summary>
    /// The file and byte streams stay open while the video plays and are only released in Dispose.
    /// </summary>
    private System.IO.FileStream fileStream;
    private ByteStream stream;

    /// <summary>
    /// Set only on the video path; it is null for pictures and blank textures.
    /// </summary>
    public Texture2D NativeTexture { get; private set; }
    /// <summary>
    /// Set by each load path, including the blank fallback.
    /// </summary>
    public WE.Texture Texture2D { get; private set; }

    /// <summary>
    /// Loading is synchronous; for a video it can block for up to one second while waiting for
    /// CanPlay.
    /// </summary>
    public TextureFromFile(WaveEngine.DirectX11.DX11GraphicsContext graphicsContext, string filePath)
    {
        this.graphicsContext = graphicsContext;
        this.LoadFile(filePath);
    }

    /// <summary>
    /// A null engine (picture or blank) or a released engine fails the IsDisposed == false test, so
    /// nothing happens. OnVideoStreamTick returns true only when a new frame is ready, and the
    /// frame timestamp is not used.
    /// </summary>
    public void Update()
    {
        long pts;
        if (this.mediaEngine?.IsDisposed == false && this.mediaEngine.OnVideoStreamTick(out pts))
        {
            // The rectangle covers the whole texture, for example 0, 0, 1280, 720 for a 1280 by
            // 720 video.
            this.mediaEngine.TransferVideoFrame(this.surface, null, new SharpDX.Rectangle(0, 0, (int)this.Texture2D.Description.Width, (int)this.Texture2D.Description.Height), null);
        }
    }

    private void LoadFile(string filePath)
    {
        if (filePath != null && System.IO.File.Exists(filePath))
        {
            // The extension test ignores case, so "shot.PNG" takes the picture path. Every other
            // existing file, such as .mp4, .mkv or anything else, is treated as video.
            if (System.IO.Path.GetExtension(filePath).ToLowerInvariant() == ".jpg" ||
                System.IO.Path.GetExtension(filePath).ToLowerInvariant() == ".png")
            {
                this.LoadTextureFromFile(filePath);
            }
            else
            {
                this.LoadVideoFromFile(filePath);
            }
        }
        else
        {
            var textureDesc = WE.TextureDescription.CreateTexture2DDescription(1, 1);
            this.Texture2D = this.graphicsContext.Factory.CreateTexture(ref textureDesc);
        }
    }

    private void LoadTextureFromFile(string path)
    {
        try
        {
            using (var factory = new ImagingFactory())
            using (var decoder = new BitmapDecoder(factory, path, DecodeOptions.CacheOnDemand))
            using (var converter = new FormatConverter(factory))
            {
                // Only the first frame is decoded. It is converted to premultiplied 32-bit RGBA, 4
                // bytes per pixel, to match the R8G8B8A8 texture format.
                converter.Initialize(decoder.GetFrame(0), SharpDX.WIC.PixelFormat.Format32bppPRGBA, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
                using (var bitmap = new WicBitmap(factory, converter, BitmapCreateCacheOption.CacheOnDemand))
                {
                    var desc = new WE.TextureDescription()
                    {
                        Type = WE.TextureType.Texture2D,
                        Usage = WE.ResourceUsage.Default,
                        Flags = WE.TextureFlags.ShaderResource | WE.TextureFlags.RenderTarget,
                        Format = WE.PixelFormat.R8G8B8A8_UNorm,
                        Width = (uint)bitmap.Size.Width,
                        Height = (uint)bitmap.Size.Height,
                        Depth = 1,
                        MipLevels = 1,
                        ArraySize = 1,
                        Faces = 1,
                        CpuAccess = WE.ResourceCpuAccess.None,
                        SampleCount = WE.TextureSampleCount.None,
                    };

                    using (var dataStream = bitmap.Lock(BitmapLockFlags.Read))
                    {
                        // The pitch comes from the lock. For an 800 by 600 picture it is at least
                        // 3200 bytes, giving a slice of 3200 × 600 = 1,920,000 bytes.
                        uint rowPitch = (uint)dataStream.Data.Pitch;
                        uint slicePitch = rowPitch * (uint)bitmap.Size.Height;

                        var dataBoxes = new[]
                        {
                            new WE.DataBox(dataStream.Data.DataPointer, rowPitch, slicePitch),
                        };

                        // The texture is created while the lock is still held, so the data pointer
                        // stays valid during creation.
                        this.Texture2D = this.graphicsContext.Factory.CreateTexture(dataBoxes, ref desc);
                    }
                }
            }
        }
        catch
        {
            // A picture that cannot be decoded gives the blank texture, as a missing file does.
            var textureDesc = WE.TextureDescription.CreateTexture2DDescription(1, 1);
            this.Texture2D = this.graphicsContext.Factory.CreateTexture(ref textureDesc);
        }
    }

    /// <summary>
    /// The playback callback is attached before the source is set, and the wait event is reset, so
    /// that CanPlay from this load is not missed or confused with an earlier one.
    /// </summary>
    private void LoadVideoFromFile(string path)
    {
        MediaManager.Startup();

        this.eventReadyToPlay.Reset();

        var device = this.graphicsContext.DXDevice;
        // Turns on the device's multithread protection, because the media engine uses the same
        // device through the DXGI manager.
        device.QueryInterface<DeviceMultithread>().SetMultithreadProtected(true);

        this.manager = new DXGIDeviceManager();
        this.manager.ResetDevice(device);

        var attributes = new MediaEngineAttributes();
        // The engine is asked for BGRA output, the same format as the texture created below.
        attributes.VideoOutputFormat = (int)Format.B8G8R8A8_UNorm;
        attributes.DxgiManager = this.manager;

        this.mediaEngineFactory = new MediaEngineClassFactory();
        this.mediaEngine = new MediaEngine(this.mediaEngineFactory, attributes, MediaEngineCreateFlags.None);
        this.mediaEngine.Muted = true;
        this.mediaEngine.Loop = true;
        this.mediaEngine.PlaybackEvent += this.OnPlaybackCallback;
        this.mediaEngineEx = this.mediaEngine.QueryInterface<MediaEngineEx>();

        this.fileStream = System.IO.File.OpenRead(path);
        this.stream = new ByteStream(this.fileStream);

        var uri = new Uri(path, UriKind.RelativeOrAbsolute);
        // The byte stream supplies the data, and the URI string is passed as the source's name.
        this.mediaEngineEx.SetSourceFromByteStream(this.stream, uri.AbsoluteUri);

        // Waits at most one second for CanPlay. On timeout it logs a message, and the engine then
        // reports no video size.
        if (!this.eventReadyToPlay.WaitOne(1000))
        {
            Console.WriteLine("Unexpected error: Unable to play this file");
        }

        int width, height;
        // The size is read after the wait; it stays 0 if the engine never became ready.
        this.mediaEngine.GetNativeVideoSize(out width, out height);
        // With no video size (not ready in time, or no video stream) the file is not played: the
        // engine is released, so Update skips it, and the blank texture stands in for it.
        if (width == 0 || height == 0)
        {
            this.mediaEngine.Dispose();
            var textureDesc = WE.TextureDescription.CreateTexture2DDescription(1, 1);
            this.Texture2D = this.graphicsContext.Factory.CreateTexture(ref textureDesc);
            return;
        }

        // Playback starts here, but frames only reach the texture when Update is called.
        this.mediaEngineEx.Play();

        // Sized to the video's native size; the RenderTarget binding lets the engine write frames
        // into it.
        var texture2DDescription = new Texture2DDescription()
        {
            CpuAccessFlags = CpuAccessFlags.None,
            Width = width,
            Height = height,
            Usage = ResourceUsage.Default,
            Format = Format.B8G8R8A8_UNorm,
            ArraySize = 1,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            OptionFlags = ResourceOptionFlags.None,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0)
        };

        this.NativeTexture = new Texture2D(this.graphicsContext.DXDevice, texture2DDescription);
        this.Texture2D = WaveEngine.DirectX11.DX11Texture.FromDirectXTexture(this.graphicsContext, this.NativeTexture.NativePointer);
        this.surface = this.NativeTexture.QueryInterface<Surface>();
    }

    /// <summary>
    /// Runs when the engine raises a playback event. Only CanPlay is handled: it releases the wait
    /// in LoadVideoFromFile.
    /// </summary>
    private void OnPlaybackCallback (MediaEngineEvent playEvent, long param1, int param2)
    {
        switch (playEvent)
        {
            case MediaEngineEvent.CanPlay:
                this.eventReadyToPlay.Set();
                break;
        }
    }

    /// <summary>
    /// Manual reset and initially unsignaled; each video load resets it before waiting.
    /// </summary>
    private readonly ManualResetEvent eventReadyToPlay = new ManualResetEvent(false);

    /// <summary>
    /// MediaManager.Shutdown is called only when a media engine exists, so it pairs with the
    /// Startup of the video path. The engine is released before its factory, the manager and the
    /// streams.
    /// </summary>
    public void Dispose()
    {
        if (this.mediaEngine != null)
        {
            this.mediaEngine.PlaybackEvent -= this.OnPlaybackCallback;
            this.mediaEngine?.Dispose();

            MediaManager.Shutdown();
        }

        this.mediaEngineFactory?.Dispose();
        this.manager?.Dispose();
        this.mediaEngineEx?.Dispose();
        this.stream?.Dispose();
        this.fileStream?.Dispose();
        this.surface?.Dispose();
        this.NativeTexture?.Dispose();
        this.Texture2D?.Dispose();
    }
}

/// <summary>
/// The caller writes a frame into the buffer from GetWritePointer and calls SwapWritePointers to
/// make it current; Update then uploads the current buffer. The texture is Dynamic with CPU write
/// access to allow these repeated uploads.
/// </summary>
internal class TextureFromRaw : IDisposable
{
    private WE.GraphicsContext graphicsContext;
    private IntPtr currentData;
    private IntPtr nextData;
    private WE.TextureDescription textureDescription;
    private uint formatSize;

    public WE.Texture Texture2D { get; private set; }

    public uint DataSize { get; private set; }

    public TextureFromRaw (WE.GraphicsContext graphicsContext, uint width, uint height, WE.PixelFormat format, uint formatSize)
    {
        this.graphicsContext = graphicsContext;

        this.textureDescription = new WE.TextureDescription()
        {
            Type = WE.TextureType.Texture2D,
            Depth = 1,
            ArraySize = 1,
            Faces = 1,
            MipLevels = 1,
            Usage = WE.ResourceUsage.Dynamic,
            CpuAccess = WE.ResourceCpuAccess.Write,
            Width = width,
            Height = height,
            Format = format,
            Flags = WE.TextureFlags.ShaderResource,
            SampleCount = WE.TextureSampleCount.None,
        };

        this.formatSize = formatSize;
        this.AllocateMemory();
    }

    private void AllocateMemory()
    {
        // dispose current texture
        this.Texture2D?.Dispose();
        this.Texture2D = null;

        var width = this.textureDescription.Width;
        var height = this.textureDescription.Height;
        // With 4 bytes per pixel at 640 by 480, for example, DataSize is 4 × 640 × 480 = 1,228,800
        // bytes; both buffers have this size.
        this.DataSize = this.formatSize * width * height;
        this.currentData = Marshal.AllocHGlobal((int)this.DataSize);
        this.nextData = Marshal.AllocHGlobal((int)this.DataSize);

        // The rows are packed with no padding: the row pitch is width times formatSize, and the
        // slice is the whole buffer.
        var databox = new[] { new WE.DataBox(this.currentData, width * this.formatSize, this.DataSize) };

        this.Texture2D = this.graphicsContext.Factory.CreateTexture(databox, ref this.textureDescription);
    }

    public IntPtr GetWritePointer ()
    {
        return this.nextData;
    }

    public void SwapWritePointers ()
    {
        (this.currentData, this.nextData) = (this.nextData, this.currentData);
    }

    public void Update ()
    {
        // Uploads the whole current buffer, DataSize bytes, into the texture.
        this.graphicsContext.UpdateTextureData(this.Texture2D, this.currentData, this.DataSize, 0);
    }

    /// <summary>
    /// Frees both unmanaged buffers and the texture; none of them may be used afterwards.
    /// </summary>
    public void Dispose()
    {
        Marshal.FreeHGlobal(this.currentData);
        Marshal.FreeHGlobal(this.nextData);
        this.Texture2D.Dispose();
    }
}
