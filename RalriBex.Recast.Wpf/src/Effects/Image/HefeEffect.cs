/*
 * Runs the Hefe compute shader over the input frame with five lookup textures loaded from fixed
 * files, sampled through a linear-clamp sampler. Initialize loads the textures after
 * base.Initialize. CreateResourceSetDescription creates the sampler and layout and binds
 * everything in slot order. Dispose releases all of it.
 */
using System.Runtime.CompilerServices;
using WaveEngine.Common.Graphics;

namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class HefeEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Hefe.fx";

        private ResourceLayout computeResourceLayout;
        private SamplerState sampler;

        /// <summary>
        /// Loaded in Initialize and bound as texture slots 1 to 5. Nothing here reloads them.
        /// </summary>
        private TextureFromFile edgeBurn;
        private TextureFromFile hefeMap;
        private TextureFromFile hefeGradientMap;
        private TextureFromFile hefeSoftLight;
        private TextureFromFile hefeMetal;

        protected override void Initialize()
        {
            base.Initialize();

            this.edgeBurn = new TextureFromFile(graphicsContext, @"Effects\Resources\edgeBurn.png");
            this.hefeMap = new TextureFromFile(graphicsContext, @"Effects\Resources\hefeMap.png");
            this.hefeGradientMap = new TextureFromFile(graphicsContext, @"Effects\Resources\hefeGradientMap.png");
            this.hefeSoftLight = new TextureFromFile(graphicsContext, @"Effects\Resources\hefeSoftLight.png");
            this.hefeMetal = new TextureFromFile(graphicsContext, @"Effects\Resources\hefeMetal.png");
        }

        /// <summary>
        /// Each call creates a new sampler and layout. The layout order must match the returned
        /// description: input at texture 0, the five maps at 1 to 5, output at read-write 0 and the
        /// sampler at 0.
        /// </summary>
        protected override ResourceSetDescription CreateResourceSetDescription()
        {
            // Linear filtering blends neighbouring texels, and clamp addressing repeats the edge
            // texel for coordinates outside 0 to 1.
            var samplerDescription = SamplerStates.LinearClamp;
            this.sampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerDescription);

            var computeLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(2, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(3, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(4, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(5, ResourceType.TextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.RWTextureView, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute)
                );

            this.computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref computeLayoutDescription);

            return new ResourceSetDescription(
                this.computeResourceLayout,
                this.inputTexture2D,
                this.edgeBurn.Texture2D,
                this.hefeMap.Texture2D,
                this.hefeGradientMap.Texture2D,
                this.hefeSoftLight.Texture2D,
                this.hefeMetal.Texture2D,
                this.outputTexture2D,
                this.sampler);
        }

        /// <summary>
        /// The base is disposed first. The textures, layout and sampler created here are then
        /// released and nulled, so a repeated Dispose skips them.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            this.edgeBurn?.Dispose();
            this.hefeMap?.Dispose();
            this.hefeGradientMap?.Dispose();
            this.hefeSoftLight?.Dispose();
            this.hefeMetal?.Dispose();
            this.computeResourceLayout?.Dispose();
            this.sampler?.Dispose();

            this.edgeBurn = null;
            this.hefeMap = null;
            this.hefeGradientMap = null;
            this.hefeSoftLight = null;
            this.hefeMetal = null;
            this.computeResourceLayout = null;
            this.sampler = null;
        }
    }
}
