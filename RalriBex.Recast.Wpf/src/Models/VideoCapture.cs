/*
 * Opens a camera's frame source group through MediaCapture with exclusive control and reads frames
 * from its colour source as ARGB32. Each frame is handed to TextureArrived subscribers as a
 * SharpDX Texture2D. UpdateCurrentCapture first tears down any previous capture with Stop, then
 * initializes, picks a format, and creates and starts the reader. A semaphore keeps these rebuilds
 * from overlapping. VideoFormat records the size and rate actually in use, and FormatChanged
 * announces it. Each texture is disposed as soon as the event returns, so handlers must use or
 * copy it before returning.
 */
using SharpDX.Direct3D11;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using RalriBex.Recast.Wpf.Helpers;
using System.Threading;

namespace RalriBex.Recast.Wpf.Models
{
    public class VideoCapture : IDisposable
    {
        private MediaCapture mediaCapture;
        private MediaFrameReader mediaFrameReader;
        private MediaFrameSource colorFrameSource;
        private readonly MediaFrameSourceGroup frameSource;
        /// <summary>
        /// A count of one lets only one rebuild run at a time.
        /// </summary>
        private SemaphoreSlim updateCaptureSemaphore;

        public event EventHandler FormatChanged;

        public event EventHandler<Texture2D> TextureArrived;

        public event EventHandler Stopped;

        /// <summary>
        /// These are static and shared by every instance; a change takes effect at the next
        /// UpdateCurrentCapture.
        /// </summary>
        public static int DesiredWidth { get; set; } = 1280;

        public static int DesiredHeight { get; set; } = 720;

        public string DeviceId { get; }

        public VideoFormat VideoFormat { get; private set; }

        public VideoCapture(string deviceId, MediaFrameSourceGroup frameSource)
        {
            updateCaptureSemaphore = new SemaphoreSlim(1);
            DeviceId = deviceId;
            this.frameSource = frameSource;
            // The call is async void, so the constructor returns before capture is running.
            UpdateCurrentCapture();
        }

        /// <summary>
        /// Callers cannot await this. Any failure is caught below and leaves the capture stopped.
        /// </summary>
        public async void UpdateCurrentCapture()
        {
            // Stop runs under the semaphore with the setup, so an overlapping call waits until
            // this one has finished before it stops the capture.
            await updateCaptureSemaphore.WaitAsync();
            try
            {
                await Stop();

                mediaCapture = new MediaCapture();
                mediaCapture.Failed += MediaCapture_Failed;

                var initSettings = new MediaCaptureInitializationSettings()
                {
                    SourceGroup = frameSource,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                    MemoryPreference = MediaCaptureMemoryPreference.Auto,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MediaCategory = MediaCategory.Media
                };

                await mediaCapture.InitializeAsync(initSettings);
                // If no colour source exists, Value is null, UpdateDeviceFrameReader then throws,
                // and the catch stops the capture.
                colorFrameSource = mediaCapture.FrameSources.FirstOrDefault(x => x.Value.Info.SourceKind == MediaFrameSourceKind.Color).Value;
                await UpdateDeviceFrameReader();
                // This must follow UpdateDeviceFrameReader, which sets the Argb32 subtype the
                // reader is asked to deliver.
                mediaFrameReader = await mediaCapture.CreateFrameReaderAsync(colorFrameSource, VideoFormat.Format);

                mediaFrameReader.FrameArrived += ColorFrameReader_FrameArrived;
                await mediaFrameReader.StartAsync();
                updateCaptureSemaphore.Release();
            }
            catch (Exception)
            {
                // Tears down whatever was partly built before the failure.
                await Stop();
                updateCaptureSemaphore.Release();
            }
        }

        public async Task UpdateDeviceFrameReader()
        {
            // Width distance decides first and height only breaks ties. With 1280x720 desired,
            // 1280x960 beats 1920x1080, because its width distance of 0 is smaller than 640.
            var selectedFormat = colorFrameSource.SupportedFormats
                .OrderBy(x => Math.Abs(x.VideoFormat.Width - DesiredWidth))
                .ThenBy(x => Math.Abs(x.VideoFormat.Height - DesiredHeight))
                .FirstOrDefault();

            if (selectedFormat == null)
            {
                selectedFormat = colorFrameSource.SupportedFormats
                    .OrderByDescending(x => x.VideoFormat.Width)
                    .FirstOrDefault();
            }

            if (selectedFormat != null)
            {
                try
                {
                    // A rejected format is ignored, and the source keeps its current one.
                    await colorFrameSource.SetFormatAsync(selectedFormat);
                }
                catch { }
            }

            VideoFormat = new VideoFormat();
            VideoFormat.Format = global::Windows.Media.MediaProperties.MediaEncodingSubtypes.Argb32;
            // The rate is rounded to whole frames per second, so 30000/1001 is reported as 30.
            VideoFormat.FrameRate = (int)Math.Round((double)colorFrameSource.CurrentFormat.FrameRate.Numerator / colorFrameSource.CurrentFormat.FrameRate.Denominator);
            VideoFormat.Width = (int)colorFrameSource.CurrentFormat.VideoFormat.Width;
            VideoFormat.Height = (int)colorFrameSource.CurrentFormat.VideoFormat.Height;

            // Raised during a rebuild, before the frame reader exists.
            FormatChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            // After a device failure the reader is stopped, but the MediaCapture object stays in
            // its field undisposed.
            await Stop(false);
        }

        /// <summary>
        /// Every step swallows its own exceptions, so teardown goes on from partial state. Stopped
        /// is raised whenever a MediaCapture exists, so a Stop after Stop(false) raises it again.
        /// </summary>
        private async Task Stop(bool disposeMediaCapture = true)
        {
            if (mediaCapture != null)
            {
                try
                {
                    // Detaching first keeps a failure raised during teardown from calling Stop
                    // again.
                    mediaCapture.Failed -= MediaCapture_Failed;
                }
                catch { }
            }

            if (mediaFrameReader != null)
            {
                try
                {
                    await mediaFrameReader.StopAsync();
                    mediaFrameReader.FrameArrived -= ColorFrameReader_FrameArrived;
                    mediaFrameReader.Dispose();
                }
                catch { }
                finally
                {
                    mediaFrameReader = null;
                }
            }

            if (mediaCapture != null)
            {
                try
                {
                    if (disposeMediaCapture)
                    {
                        mediaCapture.Dispose();
                    }
                }
                catch { }
                finally
                {
                    if (disposeMediaCapture)
                    {
                        mediaCapture = null;
                    }
                }

                Stopped?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ColorFrameReader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // TryAcquireLatestFrame may return null, and such frames are simply skipped.
            using (var frame = sender.TryAcquireLatestFrame())
            {
                if (frame?.VideoMediaFrame != null)
                {
                    using (var surface = frame.VideoMediaFrame.Direct3DSurface)
                    {
                        using (var sharpDXTexture2D = Direct3D11Helper.CreateSharpDXTexture2D(surface))
                        {
                            TextureArrived?.Invoke(this, sharpDXTexture2D);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops only when no handler is attached to TextureArrived; otherwise capture keeps
        /// running.
        /// </summary>
        public async void Release()
        {
            if (TextureArrived == null)
            {
                await Stop();
            }
        }

        /// <summary>
        /// Being async void, Dispose returns before Stop has finished.
        /// </summary>
        public async void Dispose()
        {
            await Stop();
        }
    }
}
