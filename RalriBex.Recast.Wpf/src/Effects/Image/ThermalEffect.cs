/*
 * Supplies the Thermal shader and lookup image; the texture-map base class does the processing.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class ThermalEffect : BaseTexturemapEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Thermal.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\thermal.png";
    }
}
