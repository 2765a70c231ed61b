// Stand-in for SharpDX.MediaFoundation (not served): a plain stand-in with the members the app
// calls. It is no media engine: nothing is decoded, the video size is 0 × 0 and no frame is ever
// ready, so a video background stays empty.
using System;
using System.IO;
using SharpDX.Mathematics.Interop;

namespace SharpDX.MediaFoundation
{
    public enum MediaEngineEvent { LoadStart = 1, CanPlay = 6, Error = 17 }

    [Flags]
    public enum MediaEngineCreateFlags { None = 0, AudioOnly = 1, WaitForStableState = 2 }

    public struct VideoNormalizedRect
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    public static class MediaManager
    {
        public static void Startup(bool useLightVersion = false)
        {
        }

        public static void Shutdown()
        {
        }
    }

    public class DXGIDeviceManager : IDisposable
    {
        public void ResetDevice(ComObject direct3D11Device)
        {
        }

        public void Dispose()
        {
        }
    }

    public class MediaEngineAttributes
    {
        public MediaEngineAttributes(int size = 0)
        {
        }

        public int VideoOutputFormat { get; set; }

        public DXGIDeviceManager DxgiManager { get; set; }
    }

    public class MediaEngineClassFactory : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ByteStream : IDisposable
    {
        public ByteStream(Stream sourceStream)
        {
        }

        public void Dispose()
        {
        }
    }

    public class MediaEngine : IDisposable
    {
        public delegate void MediaEngineNotifyDelegate(MediaEngineEvent mediaEvent, long param1, int param2);

        public MediaEngine(MediaEngineClassFactory factory, MediaEngineAttributes attributes = null, MediaEngineCreateFlags createFlags = MediaEngineCreateFlags.None, MediaEngineNotifyDelegate playbackCallback = null)
        {
            this.PlaybackEvent += playbackCallback;
        }

        public event MediaEngineNotifyDelegate PlaybackEvent;

        public bool Muted { get; set; }

        public bool Loop { get; set; }

        public bool IsDisposed { get; private set; }

        public bool OnVideoStreamTick(out long pts)
        {
            pts = 0;
            return false;
        }

        public void TransferVideoFrame(ComObject dstSurf, VideoNormalizedRect? src, RawRectangle? dst, RawColorBGRA? border)
        {
        }

        public void GetNativeVideoSize(out int cx, out int cy)
        {
            cx = 0;
            cy = 0;
        }

        public T QueryInterface<T>()
            where T : MediaEngine
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        public void Dispose()
        {
            this.PlaybackEvent = null;
            this.IsDisposed = true;
        }
    }

    public class MediaEngineEx : MediaEngine
    {
        private MediaEngineEx()
            : base(null)
        {
        }

        public void SetSourceFromByteStream(ByteStream byteStream, string url)
        {
        }

        public void Play()
        {
        }
    }
}
