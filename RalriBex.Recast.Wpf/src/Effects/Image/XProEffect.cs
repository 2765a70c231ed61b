/*
 * Gives the vignette base effect the XPro shader and map, plus the vignette map shared with other
 * vignette effects.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class XProEffect : BaseVignetteEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\XPro.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\xproMap.png";
        protected override string VignetteMapPath { get; } = @"Effects\Resources\vignetteMap.png";
    }
}
