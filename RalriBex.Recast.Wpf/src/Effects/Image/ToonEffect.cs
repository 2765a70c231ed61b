/*
 * Sets only the Toon shader path; everything else is inherited from the base class.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class ToonEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Toon.fx";
    }
}
