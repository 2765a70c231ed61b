using System;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;

namespace RalriBex.Recast.Wpf.AI
{
    /// <summary>Computes a person mask for each frame on the GPU.</summary>
    public interface IMaskGenerator : IDisposable
    {
        void Initialize(DX11GraphicsContext graphicsContext);

        int GetModelWidth();

        int GetModelHeight();

        Texture GetMaskTexture();

        void ComputeMask(SharpDX.Direct3D11.Texture2D input);

        Shader CreateMaskShader(DX11GraphicsContext graphicsContext);
    }

    /// <summary>Opaque handle of a model loaded by the native runner.</summary>
    public struct OnnxModel
    {
    }
}
