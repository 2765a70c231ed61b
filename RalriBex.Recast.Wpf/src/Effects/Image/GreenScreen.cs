/*
 * Passes the input frame, a background texture loaded from a chosen file and an intensity constant
 * to the GreenScreen compute shader. SetParameters binds the intensity and file parameters and
 * subscribes to their changes. Initialize runs base.Initialize before using graphicsContext to
 * load the background and create the constant buffer. CreateResourceSetDescription binds the
 * buffer and the textures in slot order, and ProcessingFrame uploads computeData on every frame,
 * so an intensity edit reaches the shader on the next processed frame. Dispose unsubscribes and
 * releases the GPU resources this class owns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class GreenScreen : BaseComputeShaderEffect
    {
        private ResourceLayout computeResourceLayout;
        private Buffer constantBuffer;
        /// <summary>
        /// CPU copy of the shader constants: the intensity handler writes to it and ProcessingFrame
        /// uploads it.
        /// </summary>
        private ComputeData computeData;
        private DoubleEffectParameter intensity;
        private TextureFromFile background;
        private FileEffectParameter fileParameter;

        protected override void Initialize()
        {
            base.Initialize();
            // When SetParameters has not run, fileParameter is null and a null path is passed on.
            background = new TextureFromFile(graphicsContext, fileParameter?.Value);

            // The shader starts at the intensity parameter's value; 5.0, its Default, when no
            // parameters were set.
            this.computeData = new ComputeData()
            {
                intensity = (float)(this.intensity?.Value ?? 5.0d)
            };

            // Unsafe.SizeOf<ComputeData> is 16 bytes, one float and three uints, which fits the
            // 16-byte multiple that constant buffers require.
            var constantBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<ComputeData>(), BufferFlags.ConstantBuffer, ResourceUsage.Default);
            this.constantBuffer = this.graphicsContext.Factory.CreateBuffer(ref this.computeData, ref constantBufferDescription);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            // The element order must match the returned description: constant buffer 0, input as
            // texture 0, background as texture 1, output as read-write texture 0.
            var computeLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0, ResourceType.ConstantBuffer, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute));

            this.computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref computeLayoutDescription);

            return new ResourceSetDescription(
                this.computeResourceLayout,
                this.constantBuffer,
                this.inputTexture2D,
                background.Texture2D,
                this.outputTexture2D);
        }

        protected override void ProcessingFrame(CommandBuffer commandBuffer)
        {
            this.background?.Update();
            // Runs on every frame, so it carries whatever intensity the handler last stored.
            commandBuffer.UpdateBufferData(this.constantBuffer, ref this.computeData);
        }

        /// <summary>
        /// Reads by position in the order Parameters yields them: index 0 must be the intensity and
        /// index 1 the file. Any other type throws InvalidCastException, and fewer than two items
        /// make ElementAt throw.
        /// </summary>
        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.intensity = (DoubleEffectParameter)parameters.ElementAt(0);
            this.intensity.PropertyChanged += Intensity_PropertyChanged;

            this.fileParameter = (FileEffectParameter)parameters.ElementAt(1);
            this.fileParameter.PropertyChanged += FileParameter_PropertyChanged;
        }

        private void Intensity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DoubleEffectParameter.Value))
            {
                // Narrows the double to the float that the shader constant holds.
                this.computeData.intensity = (float)this.intensity.Value;
            }
        }

        /// <summary>
        /// The new texture is built before the old one is disposed. The pipeline is then rebuilt
        /// because the resource set still points at the old texture. Before the first SetFormat
        /// there is no device yet; Initialize then loads the chosen file.
        /// </summary>
        private void FileParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileEffectParameter.Value) && this.graphicsContext != null)
            {
                var newBackground = new TextureFromFile(this.graphicsContext, fileParameter?.Value);
                this.background?.Dispose();
                this.background = newBackground;
                this.UpdateComputePipeline();
            }
        }

        /// <summary>
        /// Intensity starts at 5.0 and ranges from 2.0 to 20.0. The file parameter has no starting
        /// value.
        /// </summary>
        public static IEnumerable<IEffectParameter> Parameters()
        {
            yield return new DoubleEffectParameter
            {
                Name = "Intensity",
                Value = 5.0d,
                Default = 5.0d,
                MinValue = 2.0d,
                MaxValue = 20.0d
            };

            yield return new FileEffectParameter()
            {
                Name = "Background file",
                AllowedExtensions = "Photo or video files (*.jpg;*.png;*.mp4;*.mkv)|*.jpg;*.png;*.mp4;*.mkv",
            };
        }

        /// <summary>
        /// Mirrors the shader's constant layout. The padding fields bring it to 16 bytes, and
        /// reordering the fields changes what the shader reads.
        /// </summary>
        public struct ComputeData
        {
            public float intensity;
            public uint padding0;
            public uint padding1;
            public uint padding2;
        }

        /// <summary>
        /// Removing the handlers stops the parameters from keeping this instance reachable. Nulling
        /// the fields makes a second Dispose skip those resources.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (this.intensity != null)
            {
                this.intensity.PropertyChanged -= Intensity_PropertyChanged;
            }

            if (this.fileParameter != null)
            {
                this.fileParameter.PropertyChanged -= FileParameter_PropertyChanged;
            }

            this.background?.Dispose();
            this.constantBuffer?.Dispose();
            this.computeResourceLayout?.Dispose();

            this.background = null;
            this.constantBuffer = null;
            this.computeResourceLayout = null;
        }

        protected override string ShaderPath { get; } = "Effects\\Shaders\\GreenScreen.fx";
    }
}
