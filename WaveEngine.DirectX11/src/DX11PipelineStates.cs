/*
 * Wraps the Direct3D 11 objects of a compute pipeline and a graphics pipeline and binds them on a
 * device context. Each Apply receives the pipeline bound before it. The compute one skips setting
 * its shader when the previous pipeline holds the same shader object. The graphics one sets all
 * seven of its states every time, whatever previous is.
 */
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;

namespace WaveEngine.DirectX11
{
    /// <summary>A compute pipeline: the compute shader that dispatches run.</summary>
    public class DX11ComputePipelineState : ComputePipelineState
    {
        public DX11ComputePipelineState(ref ComputePipelineDescription description)
            : base(ref description)
        {
            // The cast throws InvalidCastException when the description holds a non-null shader of
            // a type other than DX11Shader.
            this.ComputeShader = (DX11Shader)description.shaderDescription.ComputeShader;
        }

        public DX11Shader ComputeShader { get; }

        public void Apply(DeviceContext context, DX11ComputePipelineState previous)
        {
            // With previous null the left side is null, so the shader is set whenever this
            // pipeline has one.
            if (previous?.ComputeShader != this.ComputeShader)
            {
                context.ComputeShader.Set(this.ComputeShader.NativeComputeShader);
            }
        }
    }

    /// <summary>A graphics pipeline: shaders, input layout and the fixed-function states.</summary>
    public class DX11GraphicsPipelineState : GraphicsPipelineState
    {
        public int[] VertexStrides;
        public VertexShader VertexShader;
        public PixelShader PixelShader;
        public InputLayout InputLayout;
        public PrimitiveTopology PrimitiveTopology;
        public RasterizerState RasterizerState;
        public BlendState BlendState;
        public DepthStencilState DepthStencilState;

        public void Apply(DeviceContext context, DX11GraphicsPipelineState previous)
        {
            context.InputAssembler.InputLayout = this.InputLayout;
            context.InputAssembler.PrimitiveTopology = this.PrimitiveTopology;
            context.VertexShader.Set(this.VertexShader);
            context.PixelShader.Set(this.PixelShader);
            context.Rasterizer.State = this.RasterizerState;
            context.OutputMerger.SetBlendState(this.BlendState);
            context.OutputMerger.SetDepthStencilState(this.DepthStencilState);
        }
    }
}
