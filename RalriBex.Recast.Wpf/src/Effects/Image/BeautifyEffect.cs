/*
 * Passes a smoothness value to the Beautify shader through a constant buffer bound in slot 0,
 * ahead of the frame, the output and the sampler. The user's parameter updates a CPU copy of the
 * data, and each frame uploads that copy before the dispatch, so a change shows on the next frame.
 * SetParameters may run before or after the first SetFormat, because Initialize falls back to the
 * default when no parameter is set yet.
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
    /// <summary>
    /// Soft skin: blends each pixel with an edge-preserving blur of its neighbourhood, by the
    /// smoothness the user picks.
    /// </summary>
    public class BeautifyEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Beautify.fx";

        private Buffer constantBuffer;
        private ComputeData computeData;
        private DoubleEffectParameter smoothness;

        protected override void Initialize()
        {
            base.Initialize();
            // 0.5 matches the parameter's default, so the first frames look the same whether or
            // not SetParameters has run.
            this.computeData.smoothness = (float)(this.smoothness?.Value ?? 0.5);
            // The size comes from ComputeData, which is 16 bytes with its padding.
            var constantBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<ComputeData>(), BufferFlags.ConstantBuffer, ResourceUsage.Default);
            this.constantBuffer = this.graphicsContext.Factory.CreateBuffer(ref this.computeData, ref constantBufferDescription);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            var (layout, sampler) = this.CreateLayout(
                new LayoutElementDescription(0, ResourceType.ConstantBuffer, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute));
            // The resources follow the layout's order: buffer, frame, output, sampler.
            return new ResourceSetDescription(layout, this.constantBuffer, this.inputTexture2D, this.outputTexture2D, sampler);
        }

        protected override void ProcessingFrame(CommandBuffer commandBuffer)
        {
            commandBuffer.UpdateBufferData(this.constantBuffer, ref this.computeData);
        }

        public override void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            this.smoothness = (DoubleEffectParameter)parameters.ElementAt(0);
            this.smoothness.PropertyChanged += this.Smoothness_PropertyChanged;
        }

        private void Smoothness_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes, such as the name, leave the shader data alone.
            if (e.PropertyName == nameof(DoubleEffectParameter.Value))
            {
                this.computeData.smoothness = (float)this.smoothness.Value;
            }
        }

        public static IEnumerable<IEffectParameter> Parameters()
        {
            yield return new DoubleEffectParameter
            {
                Name = "Smoothness",
                Value = 0.5d,
                Default = 0.5d,
                MinValue = 0.0d,
                MaxValue = 1.0d,
                Step = 0.05d,
            };
        }

        public override void Dispose()
        {
            base.Dispose();
            // The null check covers an effect disposed before SetParameters ran.
            if (this.smoothness != null)
            {
                this.smoothness.PropertyChanged -= this.Smoothness_PropertyChanged;
            }

            this.constantBuffer?.Dispose();
            this.constantBuffer = null;
        }

        /// <summary>
        /// The three pads bring the struct to 16 bytes, since Direct3D constant buffer sizes are
        /// multiples of 16 bytes.
        /// </summary>
        public struct ComputeData
        {
            public float smoothness;
            public float pad0;
            public float pad1;
            public float pad2;
        }
    }
}
