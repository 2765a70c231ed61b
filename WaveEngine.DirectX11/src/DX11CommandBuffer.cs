/*
 * Records graphics and compute commands on a private deferred Direct3D 11 device context and turns
 * them into a native command list for a command queue to replay. Begin releases any earlier list.
 * The Set, Draw, Dispatch, copy and render-pass methods issue their calls straight to that
 * context, EndInternal closes them into NativeCommandList, and Commit hands the buffer to the
 * queue; Execute replays the list on a given context. Pipeline state, viewports, scissors and the
 * bound frame buffer are cached by reference so that repeated settings are skipped, and Reset
 * drops those caches. Resource sets are bound per shader stage through four static delegate
 * tables, and the shader-resource slots used per stage are counted so UnsetResourceSet can clear
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using WaveEngine.Mathematics;

namespace WaveEngine.DirectX11
{
    /// <summary>
    /// A recording of commands issued on a DeviceContext.
    /// </summary>
    public class DX11CommandBuffer : CommandBuffer
    {
        /// <summary>
        /// Key answered by GetNativePointer with the device context's native pointer; it is also
        /// appended to AvailablePointerKeys.
        /// </summary>
        private const string DeviceContextPointerKey = "DeviceContext";
        /// <summary>
        /// Set only by Dispose(true), after which further Dispose calls do nothing.
        /// </summary>
        private bool disposed;
        private string name;
        private DX11GraphicsContext context;
        /// <summary>
        /// Receives this buffer in Commit.
        /// </summary>
        private DX11CommandQueue commandQueue;

        /// <summary>
        /// Filled by EndInternal and disposed by Begin, Reset and Dispose; Execute replays it, so
        /// it must be non-null between End and that replay.
        /// </summary>
        public SharpDX.Direct3D11.CommandList NativeCommandList;

        /// <summary>
        /// Created once in the constructor and used for every recorded call; FinishCommandList
        /// turns its recorded calls into NativeCommandList. Null after Dispose.
        /// </summary>
        private DeviceContext1 DXDeviceContext;

        /// <summary>
        /// Last arrays given to SetViewports and SetScissorRectangles, compared by reference so
        /// repeated calls are skipped; Reset clears both.
        /// </summary>
        private Viewport[] viewports;
        private Rectangle[] scissors;

        private Common.Graphics.Buffer[] vertexBuffers;

        private int[] offsets;
        private int[] vertexOffsets;

        /// <summary>
        /// Scratch colour, overwritten for each render target cleared in BeginRenderPassInternal.
        /// </summary>
        private SharpDX.Mathematics.Interop.RawColor4 clearColor;

        /// <summary>
        /// Frame buffer whose views are bound on the device context. It is kept after
        /// EndRenderPassInternal, so a later pass on the same frame buffer skips rebinding, and it
        /// is cleared by Reset.
        /// </summary>
        private FrameBuffer activeFrameBuffer;

        /// <summary>
        /// Holds either a graphics or a compute pipeline. The pipeline setters apply a new one only
        /// when it differs, and SetVertexBuffer reads vertex strides from it.
        /// </summary>
        private PipelineState currentPipelineState;

        private readonly SharpDX.Direct3D11.Buffer[] auxBufferArray;

        /// <summary>
        /// Size in bytes of one shader constant; byte offsets are divided by it, so 256 bytes
        /// become 16 constants.
        /// </summary>
        private const int BytesPerConstant = 16;
        /// <summary>
        /// Its entries stay null. UnsetResourceSet passes its leading entries to clear bound shader
        /// resources, so the count cleared per stage must not exceed its 64 entries.
        /// </summary>
        private static readonly ShaderResourceView[] nullShaderResourcesArray = new ShaderResourceView[64];

        /// <summary>
        /// Delegate shapes for the per-stage tables below, which are indexed by a bind info's
        /// StageIndex.
        /// </summary>
        private delegate void SetConstantBuffers(
            DeviceContext1 dXDeviceContext,
            int startSlot,
            int numBuffers,
            SharpDX.Direct3D11.Buffer[] constantBuffers,
            int[] firstConstantRef,
            int[] numConstantsRef);

        private delegate void SetConstantBuffer(
            DeviceContext1 dXDeviceContext,
            int startSlot,
            SharpDX.Direct3D11.Buffer constantBuffer);

        private delegate void SetSamplerState(
            DeviceContext1 dXDeviceContext,
            int startSlot,
            int numSamplers,
            SharpDX.Direct3D11.SamplerState[] samplerStates);

        private delegate void SetShaderResource(
            DeviceContext1 dXDeviceContext,
            int startSlot,
            int numResources,
            ShaderResourceView[] shaderResources);

        /// <summary>
        /// Uses the offset-aware setters, whose last two arrays give each buffer's first constant
        /// and its constant count, both in 16-byte constants. All four tables must keep the same
        /// stage order, because one StageIndex selects an entry in each of them.
        /// </summary>
        private static readonly SetConstantBuffers[] SetConstantBuffersByStageIndex = new SetConstantBuffers[] // Order: Vertex, Hull, Domain, Geometry, Fragment, Compute
        {
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.VSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.HSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.DSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.GSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.PSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
                (dXDeviceContext, startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef) => dXDeviceContext.CSSetConstantBuffers1(startSlot, numBuffers, constantBuffers, firstConstantRef, numConstantRef),
        };

        /// <summary>
        /// Binds one buffer to one slot; BindConstantBuffers uses it with null to clear a slot
        /// before a rebinding with offsets.
        /// </summary>
        private static readonly SetConstantBuffer[] SetConstantBufferByStageIndex = new SetConstantBuffer[] // Order: Vertex, Hull, Domain, Geometry, Fragment, Compute
        {
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.VertexShader.SetConstantBuffer(startSlot, constantBuffer),
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.HullShader.SetConstantBuffer(startSlot, constantBuffer),
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.DomainShader.SetConstantBuffer(startSlot, constantBuffer),
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.GeometryShader.SetConstantBuffer(startSlot, constantBuffer),
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.PixelShader.SetConstantBuffer(startSlot, constantBuffer),
                (dXDeviceContext, startSlot, constantBuffer) => dXDeviceContext.ComputeShader.SetConstantBuffer(startSlot, constantBuffer),
        };

        /// <summary>
        /// Also used with the all-null array by UnsetResourceSet to clear slots.
        /// </summary>
        private static readonly SetShaderResource[] SetShaderResourceByStageIndex = new SetShaderResource[] // Order: Vertex, Hull, Domain, Geometry, Fragment, Compute
        {
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.VertexShader.SetShaderResources(startSlot, numBuffers, shaderResources),
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.HullShader.SetShaderResources(startSlot, numBuffers, shaderResources),
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.DomainShader.SetShaderResources(startSlot, numBuffers, shaderResources),
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.GeometryShader.SetShaderResources(startSlot, numBuffers, shaderResources),
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.PixelShader.SetShaderResources(startSlot, numBuffers, shaderResources),
                (dXDeviceContext, startSlot, numBuffers, shaderResources) => dXDeviceContext.ComputeShader.SetShaderResources(startSlot, numBuffers, shaderResources),
        };

        /// <summary>
        /// Sampler states are bound per stage from this table and are never cleared by
        /// UnsetResourceSet.
        /// </summary>
        private static readonly SetSamplerState[] SetSamplersByStageIndex = new SetSamplerState[] // Order: Vertex, Hull, Domain, Geometry, Fragment, Compute
        {
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.VertexShader.SetSamplers(startSlot, numResources, samplerStates),
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.HullShader.SetSamplers(startSlot, numResources, samplerStates),
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.DomainShader.SetSamplers(startSlot, numResources, samplerStates),
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.GeometryShader.SetSamplers(startSlot, numResources, samplerStates),
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.PixelShader.SetSamplers(startSlot, numResources, samplerStates),
                (dXDeviceContext, startSlot, numResources, samplerStates) => dXDeviceContext.ComputeShader.SetSamplers(startSlot, numResources, samplerStates),
        };

        protected override GraphicsContext GraphicsContext => this.context;

        /// <inheritdoc/>
        public override string Name
        {
            get => this.name;
            set => this.name = value;
        }

        /// <summary>
        /// One entry per stage in table order; each holds one past the highest shader-resource slot
        /// bound since the last UnsetResourceSet. For example, StartSlot 2 with SlotCount 3 stores
        /// 5.
        /// </summary>
        internal int[] SlotBoundsPerStage;

        /// <summary>
        /// Returns IntPtr.Zero once Dispose has released the device context.
        /// </summary>
        public IntPtr NativeContextPointer => this.DXDeviceContext != null ? this.DXDeviceContext.NativePointer : IntPtr.Zero;

        /// <inheritdoc />
        public override IEnumerable<string> AvailablePointerKeys => base.AvailablePointerKeys.Concat(
            new string[]
            {
                DeviceContextPointerKey,
            });

        /// <summary>
        /// Initializes a new instance of the <see cref="DX11CommandBuffer"/> class.
        /// </summary>
        /// <param name="graphicsContext">The graphics device.</param>
        public DX11CommandBuffer(DX11GraphicsContext graphicsContext, DX11CommandQueue queue)
        {
            this.context = graphicsContext;
            this.commandQueue = queue;
            this.auxBufferArray = new SharpDX.Direct3D11.Buffer[1];
            // Each command buffer creates its own deferred context on the device; the calls
            // recorded on it are not run until the list built from them is executed.
            this.DXDeviceContext = new DeviceContext1(graphicsContext.DXDevice1);
            // Six counters, one per stage, in the order of the static tables.
            this.SlotBoundsPerStage = new int[6];
        }

        /// <inheritdoc/>
        public override void Begin()
        {
            // Validation only reports the error; recording still starts. EndInternal and Commit
            // behave the same way.
            if (this.State == CommandBufferState.Begin)
            {
                this.GraphicsContext.ValidationLayer?.Notify("DX11", "Begin cannot be called again until End has been successfully called", ValidationLayer.Severity.Error);
            }

            // A list left from an earlier recording is released so the next EndInternal can
            // replace it.
            if (this.NativeCommandList != null)
            {
                this.NativeCommandList.Dispose();
                this.NativeCommandList = null;
            }

            this.State = CommandBufferState.Begin;
        }

        /// <inheritdoc/>
        protected override void EndInternal()
        {
            if (this.State == CommandBufferState.Initial)
            {
                this.GraphicsContext.ValidationLayer?.Notify("DX11", "End was called, but Begin has not yet been called. You mush call Begin successfully before you can call End.", ValidationLayer.Severity.Error);
            }

            // Passing false means the deferred context keeps none of its state once the list is
            // closed, so the next recording starts from default device-side state.
            this.NativeCommandList = this.DXDeviceContext.FinishCommandList(false);
            this.State = CommandBufferState.End;
        }

        /// <inheritdoc/>
        public override void Reset()
        {
            // Clearing the cached pipeline, viewports, scissors and frame buffer makes the next
            // Set or BeginRenderPass call reach the device context instead of being skipped as
            // unchanged.
            this.State = CommandBufferState.Initial;
            this.NativeCommandList?.Dispose();
            this.NativeCommandList = null;
            this.currentPipelineState = null;
            this.vertexBuffers = null;
            this.scissors = null;
            this.viewports = null;
            this.activeFrameBuffer = null;
        }

        internal void Execute(SharpDX.Direct3D11.DeviceContext context)
        {
            // Passing false means the target context's earlier state is not restored after the
            // list runs. NativeCommandList must already have been produced by EndInternal.
            context.ExecuteCommandList(this.NativeCommandList, false);
        }

        /// <inheritdoc/>
        public override void Commit()
        {
            // These checks only notify; the buffer is still handed to the queue and marked
            // Committed.
            if (this.State == CommandBufferState.Committed)
            {
                this.GraphicsContext.ValidationLayer?.Notify("DX11", "This commandbuffer was already committed.", ValidationLayer.Severity.Error);
            }

            if (this.State != CommandBufferState.End)
            {
                this.GraphicsContext.ValidationLayer?.Notify("DX11", "You mush record some command before to execute a commandbuffer. Call begin...end methods before to commit.", ValidationLayer.Severity.Error);
            }

            this.commandQueue.CommitCommandBuffer(this);
            this.State = CommandBufferState.Committed;
        }

        protected override void SetGraphicsPipelineStateInternal(GraphicsPipelineState pipeline)
        {
            // The pipeline must be a DX11GraphicsPipelineState for Apply to be reached on a real
            // object.
            DX11GraphicsPipelineState dX11GraphicsPipelineState = pipeline as DX11GraphicsPipelineState;

            // Apply runs only when the cached state is not this same graphics pipeline. The
            // previous state is passed to it, or null when the previous one was a compute pipeline
            // or none was set.
            if (!(this.currentPipelineState is DX11GraphicsPipelineState currentDX11PipelineState)
                || currentDX11PipelineState != dX11GraphicsPipelineState)
            {
                dX11GraphicsPipelineState.Apply(this.DXDeviceContext, this.currentPipelineState as DX11GraphicsPipelineState);
                this.currentPipelineState = dX11GraphicsPipelineState;
            }
        }

        protected override void SetComputePipelineStateInternal(ComputePipelineState pipeline)
        {
            DX11ComputePipelineState dX11ComputePipelineState = pipeline as DX11ComputePipelineState;

            // Follows the graphics rule: the pipeline is applied only when it differs, with the
            // previous compute state or null passed to Apply.
            if (!(this.currentPipelineState is DX11ComputePipelineState currentDX11PipelineState)
                || currentDX11PipelineState != dX11ComputePipelineState)
            {
                dX11ComputePipelineState.Apply(this.DXDeviceContext, this.currentPipelineState as DX11ComputePipelineState);
                this.currentPipelineState = dX11ComputePipelineState;
            }
        }

        /// <inheritdoc/>
        public override void SetResourceSet(ResourceSet resourceSet, uint index, uint[] offsets)
        {
            DX11ResourceSet rs = resourceSet as DX11ResourceSet;

            // Binds constant buffers, then shader resources, samplers and unordered access views;
            // only the constant buffers use the offsets argument.
            this.BindConstantBuffers(this.DXDeviceContext, rs, offsets);
            this.BindShaderResources(this.DXDeviceContext, rs);
            this.BindSamplerStates(this.DXDeviceContext, rs);
            this.BindUnorderedAccessViews(this.DXDeviceContext, rs);
        }

        public override void UnsetResourceSet()
        {
            // Touches only stages whose counter is nonzero. Each such stage gets null views in
            // slots 0 up to its counter, then the counter returns to zero; samplers, constant
            // buffers and unordered access views stay bound.
            for (int stage = 0; stage < 6; ++stage)
            {
                ref int slotBound = ref this.SlotBoundsPerStage[stage];
                if (slotBound != 0)
                {
                    DX11CommandBuffer.SetShaderResourceByStageIndex[stage](this.DXDeviceContext, 0, slotBound, DX11CommandBuffer.nullShaderResourcesArray);
                    slotBound = 0;
                }
            }
        }

        /// <inheritdoc/>
        public override void SetVertexBuffer(uint slot, Common.Graphics.Buffer buffer, uint offset)
        {
            var nativeBuffer = (buffer as DX11Buffer).NativeBuffer;
            // Stride comes from the current graphics pipeline's VertexStrides for this slot, so a
            // graphics pipeline must be set before any vertex buffer.
            var stride = (this.currentPipelineState as DX11GraphicsPipelineState).VertexStrides[slot];

            // Binds one buffer at the given slot; offset is in bytes from the buffer's start.
            this.DXDeviceContext.InputAssembler.SetVertexBuffers((int)slot, new VertexBufferBinding(nativeBuffer, stride, (int)offset));
        }

        /// <inheritdoc/>
        public override void SetIndexBuffer(Common.Graphics.Buffer buffer, IndexFormat format = IndexFormat.UInt16, uint offset = 0)
        {
            var idxBuffer = buffer as DX11Buffer;

            // The format is converted with ToDirectX; offset is the byte offset of the first
            // index.
            this.DXDeviceContext.InputAssembler.SetIndexBuffer(idxBuffer.NativeBuffer, format.ToDirectX(), (int)offset);
        }

        /// <inheritdoc/>
        public override void SetScissorRectangles(Rectangle[] rectangles)
        {
            // Compared by reference, so editing the same array and passing it again changes
            // nothing on the device; pass a new array to update the scissors.
            if (this.scissors != rectangles)
            {
                this.scissors = rectangles;
                // A single rectangle goes through the one-rectangle setter as left, top, right,
                // bottom. Any other count, including zero, is copied into a new RawRectangle array
                // of the same length.
                if (rectangles.Length == 1)
                {
                    Rectangle scissor = rectangles[0];
                    this.DXDeviceContext.Rasterizer.SetScissorRectangle(scissor.Left, scissor.Top, scissor.Right, scissor.Bottom);
                }
                else
                {
                    var dxScissors = new SharpDX.Mathematics.Interop.RawRectangle[rectangles.Length];
                    for (int i = 0; i < rectangles.Length; ++i)
                    {
                        Rectangle rect = rectangles[i];
                        dxScissors[i] = new SharpDX.Mathematics.Interop.RawRectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);
                    }

                    this.DXDeviceContext.Rasterizer.SetScissorRectangles(dxScissors);
                }
            }
        }

        /// <inheritdoc/>
        public override unsafe void SetViewports(Viewport[] viewports)
        {
            // Same reference check as for scissors.
            if (this.viewports != viewports)
            {
                this.viewports = viewports;

                // The pinned array is handed over as RawViewportF pointers without copying. This
                // holds only while Viewport has the same field layout as RawViewportF.
                fixed (Viewport* pViewports = viewports)
                {
                    this.DXDeviceContext.Rasterizer.SetViewports((SharpDX.Mathematics.Interop.RawViewportF*)pViewports, viewports.Length);
                }
            }
        }

        /// <inheritdoc/>
        protected override void UpdateBufferDataInternal(Common.Graphics.Buffer buffer, IntPtr source, uint sourceSizeInBytes, uint destinationOffsetInBytes = 0)
        {
            (buffer as DX11Buffer).SetData(this.DXDeviceContext, source, sourceSizeInBytes, destinationOffsetInBytes);
        }

        /// <inheritdoc/>
        protected override void CopyBufferDataToInternal(Common.Graphics.Buffer buffer, Common.Graphics.Buffer destination, uint sizeInBytes, uint sourceOffset = 0, uint destinationOffset = 0)
        {
            (buffer as DX11Buffer).CopyTo(this.DXDeviceContext, destination, sizeInBytes, sourceOffset, destinationOffset);
        }

        /// <summary>
        /// The source must be a DX11Texture; the copy is recorded on the deferred context like
        /// every other call.
        /// </summary>
        protected override void CopyTextureDataToInternal(Texture source, uint sourceX, uint sourceY, uint sourceZ, uint sourceMipLevel, uint sourceBasedArrayLayer, Texture destination, uint destinationX, uint destinationY, uint destinationZ, uint destinationMipLevel, uint destinationBasedArrayLayer, uint width, uint height, uint depth, uint layerCount)
        {
            (source as DX11Texture).CopyTo(this.DXDeviceContext, sourceX, sourceY, sourceZ, sourceMipLevel, sourceBasedArrayLayer, destination, destinationX, destinationY, destinationZ, destinationMipLevel, destinationBasedArrayLayer, width, height, depth, layerCount);
        }

        /// <inheritdoc/>
        public override void Dispatch(
            uint threadGroupCountX,
            uint threadGroupCountY,
            uint threadGroupCountZ)
        {
            // Counts are cast from uint to int, so values above int.MaxValue turn negative; the
            // Draw methods use the same casts.
            this.DXDeviceContext.Dispatch((int)threadGroupCountX, (int)threadGroupCountY, (int)threadGroupCountZ);
        }

        /// <inheritdoc/>
        public override void DispatchIndirect(Common.Graphics.Buffer argBuffer, uint offset)
        {
            var buffer = (argBuffer as DX11Buffer).NativeBuffer;

            // offset is the byte position of the dispatch arguments inside argBuffer.
            this.DXDeviceContext.DispatchIndirect(buffer, (int)offset);
        }

        /// <inheritdoc/>
        public override void Draw(uint vertexCount, uint startVertexLocation = 0)
        {
            this.DXDeviceContext.Draw((int)vertexCount, (int)startVertexLocation);
        }

        /// <inheritdoc/>
        public override void DrawIndexed(uint indexCount, uint startIndexLocation = 0, uint baseVertexLocation = 0)
        {
            this.DXDeviceContext.DrawIndexed((int)indexCount, (int)startIndexLocation, (int)baseVertexLocation);
        }

        /// <inheritdoc/>
        public override void DrawIndexedInstanced(
            uint indexCountPerInstance,
            uint instanceCount,
            uint startIndexLocation = 0,
            uint baseVertexLocation = 0,
            uint startInstanceLocation = 0)
        {
            this.DXDeviceContext.DrawIndexedInstanced((int)indexCountPerInstance, (int)instanceCount, (int)startIndexLocation, (int)baseVertexLocation, (int)startInstanceLocation);
        }

        public override void DrawIndexedInstancedIndirect(Common.Graphics.Buffer argBuffer, uint offset, uint drawCount, uint stride)
        {
            // A buffer without the IndirectBuffer flag is reported but still used.
            if ((argBuffer.Description.Flags & BufferFlags.IndirectBuffer) == 0)
            {
                this.GraphicsContext.ValidationLayer?.Notify("DX11", "DrawIndexedInstancedIndirect must be an argBuffer with IndirectBuffer flag", ValidationLayer.Severity.Error);
            }

            var buffer = (argBuffer as DX11Buffer).NativeBuffer;
            int offsetIndirect = (int)offset;

            // Records one indirect draw per count, each reading its arguments stride bytes after
            // the last. For example, offset 0, stride 20 and drawCount 3 read at 0, 20 and 40. A
            // drawCount of zero records nothing.
            for (int i = 0; i < drawCount; ++i)
            {
                this.DXDeviceContext.DrawIndexedInstancedIndirect(buffer, offsetIndirect);
                offsetIndirect += (int)stride;
            }
        }

        /// <inheritdoc/>
        public override void DrawInstanced(
            uint vertexCountPerInstance,
            uint instanceCount,
            uint startVertexLocation = 0,
            uint startInstanceLocation = 0)
        {
            this.DXDeviceContext.DrawInstanced((int)vertexCountPerInstance, (int)instanceCount, (int)startVertexLocation, (int)startInstanceLocation);
        }

        /// <inheritdoc/>
        public override void DrawInstancedIndirect(Common.Graphics.Buffer argBuffer, uint offset, uint drawCount, uint stride)
        {
            // Uses the same per-draw loop and stride stepping as DrawIndexedInstancedIndirect.
            var buffer = (argBuffer as DX11Buffer).NativeBuffer;
            int offsetIndirect = (int)offset;

            for (int i = 0; i < drawCount; ++i)
            {
                this.DXDeviceContext.DrawInstancedIndirect(buffer, offsetIndirect);
                offsetIndirect += (int)stride;
            }
        }

        /// <inheritdoc/>
        protected override unsafe void BeginRenderPassInternal(ref RenderPassDescription description)
        {
            FrameBuffer frameBuffer = description.FrameBuffer;
            DX11FrameBuffer dxFrameBuffer = frameBuffer as DX11FrameBuffer;

            // Render targets are rebound only when a different frame buffer object arrives.
            if (frameBuffer != this.activeFrameBuffer)
            {
                // The depth view and all colour views are set together in one call.
                this.DXDeviceContext.OutputMerger.SetRenderTargets(dxFrameBuffer.DepthTargetview, dxFrameBuffer.ColorTargetViews);

                this.activeFrameBuffer = frameBuffer;
            }

            var clearVal = description.ClearValue;
            // Colour target i is cleared with ColorValues[i], so ColorValues needs at least as
            // many entries as there are colour targets. X, Y, Z and W map to red, green, blue and
            // alpha.
            if ((clearVal.Flags & ClearTarget.Color) == ClearTarget.Color)
            {
                for (uint i = 0; i < frameBuffer.ColorTargets.Length; i++)
                {
                    var clearColor = clearVal.ColorValues[i];
                    var targetView = dxFrameBuffer.ColorTargetViews[i];

                    this.clearColor.R = clearColor.X;
                    this.clearColor.G = clearColor.Y;
                    this.clearColor.B = clearColor.Z;
                    this.clearColor.A = clearColor.W;

                    this.DXDeviceContext.ClearRenderTargetView(targetView, this.clearColor);
                }
            }

            // Depth and stencil flags are merged so one call clears either or both, using
            // clearVal.Depth and clearVal.Stencil as the values.
            if ((clearVal.Flags & ClearTarget.Depth) == ClearTarget.Depth || (clearVal.Flags & ClearTarget.Stencil) == ClearTarget.Stencil)
            {
                DepthStencilClearFlags flags = 0;
                if ((clearVal.Flags & ClearTarget.Depth) == ClearTarget.Depth)
                {
                    flags |= DepthStencilClearFlags.Depth;
                }

                if ((clearVal.Flags & ClearTarget.Stencil) == ClearTarget.Stencil)
                {
                    flags |= DepthStencilClearFlags.Stencil;
                }

                this.DXDeviceContext.ClearDepthStencilView(dxFrameBuffer.DepthTargetview, flags, clearVal.Depth, clearVal.Stencil);
            }
        }

        /// <inheritdoc/>
        protected override void EndRenderPassInternal()
        {
            // With no frame buffer bound yet, or after Reset, there is nothing to resolve.
            if (this.activeFrameBuffer == null)
            {
                return;
            }

            // Resolve any necessary textures.
            for (int i = 0; i < activeFrameBuffer.ColorTargets.Length; i++)
            {
                // Each colour attachment that names a ResolvedTexture is copied into it; the ref
                // avoids copying the attachment struct.
                ref FrameBufferAttachment ca = ref activeFrameBuffer.ColorTargets[i];
                if (ca.ResolvedTexture != null)
                {
                    this.CopyTextureDataTo(ca.AttachmentTexture, ca.ResolvedTexture);
                }
            }

            // DepthStencilTarget is nullable; its resolve runs only when it exists and has a
            // ResolvedTexture.
            if (activeFrameBuffer.DepthStencilTarget?.ResolvedTexture != null)
            {
                this.CopyTextureDataTo(activeFrameBuffer.DepthStencilTarget.Value.AttachmentTexture, activeFrameBuffer.DepthStencilTarget.Value.ResolvedTexture);
            }
        }

        /// <inheritdoc/>
        public override void GenerateMipmaps(Texture texture)
        {
            var tex = texture as DX11Texture;
            // Mipmaps are generated through the texture's shader resource view, so the texture
            // must have one.
            this.DXDeviceContext.GenerateMips(tex.ShaderResourceView);
        }

        /// <inheritdoc/>
        public override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc/>
        public override bool GetNativePointer(string pointerKey, out IntPtr nativePointer)
        {
            // The base class answers its own keys first, and only when it declines is the
            // DeviceContext key checked. Any other key, or null, returns false with nativePointer
            // as the base set it.
            if (!base.GetNativePointer(pointerKey, out nativePointer))
            {
                if (pointerKey != null)
                {
                    if (pointerKey == DeviceContextPointerKey)
                    {
                        nativePointer = this.NativeContextPointer;
                        return true;
                    }
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dispose pattern.
        /// </summary>
        /// <param name="disposing">True when is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Reset already disposes NativeCommandList, so the dispose below finds null
                    // and does nothing.
                    this.Reset();

                    this.NativeCommandList?.Dispose();
                    this.NativeCommandList = null;

                    // The deferred context is released last; NativeContextPointer then returns
                    // IntPtr.Zero.
                    this.DXDeviceContext?.Dispose();
                    this.DXDeviceContext = null;

                    // Set inside the disposing branch, so a call with false leaves the object
                    // still able to be disposed later.
                    this.disposed = true;
                }
            }
        }

        /// <summary>
        /// For each constant-buffer bind info of the set, writes the dynamic offsets, converted to
        /// constants, into its Offsets array, then binds its buffers with the offset-aware setter
        /// of its stage.
        /// </summary>
        private void BindConstantBuffers(DeviceContext1 dXDeviceContext, DX11ResourceSet resourceSet, uint[] offsets)
        {
            int i = 0;
            // A null CBuffersBindInfo means the set has no constant buffers and the loop does
            // nothing; the other Bind methods use the same guard.
            while (resourceSet.CBuffersBindInfo is object && i < resourceSet.CBuffersBindInfo.Length)
            {
                ref DX11ResourceSet.DXConstantBufferBindInfo bindInfo = ref resourceSet.CBuffersBindInfo[i];

                bool areOffsetsEnabled = false;
                if (offsets != null)
                {
                    // A shortage is only reported; the loop below still reads offsets[j] for every
                    // entry of OffsetIndex.
                    if (bindInfo.OffsetIndex.Length > offsets.Length)
                    {
                        this.GraphicsContext.ValidationLayer?.Notify("DX11", "Invalid offset length in SetResourceSet()", ValidationLayer.Severity.Error);
                    }

                    // Each bind info reads the offsets array from its start, and OffsetIndex[j]
                    // picks which entry of Offsets receives offsets[j]. For example, offsets {512}
                    // with OffsetIndex {1} stores 32 in Offsets[1].
                    for (int j = 0; j < bindInfo.OffsetIndex.Length; j++)
                    {
                        var offset = (int)offsets[j] / BytesPerConstant;

                        // Becomes true only when some offset is at least 16 bytes, since smaller
                        // byte offsets divide to zero.
                        areOffsetsEnabled |= offset > 0;

                        bindInfo.Offsets[bindInfo.OffsetIndex[j]] = offset;
                    }
                }
                else
                {
                    // Without offsets, the dynamic entries return to zero so values from an
                    // earlier call do not carry over.
                    for (int j = 0; j < bindInfo.OffsetIndex.Length; j++)
                    {
                        bindInfo.Offsets[bindInfo.OffsetIndex[j]] = 0;
                    }
                }

                // Happens only for a nonzero offset on a device without native command-list
                // support. With a single slot, only the start slot is cleared.
                if (areOffsetsEnabled && !this.context.SupportsCommandList)
                {
                    // Performe a fake call resetting the first and last CBuffer, to apply the offsets.
                    DX11CommandBuffer.SetConstantBufferByStageIndex[bindInfo.StageIndex](dXDeviceContext, bindInfo.StartSlot, null);
                    if (bindInfo.SlotCount > 1)
                    {
                        DX11CommandBuffer.SetConstantBufferByStageIndex[bindInfo.StageIndex](dXDeviceContext, bindInfo.StartSlot + bindInfo.SlotCount - 1, null);
                    }
                }

                // For each buffer, Offsets gives the first constant and NumConstants gives the
                // number of constants the shader sees.
                DX11CommandBuffer.SetConstantBuffersByStageIndex[bindInfo.StageIndex](dXDeviceContext, bindInfo.StartSlot, bindInfo.SlotCount, bindInfo.Buffers, bindInfo.Offsets, bindInfo.NumConstants);
                i++;
            }
        }

        private void BindShaderResources(DeviceContext1 dXDeviceContext, DX11ResourceSet resourceSet)
        {
            int i = 0;
            while (resourceSet.ShaderResourcesBindInfo is object && i < resourceSet.ShaderResourcesBindInfo.Length)
            {
                ref DX11ResourceSet.DXShaderResourceBindInfo bindInfo = ref resourceSet.ShaderResourcesBindInfo[i];

                // Binds the bind info's views to its stage, starting at StartSlot.
                DX11CommandBuffer.SetShaderResourceByStageIndex[bindInfo.StageIndex](dXDeviceContext, bindInfo.StartSlot, bindInfo.SlotCount, bindInfo.ShaderResources);

                ref int slotBound = ref this.SlotBoundsPerStage[bindInfo.StageIndex];
                // Keeps the highest end slot per stage across sets. For example, slots 0–1 then
                // 4–5 give 6, so UnsetResourceSet clears slots 0 to 5.
                slotBound = Math.Max(slotBound, bindInfo.StartSlot + bindInfo.SlotCount);
                i++;
            }
        }

        private void BindSamplerStates(DeviceContext1 dXDeviceContext, DX11ResourceSet resourceSet)
        {
            int i = 0;
            while (resourceSet.SamplerStateBindInfo is object && i < resourceSet.SamplerStateBindInfo.Length)
            {
                ref DX11ResourceSet.DXSamplerStateBindInfo bindInfo = ref resourceSet.SamplerStateBindInfo[i];

                // Samplers are not counted in SlotBoundsPerStage, so UnsetResourceSet leaves them
                // bound.
                DX11CommandBuffer.SetSamplersByStageIndex[bindInfo.StageIndex](dXDeviceContext, bindInfo.StartSlot, bindInfo.SlotCount, bindInfo.SamplerStates);
                i++;
            }
        }

        private void BindUnorderedAccessViews(DeviceContext1 dXDeviceContext, DX11ResourceSet resourceSet)
        {
            int i = 0;
            while (resourceSet.UnorderedAccessViewsBindInfo is object && i < resourceSet.UnorderedAccessViewsBindInfo.Length)
            {
                ref DX11ResourceSet.DXUnorderedAccessViewBindInfo bindInfo = ref resourceSet.UnorderedAccessViewsBindInfo[i];

                // Unordered access views are always set on the compute stage.
                dXDeviceContext.ComputeShader.SetUnorderedAccessViews(bindInfo.StartSlot, bindInfo.UnorderedAccessViews);
                i++;
            }
        }
    }
}
