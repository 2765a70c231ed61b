/*
 * Uses the Walden shader and the shared vignette map with its own lomo map, so it differs from
 * WaldenEffect only in that image.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class LomoEffect : BaseVignetteEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Walden.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\lomoMap.png";
        protected override string VignetteMapPath { get; } = @"Effects\Resources\vignetteMap.png";
    }
}
