/*
 * Runs a compute shader over the input frame with a map, an overlay and a blowout texture, loaded
 * from virtual path properties that subclasses may override. Initialize loads the three textures
 * after base.Initialize. CreateResourceSetDescription creates a linear-clamp sampler and layout
 * and binds the resources in slot order. Dispose releases what this class created.
 */
using System.Runtime.CompilerServices;
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class HudsonEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Hudson.fx";
        /// <summary>
        /// RiseEffect and SierraEffect override only this path, so they keep the same shader,
        /// overlay and blowout.
        /// </summary>
        protected virtual string TextureMapPath { get; } = @"Effects\Resources\hudsonMap.png";
        protected virtual string OverlayPath { get; } = @"Effects\Resources\overlayMap.png";
        protected virtual string BlowOutPath { get; } = @"Effects\Resources\blowout.png";

        private ResourceLayout computeResourceLayout;
        private SamplerState sampler;
        private TextureFromFile textureMap;
        private TextureFromFile overlay;
        private TextureFromFile blowout;

        protected override void Initialize()
        {
            base.Initialize();

            this.textureMap = new TextureFromFile(graphicsContext, TextureMapPath);
            this.overlay = new TextureFromFile(graphicsContext, OverlayPath);
            this.blowout = new TextureFromFile(graphicsContext, BlowOutPath);
        }

        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            var samplerDescription = SamplerStates.LinearClamp;
            this.sampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerDescription);

            // The element order must match the returned description: input at texture 0, the map,
            // overlay and blowout at 1 to 3, output at read-write 0 and the sampler at 0.
            var computeLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(2, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(3, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute)
                );

            this.computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref computeLayoutDescription);

            return new ResourceSetDescription(
                this.computeResourceLayout,
                this.inputTexture2D,
                this.textureMap.Texture2D,
                this.overlay.Texture2D,
                this.blowout.Texture2D,
                this.outputTexture2D,
                this.sampler);
        }

        /// <summary>
        /// Releases and nulls the textures, layout and sampler after the base cleanup, so a second
        /// call skips them.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            this.textureMap?.Dispose();
            this.overlay?.Dispose();
            this.blowout?.Dispose();
            this.computeResourceLayout?.Dispose();
            this.sampler?.Dispose();

            this.textureMap = null;
            this.overlay = null;
            this.blowout = null;
            this.computeResourceLayout = null;
            this.sampler = null;
        }
    }
}
