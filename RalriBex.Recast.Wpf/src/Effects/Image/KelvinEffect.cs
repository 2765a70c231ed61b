/*
 * Supplies the Kelvin shader and lookup image; the texture-map base class does the processing.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class KelvinEffect : BaseTexturemapEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Kelvin.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\kelvinMap.png";
    }
}
