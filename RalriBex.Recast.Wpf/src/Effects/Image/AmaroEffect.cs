/*
 * Inherits all behaviour from HudsonEffect and swaps in its own texture map image.
 */
namespace RalriBex.Recast.Wpf.Effects.Image;

public class AmaroEffect : HudsonEffect
{
    protected override string TextureMapPath { get; } = @"Effects\Resources\amaroMap.png";
}
