// Stand-in for SharpDX.MediaFoundation (not served): a small working replacement of the members that
// TextureFromFile calls, handing on to Media Foundation's media engine through DirectN (package
// DirectNAot). The engine decodes the file from a byte stream over the given .NET stream and
// transfers each new video frame into a Direct3D 11 surface.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using DirectN;
using SharpDX.Mathematics.Interop;
using WinRT;

namespace SharpDX.MediaFoundation
{
    public enum MediaEngineEvent { CanPlay = 14 }

    [Flags]
    public enum MediaEngineCreateFlags { None = 0 }

    public struct VideoNormalizedRect
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    /// <summary>Starts and shuts down Media Foundation (MFStartup, MFShutdown).</summary>
    public static class MediaManager
    {
        public static void Startup()
        {
            Functions.MFStartup(Constants.MF_VERSION, Constants.MFSTARTUP_FULL).ThrowOnError();
        }

        public static void Shutdown()
        {
            Functions.MFShutdown().ThrowOnError();
        }
    }

    /// <summary>One COM interface of DirectN, released on Dispose.</summary>
    public abstract class ComInterface<T> : IDisposable
        where T : class
    {
        internal static readonly StrategyBasedComWrappers ComWrappers = new StrategyBasedComWrappers();

        protected ComInterface(T native)
        {
            this.Native = native;
        }

        internal T Native { get; set; }

        public bool IsDisposed => this.Native == null;

        public virtual void Dispose()
        {
            (this.Native as System.Runtime.InteropServices.Marshalling.ComObject)?.FinalRelease();
            this.Native = null;
        }

        /// <summary>The native IUnknown pointer of the interface, with a reference the caller releases.</summary>
        internal IntPtr GetUnknown()
        {
            System.Runtime.InteropServices.ComWrappers.TryGetComInstance(this.Native, out var unknown);
            return unknown;
        }

        /// <summary>An object of its own over a native interface pointer, whose reference it releases.</summary>
        internal static TNative Wrap<TNative>(IntPtr pointer)
        {
            try
            {
                return (TNative)ComWrappers.GetOrCreateObjectForComInstance(pointer, CreateObjectFlags.UniqueInstance);
            }
            finally
            {
                Marshal.Release(pointer);
            }
        }
    }

    /// <summary>Shares a Direct3D 11 device with the media engine (MFCreateDXGIDeviceManager).</summary>
    public class DXGIDeviceManager : ComInterface<IMFDXGIDeviceManager>
    {
        private readonly uint resetToken;

        public DXGIDeviceManager()
            : base(Create(out var token))
        {
            this.resetToken = token;
        }

        public void ResetDevice(ComObject direct3D11Device)
        {
            this.Native.ResetDevice(direct3D11Device.NativePointer, this.resetToken).ThrowOnError();
        }

        private static IMFDXGIDeviceManager Create(out uint resetToken)
        {
            Functions.MFCreateDXGIDeviceManager(out resetToken, out var manager).ThrowOnError();
            return manager;
        }
    }

    /// <summary>The media engine's creation attributes (MFCreateAttributes).</summary>
    public class MediaEngineAttributes : ComInterface<IMFAttributes>
    {
        private DXGIDeviceManager dxgiManager;

        public MediaEngineAttributes(int size = 0)
            : base(Create(size))
        {
        }

        public int VideoOutputFormat
        {
            set
            {
                var key = Constants.MF_MEDIA_ENGINE_VIDEO_OUTPUT_FORMAT;
                this.Native.SetUINT32(in key, (uint)value).ThrowOnError();
            }
        }

        public DXGIDeviceManager DxgiManager
        {
            get => this.dxgiManager;
            set
            {
                this.dxgiManager = value;
                this.SetUnknown(Constants.MF_MEDIA_ENGINE_DXGI_MANAGER, value.GetUnknown());
            }
        }

        /// <summary>Stores an object under the key; the attributes hold their own reference, so the given one is released.</summary>
        internal void SetUnknown(Guid key, IntPtr unknown)
        {
            try
            {
                this.Native.SetUnknown(in key, unknown).ThrowOnError();
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        private static IMFAttributes Create(int size)
        {
            Functions.MFCreateAttributes(out var attributes, (uint)size).ThrowOnError();
            return attributes;
        }
    }

    /// <summary>The media engine's class factory (CoCreateInstance of CLSID_MFMediaEngineClassFactory).</summary>
    public class MediaEngineClassFactory : ComInterface<IMFMediaEngineClassFactory>
    {
        public MediaEngineClassFactory()
            : base(Create())
        {
        }

        private static IMFMediaEngineClassFactory Create()
        {
            var clsid = Constants.CLSID_MFMediaEngineClassFactory;
            var iid = typeof(IMFMediaEngineClassFactory).GUID;
            Functions.CoCreateInstance(in clsid, IntPtr.Zero, CLSCTX.CLSCTX_INPROC_SERVER, in iid, out var pointer).ThrowOnError();
            return Wrap<IMFMediaEngineClassFactory>(pointer);
        }
    }

    /// <summary>A Media Foundation byte stream over a .NET stream (MFCreateMFByteStreamOnStreamEx on its WinRT random-access stream).</summary>
    public class ByteStream : ComInterface<IMFByteStream>
    {
        public ByteStream(Stream sourceStream)
            : base(Create(sourceStream))
        {
        }

        private static IMFByteStream Create(Stream sourceStream)
        {
            var unknown = MarshalInspectable<object>.FromManaged(sourceStream.AsRandomAccessStream());
            try
            {
                Functions.MFCreateMFByteStreamOnStreamEx(unknown, out var byteStream).ThrowOnError();
                return byteStream;
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }

    /// <summary>The media engine (IMFMediaEngineClassFactory::CreateInstance); its notify callback raises PlaybackEvent.</summary>
    public partial class MediaEngine : ComInterface<IMFMediaEngine>
    {
        public MediaEngine(MediaEngineClassFactory factory, MediaEngineAttributes attributes, MediaEngineCreateFlags createFlags = MediaEngineCreateFlags.None)
            : base(null)
        {
            attributes.SetUnknown(Constants.MF_MEDIA_ENGINE_CALLBACK, ComWrappers.GetOrCreateComInterfaceForObject(new Notify(this), CreateComInterfaceFlags.None));
            factory.Native.CreateInstance((uint)createFlags, attributes.Native, out var engine).ThrowOnError();
            this.Native = engine;
        }

        public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, long param1, int param2);

        public event MediaEngineNotifyDelegate PlaybackEvent;

        public bool Muted
        {
            set => this.Native.SetMuted(value).ThrowOnError();
        }

        public bool Loop
        {
            set => this.Native.SetLoop(value).ThrowOnError();
        }

        /// <summary>True when a new frame is ready (S_OK); S_FALSE means none.</summary>
        public bool OnVideoStreamTick(out long pts)
        {
            return this.Native.OnVideoStreamTick(out pts).ThrowOnError() == 0;
        }

        public unsafe void TransferVideoFrame(ComObject dstSurf, VideoNormalizedRect? src, RawRectangle? dst, RawColorBGRA? border)
        {
            var source = src.GetValueOrDefault();
            var target = dst.HasValue ? new RECT(dst.Value.Left, dst.Value.Top, dst.Value.Right, dst.Value.Bottom) : default;
            var color = border.GetValueOrDefault();
            this.Native.TransferVideoFrame(dstSurf.NativePointer, src.HasValue ? (IntPtr)(&source) : IntPtr.Zero, in target, border.HasValue ? (IntPtr)(&color) : IntPtr.Zero).ThrowOnError();
        }

        public unsafe void GetNativeVideoSize(out int cx, out int cy)
        {
            uint width = 0, height = 0;
            this.Native.GetNativeVideoSize((IntPtr)(&width), (IntPtr)(&height)).ThrowOnError();
            cx = (int)width;
            cy = (int)height;
        }

        /// <summary>The engine's IMFMediaEngineEx interface (QueryInterface), with a reference of its own.</summary>
        public T QueryInterface<T>()
            where T : MediaEngineEx
        {
            var unknown = this.GetUnknown();
            var result = Marshal.QueryInterface(unknown, typeof(IMFMediaEngineEx).GUID, out var pointer);
            Marshal.Release(unknown);
            Marshal.ThrowExceptionForHR(result);
            return (T)new MediaEngineEx(Wrap<IMFMediaEngineEx>(pointer));
        }

        /// <summary>Shuts the engine down, which releases its notify callback, then releases it.</summary>
        public override void Dispose()
        {
            this.Native?.Shutdown();

            this.PlaybackEvent = null;
            base.Dispose();
        }

        [GeneratedComClass]
        private sealed partial class Notify : IMFMediaEngineNotify
        {
            private readonly MediaEngine engine;

            public Notify(MediaEngine engine)
            {
                this.engine = engine;
            }

            public HRESULT EventNotify(uint @event, nuint param1, uint param2)
            {
                this.engine.PlaybackEvent?.Invoke((MediaEngineEvent)@event, (long)param1, (int)param2);
                return 0;
            }
        }
    }

    /// <summary>The engine's IMFMediaEngineEx interface; Dispose releases this interface only.</summary>
    public class MediaEngineEx : ComInterface<IMFMediaEngineEx>
    {
        internal MediaEngineEx(IMFMediaEngineEx native)
            : base(native)
        {
        }

        public void SetSourceFromByteStream(ByteStream byteStream, string url)
        {
            var bstr = new BSTR(Marshal.StringToBSTR(url));
            try
            {
                this.Native.SetSourceFromByteStream(byteStream.Native, bstr).ThrowOnError();
            }
            finally
            {
                Marshal.FreeBSTR(bstr.Value);
            }
        }

        public void Play()
        {
            this.Native.Play().ThrowOnError();
        }
    }
}
