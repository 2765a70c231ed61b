/*
 * Sets only the Pixelate shader path; everything else is inherited from the base class.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class PixelateEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Pixelate.fx";

    }
}
