/*
 * Gives the vignette base effect the Valencia shader, its own map and its own gradient in place of
 * the shared vignette map.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class ValenciaEffect : BaseVignetteEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Valencia.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\valenciaMap.png";
        protected override string VignetteMapPath { get; } = @"Effects\Resources\valenciaGradientMap.png";
    }
}
