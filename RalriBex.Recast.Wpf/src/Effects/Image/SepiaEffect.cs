/*
 * Sets only the Sepia shader path; everything else is inherited from the base class.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class SepiaEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Sepia.fx";
    }
}
