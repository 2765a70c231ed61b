/*
 * Runs an ONNX mask model through native calls. Initialize creates the model after the base
 * allocations. Each ComputeMask copies the input GPU texture into the staging texture and maps it,
 * then the model writes straight into the mask texture's write buffer. That buffer is then swapped
 * and uploaded, with each stage timed. Native counters are fetched into the base class's 8-byte
 * slots when metrics are reported.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WaveEngine.DirectX11;
using SharpDX;
using SharpDX.Direct3D11;

namespace RalriBex.Recast.Wpf.AI
{
    public unsafe class NativeMaskGeneratorBase : MaskGeneratorBase
    {
        private OnnxModel *model;
        protected string modelPbFilepath;
        protected string implementationSwitch;

        public NativeMaskGeneratorBase(string modelPbFilepath, string implementationSwitch)
        {
            this.modelPbFilepath = modelPbFilepath;
            this.implementationSwitch = implementationSwitch;
            // Reports timing every 180 frames instead of the base 60.
            this.metricsInterval = 180;
        }

        public override void Initialize(DX11GraphicsContext graphicsContext)
        {
            base.Initialize(graphicsContext);

            // This check runs after base.Initialize, so the mask texture and native slots already
            // exist when it throws.
            if (!this.modelPbFilepath.EndsWith(".onnx")) {
                throw new Exception("Model not supported.");
            }

            // Width and height come from the subclass constructor.
            model = OnnxNative.initModel(this.implementationSwitch, this.modelPbFilepath, model_width, model_height, null, null);
        }

        public override void ComputeMask(Texture2D input)
        {
            computeWatch.Restart();
            inMemoryWatch.Restart();

            this.RefreshStagingTexture(input);
            input.Device.ImmediateContext.CopyResource(input, this.stagingTexture);
            // Flush submits the copy before the staging texture is mapped for reading.
            input.Device.ImmediateContext.Flush();

            var device = this.stagingTexture.Device;
            DataStream dataStream;
            var dataBox = device.ImmediateContext.MapSubresource(this.stagingTexture, 0, 0, MapMode.Read, MapFlags.None, out dataStream);
            var dataBoxPointer = (byte*)dataBox.DataPointer.ToPointer();
            try
            {
                inMemoryWatch.Stop();

                modelWatch.Restart();
                OnnxNative.update(this.model, dataBoxPointer, (byte*) this.maskTexture2D.GetWritePointer());
                modelWatch.Stop();

                outMemoryWatch.Restart();
            }
            finally
            {
                // Unmapping in finally releases the mapping even if the native update throws.
                device.ImmediateContext.UnmapSubresource(this.stagingTexture, 0);
            }

            this.maskTexture2D.SwapWritePointers();
            this.maskTexture2D.Update();

            outMemoryWatch.Stop();

            computeWatch.Stop();

            this.processMetrics();
        }

        public override void Dispose()
        {
            OnnxNative.disposeModel(this.model);
            base.Dispose();
        }

        internal override void processCustomMetrics()
        {
            OnnxNative.getMetrics(this.model, (long *) in_d.ToPointer(), (long *) model_d.ToPointer(), (long*) out_d.ToPointer());
            // Counters are divided by 1000 and reported as ms. For example, 180 frames with
            // model_c 900 give 5 ms per frame and 180 * 1000 / 900 = 200 FPS.
            double in_c = Marshal.ReadInt64(in_d) / 1000.0;
            double model_c = Marshal.ReadInt64(model_d) / 1000.0;
            double out_c = Marshal.ReadInt64(out_d) / 1000.0;

            double in_i = in_c / countMetric;
            double out_i = out_c / countMetric;
            double model_i = model_c / countMetric;
            double total_i = in_i + model_i + out_i;

            Trace.WriteLine(
               $"[Native] In: {in_i:N2} ms ({in_i / total_i * 100:N1}%)" +
               $", Model: {model_i:N2} ms ({model_i / total_i * 100:N1}%, {countMetric * 1000 / model_c:N1} FPS)" +
               $", Out: {out_i:N2} ms ({out_i / total_i * 100:N1}%)" +
               $", Total: {total_i:N2} ms ({countMetric * 1000.0 / (in_c + model_c + out_c):N1} FPS)");
        }
    }
}
