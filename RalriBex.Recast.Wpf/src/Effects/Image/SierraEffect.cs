/*
 * A HudsonEffect with the sierra map; the shader, overlay and blowout are inherited.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class SierraEffect : HudsonEffect
    {
        protected override string TextureMapPath { get; } = @"Effects\Resources\sierraMap.png";
    }
}
