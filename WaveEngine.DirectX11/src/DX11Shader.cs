using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;

namespace WaveEngine.DirectX11
{
    /// <summary>A compiled compute shader on the device.</summary>
    public class DX11Shader : Shader
    {
        public ComputeShader NativeComputeShader { get; private set; }

        public DX11Shader(DX11GraphicsContext context, ref ShaderDescription description)
            : base(ref description)
        {
            this.NativeComputeShader = new ComputeShader(context.DXDevice, description.ShaderBytes);
        }

        public override void Dispose()
        {
            this.NativeComputeShader?.Dispose();
            this.NativeComputeShader = null;
        }
    }

    /// <summary>The slots a resource set binds; Direct3D 11 needs no native object for it.</summary>
    public class DX11ResourceLayout : ResourceLayout
    {
        public DX11ResourceLayout(ref ResourceLayoutDescription description)
            : base(ref description)
        {
        }
    }
}
