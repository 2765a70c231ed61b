/*
 * Pairs the Nashville shader with its own texture map image, on the shared texture-map effect
 * base.
 */
namespace RalriBex.Recast.Wpf.Effects.Image;

public class BackTo1977Effect : BaseTexturemapEffect
{
    protected override string ShaderPath { get; } = @"Effects\Shaders\Nashville.fx";
    protected override string TextureMapPath { get; } = @"Effects\Resources\1977map.png";
}
