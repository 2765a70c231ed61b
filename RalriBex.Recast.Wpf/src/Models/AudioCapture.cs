/*
 * Opens a wave-in recording on the device that matches a given DeviceInformation, converts what it
 * records to a requested format and hands each converted block to SamplesArrived subscribers. The
 * constructor starts UpdateCurrentCapture. That method finds the WaveIn index by product name and
 * the core audio endpoint by id, saves the endpoint's volume and mute, sets them for capture, then
 * feeds recorded bytes through a BufferedWaveProvider and a format-converting chain into one
 * reused byte buffer. Stop ends recording and puts the saved volume and mute back, and a recording
 * that stops by itself is torn down and started again. A one-slot semaphore keeps setup and
 * teardown from overlapping.
 */
namespace RalriBex.Recast.Wpf.Models
{
    using NAudio.Wave;
    using RalriBex.Recast.Wpf.Helpers;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Windows.Devices.Enumeration;

    public class AudioCapture : IDisposable
    {
        /// <summary>
        /// The buffer passed is the capture's single reused array, so a handler has to copy count
        /// bytes from offset before returning, because the next block overwrites them.
        /// </summary>
        public delegate void SamplesArrivedHandler(object sender, byte[] buffer, int offset, int count);

        private readonly DeviceInformation device;
        private readonly AudioFormat desiredFormat;
        private readonly NAudio.CoreAudioApi.MMDeviceEnumerator enumerator;
        /// <summary>
        /// Sized in UpdateCurrentCapture to hold 100 ms of the output format, and reused for every
        /// block.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Has one slot, so UpdateCurrentCapture and Stop never run their bodies at the same time.
        /// </summary>
        private SemaphoreSlim updateCaptureSemaphore;
        private IWaveProvider resultProvider;
        private WaveInEvent waveIn;
        private BufferedWaveProvider waveProvider;
        private NAudio.CoreAudioApi.MMDevice mmDevice;
        /// <summary>
        /// Null means no original level is saved. Once a value is stored, later setups don't
        /// overwrite it with the forced value until RestoreDeviceVolume puts it back and clears it.
        /// </summary>
        public float? preCaptureVolumeLevel = null;
        public bool? preCaptureMuteValue = null;
        private Stopwatch lastVolumeSetted;

        public event EventHandler FormatChanged;

        public event SamplesArrivedHandler SamplesArrived;

        /// <summary>
        /// Raised only by a Stop that is asked to fire it: from Release, from Dispose, or after a
        /// failed setup.
        /// </summary>
        public event EventHandler Stopped;

        /// <summary>
        /// Null until recording has started and again after every Stop. It describes the converted
        /// output, not the device's native format.
        /// </summary>
        public AudioFormat AudioFormat { get; private set; }

        public string DeviceId { get; }

        public AudioCapture(string deviceId, DeviceInformation device, AudioFormat desiredFormat)
        {
            this.updateCaptureSemaphore = new SemaphoreSlim(1);
            this.device = device;
            this.desiredFormat = desiredFormat;
            this.enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            this.DeviceId = deviceId;

            // Fire-and-forget: when the semaphore is free, the awaited WaitAsync completes at once
            // and setup finishes before the constructor returns. Otherwise it finishes later.
            UpdateCurrentCapture();
        }

        private async void UpdateCurrentCapture()
        {
            await this.updateCaptureSemaphore.WaitAsync();

            var capabilities = Enumerable.Range(0, WaveIn.DeviceCount).Select(x => (x, WaveIn.GetCapabilities(x)));
            // Contains lets a shorter WaveIn product name match the longer device name. The first
            // match wins. With no match or a null device, the default tuple's ProductName is null.
            var capability = capabilities.FirstOrDefault((x) => this.device?.Name.Contains(x.Item2.ProductName) ?? false);
            // Disposes the endpoint from any earlier setup before looking it up again on a
            // restart.
            this.mmDevice?.Dispose();
            // Null when no active capture endpoint id appears in the device id. In that case the
            // volume handling below does nothing.
            this.mmDevice = this.enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active).FirstOrDefault((x) => this.device?.Id.Contains(x.ID) ?? false);

            // A null product name means no WaveIn device matched. Nothing starts, AudioFormat
            // stays null and FormatChanged isn't raised.
            if (capability.Item2.ProductName != null)
            {
                try
                {
                    EnsureDeviceVolumeIsCorrect();

                    lastVolumeSetted = Stopwatch.StartNew();
                    this.waveIn = new WaveInEvent();
                    // Ten 10 ms buffers give the driver about 100 ms of queued recording.
                    this.waveIn.BufferMilliseconds = 10;
                    this.waveIn.NumberOfBuffers = 10;
                    this.waveIn.DeviceNumber = capability.Item1;

                    var wavFormat = this.desiredFormat.AsWaveFormat();
                    // captureFormat may differ from the requested wavFormat. The provider chain
                    // below converts from one to the other.
                    var captureFormat = waveIn.SelectBestWaveInFormat(wavFormat);

                    // With DiscardOnBufferOverflow, input beyond the 100 ms buffer is dropped
                    // instead of throwing. With ReadFully false, Read returns only the bytes on
                    // hand rather than padding with silence.
                    this.waveProvider = new BufferedWaveProvider(captureFormat, TimeSpan.FromMilliseconds(100))
                    {
                        DiscardOnBufferOverflow = true,
                        ReadFully = false,
                    };
                    var sampleProvider = this.waveProvider.ToSampleProvider().WithFormat(wavFormat);
                    // Example: for a 48 kHz stereo 32-bit output, 48000 × 2 × 4 = 384000 bytes per
                    // second, so 100 ms gives a 38400-byte buffer.
                    this.buffer = new byte[sampleProvider.WaveFormat.ConvertLatencyToByteSize((int)waveProvider.BufferDuration.TotalMilliseconds)];
                    this.resultProvider = sampleProvider.ToWaveProvider();

                    // Handlers and WaveFormat are set before StartRecording, so the device opens
                    // in the chosen format and the first block isn't missed.
                    this.waveIn.RecordingStopped += WaveIn_RecordingStopped;
                    this.waveIn.DataAvailable += WaveIn_DataAvailable;
                    this.waveIn.WaveFormat = captureFormat;

                    this.waveIn.StartRecording();

                    // Built from the requested format, because that is the format SamplesArrived
                    // delivers.
                    this.AudioFormat = new AudioFormat(wavFormat);
                    this.FormatChanged?.Invoke(this, EventArgs.Empty);
                    this.updateCaptureSemaphore.Release();
                }
                catch (Exception)
                {
                    // Released before Stop, because Stop waits on the same semaphore and would
                    // otherwise never get it. Stop then raises Stopped.
                    this.updateCaptureSemaphore.Release();
                    this.Stop(false, true);
                }
            }
            else
            {
                this.updateCaptureSemaphore.Release();
            }
        }

        /// <summary>
        /// Does nothing without an endpoint. Each control is changed only if the hardware reports
        /// support for it, and the original value is saved first.
        /// </summary>
        private void EnsureDeviceVolumeIsCorrect()
        {
            if (this.mmDevice?.AudioEndpointVolume != null)
            {
                if (this.mmDevice.AudioEndpointVolume.HardwareSupport.HasFlag(NAudio.CoreAudioApi.EEndpointHardwareSupport.Volume))
                {
                    if (this.preCaptureVolumeLevel == null)
                    {
                        this.preCaptureVolumeLevel = this.mmDevice.AudioEndpointVolume.MasterVolumeLevel;
                    }
                    this.mmDevice.AudioEndpointVolume.MasterVolumeLevel = 0;
                }
                if (this.mmDevice.AudioEndpointVolume.HardwareSupport.HasFlag(NAudio.CoreAudioApi.EEndpointHardwareSupport.Mute))
                {
                    if (this.preCaptureMuteValue == null)
                    {
                        this.preCaptureMuteValue = this.mmDevice.AudioEndpointVolume.Mute;
                    }
                    this.mmDevice.AudioEndpointVolume.Mute = false;
                }
            }
        }

        /// <summary>
        /// Writes back only values that were saved, and clears them so the next setup saves fresh
        /// originals.
        /// </summary>
        private void RestoreDeviceVolume()
        {
            if (this.mmDevice?.AudioEndpointVolume != null)
            {
                if (this.preCaptureVolumeLevel != null && this.mmDevice.AudioEndpointVolume.HardwareSupport.HasFlag(NAudio.CoreAudioApi.EEndpointHardwareSupport.Volume))
                {
                    this.mmDevice.AudioEndpointVolume.MasterVolumeLevel = this.preCaptureVolumeLevel.Value;
                    this.preCaptureVolumeLevel = null;
                }
                if (this.preCaptureMuteValue != null && this.mmDevice.AudioEndpointVolume.HardwareSupport.HasFlag(NAudio.CoreAudioApi.EEndpointHardwareSupport.Mute))
                {
                    this.mmDevice.AudioEndpointVolume.Mute = this.preCaptureMuteValue.Value;
                    this.preCaptureMuteValue = null;
                }
            }
        }

        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Runs on the recording thread. Because ReadFully is false, read can be fewer bytes
            // than were added, or 0, and subscribers then get count 0.
            this.waveProvider.AddSamples(e.Buffer, 0, e.BytesRecorded);
            var read = this.resultProvider.Read(this.buffer.AsSpan(0, this.buffer.Length));

            this.SamplesArrived?.Invoke(this, this.buffer, 0, read);
        }

        private void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Tears down without disposing the endpoint or raising Stopped, then reopens the same
            // device, so subscribers keep receiving samples after the restart.
            this.Stop(false, false);
            UpdateCurrentCapture();
        }

        private async void Stop(bool disposeEndpoint, bool fireStopEvent)
        {
            await this.updateCaptureSemaphore.WaitAsync();

            this.AudioFormat = null;
            if (this.waveIn != null)
            {
                // Handlers are detached before StopRecording, so the RecordingStopped it raises
                // doesn't trigger the restart path.
                this.waveIn.DataAvailable -= WaveIn_DataAvailable;
                this.waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                this.waveIn.StopRecording();
                this.waveIn.Dispose();
                this.waveIn = null;
            }
            RestoreDeviceVolume();
            if (disposeEndpoint)
            {
                this.mmDevice?.Dispose();
                this.mmDevice = null;
            }

            // Released before Stopped is raised, so handlers that start or stop a capture aren't
            // left waiting on this semaphore.
            this.updateCaptureSemaphore.Release();

            if (fireStopEvent)
            {
                Stopped?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stops only once no SamplesArrived handlers remain, so callers detach their handler
        /// before calling this.
        /// </summary>
        public void Release()
        {
            if (this.SamplesArrived == null)
            {
                this.Stop(true, true);
            }
        }

        public void Dispose()
        {
            // Also disposes the endpoint and raises Stopped, unlike the restart path.
            Stop(true, true);
            this.enumerator?.Dispose();
        }
    }
}
