/*
 * Supplies the Nashville shader and lookup image; the texture-map base class does all the
 * processing.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class NashvilleEffect : BaseTexturemapEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Nashville.fx";
        protected override string TextureMapPath { get; } = @"Effects\Resources\nashvilleMap.png";
    }
}
