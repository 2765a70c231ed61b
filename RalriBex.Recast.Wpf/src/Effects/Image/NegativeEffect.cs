/*
 * Sets only the Negative shader path; everything else is inherited from the base class.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class NegativeEffect: BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Negative.fx";
    }
}
