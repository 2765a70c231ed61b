/*
 * A HudsonEffect with the rise map; the shader, overlay and blowout are inherited.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class RiseEffect : HudsonEffect
    {
        protected override string TextureMapPath { get; } = @"Effects\Resources\riseMap.png";

    }
}
