/*
 * Holds what every mask generator shares: a float mask texture sized to the model, a staging
 * texture for CPU access to GPU frames, compute-shader compilation, three 8-byte native slots for
 * counters, and frame timing. Subclasses set model_width, model_height and shaderPath before
 * Initialize. They time their work with the four stopwatches and call processMetrics once per
 * frame, which logs averages every metricsInterval frames.
 */
using RalriBex.Recast.Wpf.Effects;
using SharpDX.Direct3D11;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;

namespace RalriBex.Recast.Wpf.AI
{
    public abstract class MaskGeneratorBase : IMaskGenerator, IDisposable
    {
		internal TextureFromRaw maskTexture2D;

		internal DX11GraphicsContext graphicsContext;
		internal Texture2D stagingTexture;
		internal string shaderPath;

		internal Stopwatch inMemoryWatch = new Stopwatch();
		TimeSpan inMemoryMetric = TimeSpan.Zero;

		internal Stopwatch outMemoryWatch = new Stopwatch();
		TimeSpan outMemoryMetric = TimeSpan.Zero;

		internal Stopwatch modelWatch = new Stopwatch();
		TimeSpan modelMetric = TimeSpan.Zero;

		internal Stopwatch computeWatch = new Stopwatch();
		TimeSpan computeMetric = TimeSpan.Zero;

		/// <summary>
		/// Number of frames between timing reports; subclasses may change it.
		/// </summary>
		internal int metricsInterval = 60;
		internal int model_height = 0;
        internal int model_width = 0;
        internal int countMetric = 0;

        /// <summary>
        /// 8-byte native slots for 64-bit counters that subclasses fill through native code.
        /// </summary>
        internal IntPtr in_d;
        internal IntPtr model_d;
        internal IntPtr out_d;

        public abstract void ComputeMask(Texture2D input);

		public virtual void Initialize(DX11GraphicsContext graphicsContext)
        {
			this.graphicsContext = graphicsContext;
			// Uses the model size, so model_width and model_height must be set before this call.
			// Each mask texel is one 32-bit float.
			maskTexture2D = new TextureFromRaw(this.graphicsContext, (uint)this.model_width, (uint)this.model_height, WaveEngine.Common.Graphics.PixelFormat.R32_Float, sizeof(float));

            in_d = Marshal.AllocHGlobal(8);
            model_d = Marshal.AllocHGlobal(8);
            out_d = Marshal.AllocHGlobal(8);
        }

		public Shader CreateMaskShader(DX11GraphicsContext graphicsContext)
        {
            // Reads the shader source from shaderPath at call time and compiles entry point CS as
            // a DX11 compute shader.
            string shaderSrc = File.ReadAllText(this.shaderPath);
            CompilerParameters compilerParameters = new CompilerParameters()
            {
                CompilationMode = CompilationMode.Optimization,
                Profile = GraphicsProfile.DX11,
            };
            var bcShader = graphicsContext.ShaderCompile(shaderSrc, "CS", WaveEngine.Common.Graphics.ShaderStages.Compute, compilerParameters);
            ShaderDescription shaderDescription = new ShaderDescription(WaveEngine.Common.Graphics.ShaderStages.Compute, "CS", bcShader.ByteCode);
            Shader maskShader = graphicsContext.Factory.CreateShader(ref shaderDescription);
            return maskShader;
        }

        public WaveEngine.Common.Graphics.Texture GetMaskTexture()
        {
            return this.maskTexture2D.Texture2D;
        }

		public virtual void Dispose()
        {
            this.stagingTexture?.Dispose();
			this.maskTexture2D?.Dispose();

            this.stagingTexture = null;
			this.maskTexture2D = null;

            // The pointers are zeroed after freeing, so a second Dispose passes IntPtr.Zero, which
            // FreeHGlobal ignores.
            Marshal.FreeHGlobal(this.in_d);
            Marshal.FreeHGlobal(this.model_d);
            Marshal.FreeHGlobal(this.out_d);
            this.in_d = this.model_d = this.out_d = IntPtr.Zero;
        }

        public int GetModelWidth()
        {
            return model_width;
        }

        public int GetModelHeight()
        {
            return model_height;
        }

		internal void processMetrics()
        {
			// Elapsed holds one frame's time, because ComputeMask restarts each watch per frame.
			inMemoryMetric += inMemoryWatch.Elapsed;
			outMemoryMetric += outMemoryWatch.Elapsed;
			modelMetric += modelWatch.Elapsed;
			computeMetric += computeWatch.Elapsed;
            countMetric += 1;
			if (countMetric >= metricsInterval)
			{
				// For example, 60 frames with 600 ms of compute give 10 ms per frame and 60 / 0.6
				// = 100 FPS. Each stage is also shown as a share of compute time.
				var inMs = inMemoryMetric.TotalMilliseconds / countMetric;
				var outMs = outMemoryMetric.TotalMilliseconds / countMetric;
				var modelMs = modelMetric.TotalMilliseconds / countMetric;
				var compMs = computeMetric.TotalMilliseconds / countMetric;
				Trace.WriteLine(
					$"In: {inMs:N2} ms ({inMs / compMs * 100:N1}%)" +
					$", Update: {modelMs:N2} ms ({modelMs / compMs * 100:N1}%)" +
					$", Out: {outMs:N2} ms ({outMs / compMs * 100:N1}%)" +
					$", Total: {compMs:N2} ms ({countMetric / computeMetric.TotalSeconds:N1} FPS)");

                // Runs before the reset, so overrides still see countMetric as the number of
                // frames averaged.
                this.processCustomMetrics();

                inMemoryMetric = TimeSpan.Zero;
				outMemoryMetric = TimeSpan.Zero;
				modelMetric = TimeSpan.Zero;
				computeMetric = TimeSpan.Zero;
                countMetric = 0;
            }
        }

        internal virtual void processCustomMetrics()
        {
        }

        internal void RefreshStagingTexture(Texture2D texture)
		{
			// The staging copy is rebuilt only when it is missing or when the input's width or
			// height changes.
			if (this.stagingTexture == null
			|| texture.Description.Width != this.stagingTexture.Description.Width
			|| texture.Description.Height != this.stagingTexture.Description.Height)
			{
				this.stagingTexture?.Dispose();

				Texture2DDescription desc = texture.Description;
				// Staging usage with CPU read/write and no bind flags lets the frame be mapped on
				// the CPU after a GPU copy.
				desc.CpuAccessFlags = CpuAccessFlags.Read | CpuAccessFlags.Write;
				desc.BindFlags = BindFlags.None;
				desc.Usage = SharpDX.Direct3D11.ResourceUsage.Staging;
				this.stagingTexture = new Texture2D(texture.Device, desc);
			}
		}
	}
}
