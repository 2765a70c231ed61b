/*
 * Configures the native ONNX mask generator for a 128×128 deconvolution model and its matting
 * compute shader.
 */
namespace RalriBex.Recast.Wpf.AI
{
    public class DeconvMaskGeneratorOnnx : NativeMaskGeneratorBase
    {
		public DeconvMaskGeneratorOnnx() : base("AI\\Video\\Models\\deconv_bnoptimized_munet-10.onnx", "deconv")
        {
            this.model_width = 128;
            this.model_height = 128;
            this.shaderPath = "Effects\\Shaders\\BgMattingDeconv.fx";
        }
	}
}
