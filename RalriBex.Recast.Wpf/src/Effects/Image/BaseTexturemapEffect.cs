/*
 * Adds one lookup image, loaded from TextureMapPath once the base has made the device, and binds
 * it as t1 between the frame and the output; Dispose releases it after the base objects.
 */
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// A compute shader effect with one lookup image: t0 frame, t1 map, u0 output, s0 linear clamp.
    /// </summary>
    public abstract class BaseTexturemapEffect : BaseComputeShaderEffect
    {
        protected TextureFromFile textureMap;

        protected abstract string TextureMapPath { get; }

        protected override void Initialize()
        {
            base.Initialize();
            // The base Initialize must run first, since the texture is created on its graphics
            // context.
            this.textureMap = new TextureFromFile(this.graphicsContext, this.TextureMapPath);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            // The objects passed to the resource set must follow the layout's order: frame, map,
            // output, sampler.
            var (layout, sampler) = this.CreateLayout(
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute));
            return new ResourceSetDescription(layout, this.inputTexture2D, this.textureMap.Texture2D, this.outputTexture2D, sampler);
        }

        public override void Dispose()
        {
            base.Dispose();
            this.textureMap?.Dispose();
            this.textureMap = null;
        }
    }
}
