namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// Edge detection: a Sobel filter over the luminance. It needs only the shader.
    /// </summary>
    public class EdgeEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Edge.fx";
    }
}
