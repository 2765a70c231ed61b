/*
 * Passes the input frame, an image loaded from a chosen file and corner alignment constants to the
 * ScreenOverlay compute shader. With no file chosen, ProcessFrame returns the input unchanged. The
 * constructor seeds the constants, and SetParameters binds the file and the two alignment
 * parameters and subscribes to their changes. Initialize loads the image and copies the alignments
 * into the constants before creating the buffer. The handlers edit computeData or rebuild the
 * pipeline, and ProcessingFrame uploads computeData on every frame. Dispose unsubscribes and
 * releases the GPU resources this class owns.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using WaveEngine.Common.Graphics;
using System.IO;
using System.Diagnostics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class ScreenOverlay : BaseComputeShaderEffect
    {

        protected override string ShaderPath { get; } = "Effects\\Shaders\\ScreenOverlay.fx";

        private ResourceLayout computeResourceLayout;
        private Buffer constantBuffer;
        private ComputeData computeData;
        private TextureFromFile overlayTexture2D;
        private FileEffectParameter fileParameter;
        private DoubleEffectParameter xalignmentParameter;
        private DoubleEffectParameter yalignmentParameter;

        /// <summary>
        /// These values apply until parameters arrive: corner (1, 0) with paddingx and paddingy of
        /// 50. The four scale fields are left at 0.
        /// </summary>
        public ScreenOverlay()
        {
            this.computeData = new ComputeData()
            {
                cornerx = 1f,
                cornery = 0f,
                paddingx=50u,
                paddingy=50u
            };
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.overlayTexture2D = new TextureFromFile(graphicsContext, fileParameter?.Value);

            // SetParameters assigns both alignments together, so checking X stands for Y as well.
            // When set, they replace the constructor's corner values.
            if (this.xalignmentParameter != null)
            {
                this.computeData.cornery = (float)this.yalignmentParameter.Value;
                this.computeData.cornerx = (float)this.xalignmentParameter.Value;
            }
            // ComputeData is eight 4-byte fields, 32 bytes, a multiple of 16 as constant buffers
            // require.
            var constantBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<ComputeData>(), BufferFlags.ConstantBuffer, ResourceUsage.Default);
            this.constantBuffer = this.graphicsContext.Factory.CreateBuffer(ref this.computeData, ref constantBufferDescription);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            // The element order must match the returned description: constant buffer 0, input as
            // texture 0, overlay as texture 1, output as read-write texture 0.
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
                this.overlayTexture2D.Texture2D,
                this.outputTexture2D);
        }

        public override SharpDX.Direct3D11.Texture2D ProcessFrame(SharpDX.Direct3D11.Texture2D frame)
        {
            // With no file there is nothing to overlay, so the base processing is skipped and the
            // same frame is returned.
            if (this.fileParameter?.Value == null)
            {
                return frame;
            }
            else
            {
                return base.ProcessFrame(frame);
            }
        }
        protected override void ProcessingFrame(CommandBuffer commandBuffer)
        {
            this.overlayTexture2D?.Update();
            commandBuffer.UpdateBufferData(this.constantBuffer, ref this.computeData);
        }

        /// <summary>
        /// Reads by position in the order Parameters yields them: 0 is the file, 1 is X and 2 is Y.
        /// A wrong type throws on the cast.
        /// </summary>
        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.fileParameter = (FileEffectParameter)parameters.ElementAt(0);
            this.xalignmentParameter = (DoubleEffectParameter)parameters.ElementAt(1);
            this.yalignmentParameter = (DoubleEffectParameter)parameters.ElementAt(2);
            this.fileParameter.PropertyChanged += FileParameter_PropertyChanged;
            this.xalignmentParameter.PropertyChanged += Alignment_PropertyChanged;
            this.yalignmentParameter.PropertyChanged += Alignment_PropertyChanged;
        }

        /// <summary>
        /// Both alignment parameters share this handler. It rereads both values whichever one
        /// fired, so the sender does not need checking.
        /// </summary>
        private void Alignment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DoubleEffectParameter.Value))
            {
                this.computeData.cornerx = (float) this.xalignmentParameter.Value;
                this.computeData.cornery = (float) this.yalignmentParameter.Value;
            }
        }

        private void FileParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Before the first SetFormat there is no device yet; Initialize then loads the chosen file.
            if (e.PropertyName == nameof(FileEffectParameter.Value) && this.graphicsContext != null)
            {
                // Built before the old overlay is disposed. The pipeline is then rebuilt so the
                // resource set binds the new texture.
                var newOverlay = new TextureFromFile(this.graphicsContext, fileParameter.Value);
                this.overlayTexture2D?.Dispose();
                this.overlayTexture2D = newOverlay;
                this.UpdateComputePipeline();
            }
        }

        /// <summary>
        /// The file picker starts in a Logos folder beside the running executable: for
        /// \app\host.exe this is \app\Logos. XAlignment starts at 1, and YAlignment sets no Value
        /// or Default here.
        /// </summary>
        public static IEnumerable<IEffectParameter> Parameters()
        {
            var currentProcess = Process.GetCurrentProcess().MainModule.FileName;
            var defaultLogosFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(currentProcess), "Logos"));

            yield return new FileEffectParameter()
            {
                Name = "File",
                AllowedExtensions = "Image files (*.jpg;*.png)|*.jpg;*.png",
                DefaultFolder = defaultLogosFolder
            };

            yield return new DoubleEffectParameter
            {
                Name = "XAlignment",
                Default = 1,
                Value=1,
                MinValue = 0.0d,
                MaxValue = 1.0d
            };

            yield return new DoubleEffectParameter
            {
                Name = "YAlignment",
                MinValue = 0.0d,
                MaxValue = 1.0d
            };
        }

        public override void Dispose()
        {
            base.Dispose();

            // All three parameters are assigned together in SetParameters, so a non-null file
            // parameter means the alignment ones can be unsubscribed too.
            if (this.fileParameter != null)
            {
                this.fileParameter.PropertyChanged -= FileParameter_PropertyChanged;
                this.xalignmentParameter.PropertyChanged -= Alignment_PropertyChanged;
                this.yalignmentParameter.PropertyChanged -= Alignment_PropertyChanged;
            }

            this.overlayTexture2D?.Dispose();
            this.constantBuffer?.Dispose();
            this.computeResourceLayout?.Dispose();

            this.overlayTexture2D = null;
            this.constantBuffer = null;
            this.computeResourceLayout = null;
        }

        /// <summary>
        /// Must match the shader's constant layout byte for byte. The scale fields are never
        /// written here, so they stay 0.
        /// </summary>
        public struct ComputeData
        {
            public float cornerx;
            public float cornery;
            public uint paddingx;
            public uint paddingy;
            public float scale;
            public float scale0;
            public float scale1;
            public float scale2;
        }
    }
}
