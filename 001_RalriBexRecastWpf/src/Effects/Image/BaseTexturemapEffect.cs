using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// A compute shader effect with one lookup image: t0 frame, t1 map, u0 output, s0 linear clamp.
    /// </summary>
    public abstract class BaseTexturemapEffect : BaseComputeShaderEffect
    {
        private ResourceLayout computeResourceLayout;
        private SamplerState sampler;
        protected TextureFromFile textureMap;

        protected abstract string TextureMapPath { get; }

        protected override void Initilize()
        {
            base.Initilize();
            this.textureMap = new TextureFromFile(this.graphicsContext, this.TextureMapPath);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            this.CreateLayout(
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute));
            return new ResourceSetDescription(this.computeResourceLayout, this.inputTexture2D, this.textureMap.Texture2D, this.outputTexture2D, this.sampler);
        }

        /// <summary>Creates the layout and the linear clamp sampler once, for the given slots.</summary>
        protected (ResourceLayout Layout, SamplerState Sampler) CreateLayout(params LayoutElementDescription[] elements)
        {
            if (this.computeResourceLayout == null)
            {
                var layoutDescription = new ResourceLayoutDescription(elements);
                this.computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref layoutDescription);
                var samplerDescription = SamplerStates.LinearClamp;
                this.sampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerDescription);
            }

            return (this.computeResourceLayout, this.sampler);
        }

        public override void Dispose()
        {
            base.Dispose();
            this.textureMap?.Dispose();
            this.computeResourceLayout?.Dispose();
            this.sampler?.Dispose();
            this.textureMap = null;
            this.computeResourceLayout = null;
            this.sampler = null;
        }
    }
}
