/*
 * Gives the vignette base effect the Walden shader and map, plus the vignette map also used by
 * LomoEffect and XProEffect.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class WaldenEffect : BaseVignetteEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Walden.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\waldenMap.png";
        protected override string VignetteMapPath { get; } = @"Effects\Resources\vignetteMap.png";
    }
}
