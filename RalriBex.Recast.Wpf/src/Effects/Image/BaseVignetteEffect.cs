/*
 * Extends the lookup-image effect with a second image from VignetteMapPath, bound as t2. The image
 * loads after the map, once the device exists, and is released after the base objects.
 */
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// A lookup-image effect with a vignette image too: t0 frame, t1 map, t2 vignette, u0 output,
    /// s0 linear clamp.
    /// </summary>
    public abstract class BaseVignetteEffect : BaseTexturemapEffect
    {
        private TextureFromFile vignetteMap;

        protected abstract string VignetteMapPath { get; }

        protected override void Initialize()
        {
            base.Initialize();
            // base.Initialize creates the device and the map, so this load must come after it.
            this.vignetteMap = new TextureFromFile(this.graphicsContext, this.VignetteMapPath);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            // This layout replaces the parent's, so it lists t0 and t1 again; the resources follow
            // the same order: frame, map, vignette, output, sampler.
            var (layout, sampler) = this.CreateLayout(
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(2, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute));
            return new ResourceSetDescription(layout, this.inputTexture2D, this.textureMap.Texture2D, this.vignetteMap.Texture2D, this.outputTexture2D, sampler);
        }

        public override void Dispose()
        {
            base.Dispose();
            this.vignetteMap?.Dispose();
            this.vignetteMap = null;
        }
    }
}
