namespace RalriBex.Recast.Wpf.Effects.Image
{
    /// <summary>
    /// Original Game Boy: four shades of green on a coarse pixel grid. It needs only the shader.
    /// </summary>
    public class GameBoyEffect : BaseComputeShaderEffect
    {
        protected override string ShaderPath { get; } = "Effects\\Shaders\\GameBoy.fx";
    }
}
