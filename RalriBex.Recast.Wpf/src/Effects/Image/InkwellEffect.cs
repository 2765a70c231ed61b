/*
 * Supplies the Inkwell shader and lookup image; the texture-map base class does all the
 * processing.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class InkwellEffect : BaseTexturemapEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Inkwell.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\inkwellMap.png";
    }
}
