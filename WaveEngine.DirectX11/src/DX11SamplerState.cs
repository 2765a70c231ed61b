/*
 * Creates a Direct3D 11 sampler from a platform-neutral sampler description. The constructor
 * converts each field to its native form, overrides the level-of-detail range on 9_x feature
 * levels, and only then creates the native sampler, which the resource set binds and Dispose
 * releases.
 */
using WaveEngine.Common.Graphics;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SamplerState = WaveEngine.Common.Graphics.SamplerState;
using SamplerStateDescription = WaveEngine.Common.Graphics.SamplerStateDescription;

namespace WaveEngine.DirectX11
{
    public partial class DX11SamplerState : SamplerState
    {
        /// <summary>
        /// The setter also writes the native sampler's debug name, so it needs the native sampler,
        /// which exists only once the constructor has finished.
        /// </summary>
        public override string Name
        {
            get => this.name;
            set
            {
                this.name = value;
                this.NativeSampler.DebugName = value;
            }
        }

        /// <summary>
        /// Returns a zero pointer while there is no native sampler.
        /// </summary>
        public override nint NativePointer => this.NativeSampler?.NativePointer ?? System.IntPtr.Zero;

        public DX11SamplerState(GraphicsContext context, ref SamplerStateDescription description)
            : base(context, ref description)
        {
            var samplerDescription = new SharpDX.Direct3D11.SamplerStateDescription();
            // A comparison function other than Never selects the comparison form of the filter.
            samplerDescription.Filter = description.Filter.ToDirectX(description.ComparisonFunc != ComparisonFunction.Never);
            samplerDescription.AddressU = description.AddressU.ToDirectX();
            samplerDescription.AddressV = description.AddressV.ToDirectX();
            samplerDescription.AddressW = description.AddressW.ToDirectX();
            samplerDescription.MipLodBias = description.MipLODBias;
            samplerDescription.MaximumAnisotropy = (int)description.MaxAnisotropy;
            samplerDescription.ComparisonFunction = description.ComparisonFunc.ToDirectX();

            samplerDescription.BorderColor = description.BorderColor.ToDirectX();

            // See: https://docs.microsoft.com/es-es/windows/win32/direct3d10/d3d10-graphics-programming-guide-resources-create-sampler-state
            samplerDescription.MinimumLod = description.MinLOD;
            samplerDescription.MaximumLod = description.MaxLOD;

            // On 9_1, 9_2 and 9_3 devices the requested LOD range is replaced by 0 through
            // float.MaxValue.
            switch ((this.Context as DX11GraphicsContext).DXDevice.FeatureLevel)
            {
                case FeatureLevel.Level_9_1:
                case FeatureLevel.Level_9_2:
                case FeatureLevel.Level_9_3:
                    samplerDescription.MinimumLod = 0;
                    samplerDescription.MaximumLod = float.MaxValue;
                    break;
            }

            var dx11Device = (context as DX11GraphicsContext).DXDevice;
            // The native sampler is created last, after every field of its description has been
            // set.
            this.NativeSampler = new SharpDX.Direct3D11.SamplerState(dx11Device, samplerDescription);
        }

        /// <summary>
        /// Releases the native sampler; it is skipped when none was created.
        /// </summary>
        public override void Dispose()
        {
            this.NativeSampler?.Dispose();
        }
    }
}
