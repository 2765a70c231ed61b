/*
 * Holds a resource set's bindings in four arrays of records, one per kind: constant buffers,
 * shader resource views, samplers and unordered access views. Each record pairs a stage index with
 * a start slot and slot count over its array of native objects. This matches the
 * start-slot-and-count form of Direct3D 11's per-stage set calls.
 */
using ShaderResourceView = SharpDX.Direct3D11.ShaderResourceView;
using UnorderedAccessView = SharpDX.Direct3D11.UnorderedAccessView;

namespace WaveEngine.DirectX11
{
    /// <summary>The per-stage binding tables that the command buffer sets in one call each.</summary>
    public partial class DX11ResourceSet
    {
        private string name;

        internal DXConstantBufferBindInfo[] CBuffersBindInfo;
        internal DXShaderResourceBindInfo[] ShaderResourcesBindInfo;
        internal DXSamplerStateBindInfo[] SamplerStateBindInfo;
        internal DXUnorderedAccessViewBindInfo[] UnorderedAccessViewsBindInfo;

        internal struct DXConstantBufferBindInfo
        {
            public int StageIndex;
            public int StartSlot;
            public int SlotCount;
            public SharpDX.Direct3D11.Buffer[] Buffers;
            /// <summary>
            /// NumConstants and Offsets line up per slot with Buffers, matching the per-buffer
            /// constant-count and first-constant arguments of Direct3D 11.1's offset
            /// constant-buffer binding.
            /// </summary>
            public int[] NumConstants;
            public int[] Offsets;
            public int[] OffsetIndex;
        }

        internal struct DXShaderResourceBindInfo
        {
            public int StageIndex;
            public int StartSlot;
            public int SlotCount;
            public ShaderResourceView[] ShaderResources;
        }

        internal struct DXSamplerStateBindInfo
        {
            public int StageIndex;
            public int StartSlot;
            public int SlotCount;
            public SharpDX.Direct3D11.SamplerState[] SamplerStates;
        }

        internal struct DXUnorderedAccessViewBindInfo
        {
            public int StageIndex;
            public int StartSlot;
            public int SlotCount;
            public UnorderedAccessView[] UnorderedAccessViews;
        }
    }
}
