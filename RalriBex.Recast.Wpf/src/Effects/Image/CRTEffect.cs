namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// An old CRT screen: scanlines, a slight curvature and a dark border. It needs only the shader.
    /// </summary>
    public class CRTEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\CRT.fx";
    }
}
