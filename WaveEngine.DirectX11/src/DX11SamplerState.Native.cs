/*
 * Holds the native Direct3D 11 sampler behind a DX11SamplerState.
 */
namespace WaveEngine.DirectX11
{
    public partial class DX11SamplerState
    {
        private string name;

        public SharpDX.Direct3D11.SamplerState NativeSampler { get; private set; }
    }
}
