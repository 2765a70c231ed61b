namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// Brannan look: more contrast and exposure with a metallic tint. It needs only the shader.
    /// </summary>
    public class BrannanEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\Brannan.fx";
    }
}
