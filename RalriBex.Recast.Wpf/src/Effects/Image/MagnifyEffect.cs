/*
 * Sets only the Magnify shader path; everything else is inherited from the base class.
 */
namespace RalriBex.Recast.Wpf.Effects.Image
{
    public class MagnifyEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Magnify.fx";
    }
}
