namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// Retro videogame: each pixel takes the nearest colour of the C64 palette. It needs only the shader.
    /// </summary>
    public class C64Effect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\C64.fx";
    }
}
