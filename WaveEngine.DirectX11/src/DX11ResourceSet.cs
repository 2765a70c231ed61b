/*
 * Translates a platform-neutral resource set description into Direct3D 11 binding records, one
 * array each for constant buffers, shader resource views, sampler states and unordered access
 * views. The constructor walks the layout elements with their resources, sorts every native object
 * into per-stage lists (six stages, indexed Vertex 0 to Compute 5), then hands each list to a Fill
 * method. Each Fill method splits a stage's list into runs of consecutive slots and writes one
 * record per run through its Set method, so one run can be bound with a single call. The temporary
 * lists exist only during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using Buffer = SharpDX.Direct3D11.Buffer;
using SamplerState = SharpDX.Direct3D11.SamplerState;

namespace WaveEngine.DirectX11
{
    public partial class DX11ResourceSet : ResourceSet
    {
        /// <summary>
        /// The name is kept only in the managed field; unlike the sampler state, no native object
        /// receives it.
        /// </summary>
        public override string Name
        {
            get => this.name;
            set => this.name = value;
        }

        /// <summary>
        /// Reads Resources and Layout.Description.Elements in parallel, so element i describes
        /// resource i; Elements must be at least as long as Resources.
        /// </summary>
        public DX11ResourceSet(ref ResourceSetDescription description)
            : base(ref description)
        {
            // Temporary hold resources by stage
            var cBuffersByStage = new List<Tuple<LayoutElementDescription, Buffer>>[6];
            // Each array holds six lists, one per shader stage, in the index order the Add methods
            // use: Vertex, Hull, Domain, Geometry, Pixel, Compute.
            var shaderResourcesByStage = new List<Tuple<LayoutElementDescription, ShaderResourceView>>[6];
            var samplerStatesByStage = new List<Tuple<LayoutElementDescription, SamplerState>>[6];
            // Read-write views go into one flat list with no per-stage split; their stage is
            // decided later in FillUnorderedAccessViewBuffers.
            var unorderedAccessViewsByStage = new List<Tuple<LayoutElementDescription, UnorderedAccessView>>();

            for (int i = 0; i < 6; i++)
            {
                cBuffersByStage[i] = new List<Tuple<LayoutElementDescription, Buffer>>();
                shaderResourcesByStage[i] = new List<Tuple<LayoutElementDescription, ShaderResourceView>>();
                samplerStatesByStage[i] = new List<Tuple<LayoutElementDescription, SamplerState>>();
            }

            for (int i = 0; i < description.Resources.Length; i++)
            {
                // A null resource contributes no binding, so its element's slot becomes a gap that
                // splits the run around it.
                if (description.Resources[i] != null)
                {
                    var descriptionInfo = description.Layout.Description.Elements[i];

                    // Resource types with no case here add nothing to any list.
                    switch (descriptionInfo.Type)
                    {
                        case ResourceType.ConstantBuffer:
                            var cBuffer = description.Resources[i] as DX11Buffer;
                            this.AddConstantBuffer(cBuffersByStage, ref descriptionInfo, cBuffer);
                            break;

                        case ResourceType.Texture:
                            var texture = description.Resources[i] as DX11Texture;
                            // Textures and structured buffers share the shader resource view list,
                            // so their slots are merged into the same runs.
                            this.AddShaderResource(shaderResourcesByStage, ref descriptionInfo, texture.ShaderResourceView);
                            break;

                        case ResourceType.StructuredBuffer:
                            var sBuffer = description.Resources[i] as DX11Buffer;
                            this.AddShaderResource(shaderResourcesByStage, ref descriptionInfo, sBuffer.ShaderResourceView);
                            break;

                        case ResourceType.SamplerState:
                            var sampler = description.Resources[i] as DX11SamplerState;
                            this.AddSamplerState(samplerStatesByStage, ref descriptionInfo, sampler.NativeSampler);
                            break;

                        case ResourceType.TextureReadWrite:
                            // Stages is compared for exact equality, so a mask such as
                            // Compute|Pixel or any other stage matches neither test and the
                            // element adds no view.
                            if (descriptionInfo.Stages != ShaderStages.Compute &&
                                descriptionInfo.Stages != ShaderStages.Pixel)
                            {
                                break;
                            }

                            var textureReadWrite = description.Resources[i] as DX11Texture;
                            // Views are appended in layout order, which is the order the slot runs
                            // are later built from.
                            unorderedAccessViewsByStage.Add(new Tuple<LayoutElementDescription, UnorderedAccessView>(descriptionInfo, textureReadWrite.UnorderedAccessView));
                            break;

                        case ResourceType.StructuredBufferReadWrite:
                            if (descriptionInfo.Stages != ShaderStages.Compute &&
                                descriptionInfo.Stages != ShaderStages.Pixel)
                            {
                                break;
                            }

                            var bufferReadWrite = description.Resources[i] as DX11Buffer;
                            unorderedAccessViewsByStage.Add(new Tuple<LayoutElementDescription, UnorderedAccessView>(descriptionInfo, bufferReadWrite.UnorderedAccessView));
                            break;
                    }
                }
            }

            // The Fill calls come only after every element is sorted, because each sizes its array
            // from the complete list totals.
            this.FillConstantBufferBindingInfo(cBuffersByStage);
            this.FillShaderResourceBindingInfo(shaderResourcesByStage);
            this.FillSamplerStateBindingInfo(samplerStatesByStage);
            this.FillUnorderedAccessViewBuffers(unorderedAccessViewsByStage);
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Builds CBuffersBindInfo by scanning each stage's list in order and cutting a new run
        /// wherever a slot is not exactly one above the previous one. Example for Pixel slots 0, 1,
        /// 3: slot 1 extends the first run to count 2, slot 3 flushes (start 0, count 2) and starts
        /// a new run, and the final flush writes (start 3, count 1). Runs follow list order, not
        /// sorted slots, so slots 2 then 1 give two runs.
        /// </summary>
        private void FillConstantBufferBindingInfo(List<Tuple<LayoutElementDescription, Buffer>>[] buffersArray)
        {
            // Sized for one run per buffer, the most there can be when every slot leaves a gap.
            this.CBuffersBindInfo = new DXConstantBufferBindInfo[buffersArray.Sum(s => s.Count)];

            int bindInfoIndex = 0;
            // Records come out grouped by stage in index order, all Vertex runs first and all
            // Compute runs last.
            for (int stageIndex = 0; stageIndex < 6; stageIndex++)
            {
                var buffers = buffersArray[stageIndex];

                var buffersLength = buffers.Count;
                if (buffersLength == 0)
                {
                    continue;
                }

                // Filling continuos slots with same stage
                int startIndex = 0;
                // The first element opens the run, so the loop below starts at the second one.
                uint startSlot = buffers[0].Item1.Slot;
                uint currentSlot;
                int count = 1;
                uint previousSlot = startSlot;

                for (int i = 1; i < buffersLength; i++)
                {
                    currentSlot = buffers[i].Item1.Slot;

                    // A gap, a repeated slot or a slot lower than the previous one all end the
                    // current run.
                    if ((previousSlot + 1) != currentSlot)
                    {
                        this.SetBufferBindingInfo(bindInfoIndex, stageIndex, buffers, startIndex, startSlot, count);
                        startIndex = i;
                        startSlot = currentSlot;
                        // The count restarts at zero because the shared increment below at once
                        // counts the element that opened the new run.
                        count = 0;
                        bindInfoIndex++;
                    }

                    previousSlot = currentSlot;
                    count++;
                }

                // Flushes the run still open when the stage's list ends; without it the last run
                // of every stage would be lost.
                this.SetBufferBindingInfo(bindInfoIndex, stageIndex, buffers, startIndex, startSlot, count);
                bindInfoIndex++;
            }

            // Trims the array to the runs actually written; with no constant buffers at all the
            // field becomes null, so users must check it before iterating.
            if (bindInfoIndex > 0)
            {
                Array.Resize(ref CBuffersBindInfo, bindInfoIndex);
            }
            else
            {
                this.CBuffersBindInfo = null;
            }
        }

        /// <summary>
        /// Produces ShaderResourcesBindInfo from the per-stage view lists, one record per run of
        /// consecutive slots, null when there are none.
        /// </summary>
        private void FillShaderResourceBindingInfo(List<Tuple<LayoutElementDescription, ShaderResourceView>>[] shaderResourcesArray)
        {
            // The sizing and the run splitting follow the same rules as for constant buffers.
            this.ShaderResourcesBindInfo = new DXShaderResourceBindInfo[shaderResourcesArray.Sum(s => s.Count)];

            int bindInfoIndex = 0;
            for (int stageIndex = 0; stageIndex < 6; stageIndex++)
            {
                var shaderResources = shaderResourcesArray[stageIndex];

                var shaderResourcesLength = shaderResources.Count;
                if (shaderResourcesLength == 0)
                {
                    continue;
                }

                // Filling continuous slots with same stage
                int startIndex = 0;
                uint startSlot = shaderResources[0].Item1.Slot;
                uint currentSlot;
                int count = 1;
                uint previousSlot = startSlot;

                for (int i = 1; i < shaderResourcesLength; i++)
                {
                    currentSlot = shaderResources[i].Item1.Slot;

                    if ((previousSlot + 1) != currentSlot)
                    {
                        this.SetShaderResourceInfo(bindInfoIndex, stageIndex, shaderResources, startIndex, startSlot, count);
                        startIndex = i;
                        startSlot = currentSlot;
                        count = 0;
                        bindInfoIndex++;
                    }

                    previousSlot = currentSlot;
                    count++;
                }

                this.SetShaderResourceInfo(bindInfoIndex, stageIndex, shaderResources, startIndex, startSlot, count);
                bindInfoIndex++;
            }

            if (bindInfoIndex > 0)
            {
                Array.Resize(ref ShaderResourcesBindInfo, bindInfoIndex);
            }
            else
            {
                this.ShaderResourcesBindInfo = null;
            }
        }

        /// <summary>
        /// Produces SamplerStateBindInfo from the per-stage sampler lists, one record per run of
        /// consecutive slots, null when there are none.
        /// </summary>
        private void FillSamplerStateBindingInfo(List<Tuple<LayoutElementDescription, SamplerState>>[] samplerStateArray)
        {
            // The sizing and the run splitting follow the same rules as for constant buffers.
            this.SamplerStateBindInfo = new DXSamplerStateBindInfo[samplerStateArray.Sum(s => s.Count)];

            int bindInfoIndex = 0;
            for (int stageIndex = 0; stageIndex < 6; stageIndex++)
            {
                var shaderResources = samplerStateArray[stageIndex];

                var shaderResourcesLength = shaderResources.Count;
                if (shaderResourcesLength == 0)
                {
                    continue;
                }

                // Filling continuous slots with same stage
                int startIndex = 0;
                uint startSlot = shaderResources[0].Item1.Slot;
                uint currentSlot;
                int count = 1;
                uint previousSlot = startSlot;

                for (int i = 1; i < shaderResourcesLength; i++)
                {
                    currentSlot = shaderResources[i].Item1.Slot;

                    if ((previousSlot + 1) != currentSlot)
                    {
                        this.SetSamplerStateInfo(bindInfoIndex, stageIndex, shaderResources, startIndex, startSlot, count);
                        startIndex = i;
                        startSlot = currentSlot;
                        count = 0;
                        bindInfoIndex++;
                    }

                    previousSlot = currentSlot;
                    count++;
                }

                this.SetSamplerStateInfo(bindInfoIndex, stageIndex, shaderResources, startIndex, startSlot, count);
                bindInfoIndex++;
            }

            if (bindInfoIndex > 0)
            {
                Array.Resize(ref SamplerStateBindInfo, bindInfoIndex);
            }
            else
            {
                this.SamplerStateBindInfo = null;
            }
        }

        /// <summary>
        /// Splits the single read-write view list into runs of consecutive slots; with an empty
        /// list it returns at once and leaves UnorderedAccessViewsBindInfo untouched.
        /// </summary>
        private void FillUnorderedAccessViewBuffers(List<Tuple<LayoutElementDescription, UnorderedAccessView>> unorderedAccessViews)
        {
            var count = unorderedAccessViews.Count;
            if (count == 0)
            {
                return;
            }

            // Also sized for one run per view; every run goes to one stage.
            this.UnorderedAccessViewsBindInfo = new DXUnorderedAccessViewBindInfo[count];

            int bindInfoIndex = 0;
            int startIndex = 0;
            uint startSlot = unorderedAccessViews[0].Item1.Slot;
            int viewCount = 1;
            uint previousSlot = startSlot;

            for (int i = 1; i < count; i++)
            {
                var currentSlot = unorderedAccessViews[i].Item1.Slot;

                if ((previousSlot + 1) != currentSlot)
                {
                    // Every run is recorded with stage index 5, the index the Add methods give to
                    // Compute.
                    this.SetUnorderedAccessViewInfo(bindInfoIndex, 5, unorderedAccessViews, startIndex, startSlot, viewCount);

                    startIndex = i;
                    startSlot = currentSlot;
                    viewCount = 0;
                    bindInfoIndex++;
                }

                previousSlot = currentSlot;
                viewCount++;
            }

            this.SetUnorderedAccessViewInfo(bindInfoIndex, 5, unorderedAccessViews, startIndex, startSlot, viewCount);
            bindInfoIndex++;

            if (bindInfoIndex > 0)
            {
                Array.Resize(ref this.UnorderedAccessViewsBindInfo, bindInfoIndex);
            }
            else
            {
                this.UnorderedAccessViewsBindInfo = null;
            }
        }

        /// <summary>
        /// Each stage flag is tested separately, so an element visible to several stages is added
        /// to each of their lists; for example Vertex|Pixel lands in lists 0 and 4 and is bound
        /// twice. The tuple keeps the layout element for its slot, range and dynamic-offset flag.
        /// </summary>
        private void AddConstantBuffer(List<Tuple<LayoutElementDescription, Buffer>>[] buffersArray, ref LayoutElementDescription info, DX11Buffer cBuffer)
        {
            var resourceShareStages = info.Stages;
            if ((resourceShareStages & ShaderStages.Vertex) == ShaderStages.Vertex)
            {
                buffersArray[0].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }

            if ((resourceShareStages & ShaderStages.Hull) == ShaderStages.Hull)
            {
                buffersArray[1].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }

            if ((resourceShareStages & ShaderStages.Domain) == ShaderStages.Domain)
            {
                buffersArray[2].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }

            if ((resourceShareStages & ShaderStages.Geometry) == ShaderStages.Geometry)
            {
                buffersArray[3].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }

            if ((resourceShareStages & ShaderStages.Pixel) == ShaderStages.Pixel)
            {
                buffersArray[4].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }

            if ((resourceShareStages & ShaderStages.Compute) == ShaderStages.Compute)
            {
                buffersArray[5].Add(new Tuple<LayoutElementDescription, Buffer>(info, cBuffer.NativeBuffer));
            }
        }

        /// <summary>
        /// Same per-stage fan-out as AddConstantBuffer, for textures and structured buffers.
        /// </summary>
        private void AddShaderResource(List<Tuple<LayoutElementDescription, ShaderResourceView>>[] shaderResourcesArray, ref LayoutElementDescription info, ShaderResourceView shaderResourceView)
        {
            var resourceShareStages = info.Stages;
            if ((resourceShareStages & ShaderStages.Vertex) == ShaderStages.Vertex)
            {
                shaderResourcesArray[0].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }

            if ((resourceShareStages & ShaderStages.Hull) == ShaderStages.Hull)
            {
                shaderResourcesArray[1].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }

            if ((resourceShareStages & ShaderStages.Domain) == ShaderStages.Domain)
            {
                shaderResourcesArray[2].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }

            if ((resourceShareStages & ShaderStages.Geometry) == ShaderStages.Geometry)
            {
                shaderResourcesArray[3].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }

            if ((resourceShareStages & ShaderStages.Pixel) == ShaderStages.Pixel)
            {
                shaderResourcesArray[4].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }

            if ((resourceShareStages & ShaderStages.Compute) == ShaderStages.Compute)
            {
                shaderResourcesArray[5].Add(new Tuple<LayoutElementDescription, ShaderResourceView>(info, shaderResourceView));
            }
        }

        /// <summary>
        /// Same per-stage fan-out as AddConstantBuffer, for native sampler states.
        /// </summary>
        private void AddSamplerState(List<Tuple<LayoutElementDescription, SamplerState>>[] samplerStatesArray, ref LayoutElementDescription info, SamplerState samplerState)
        {
            var resourceShareStages = info.Stages;
            if ((resourceShareStages & ShaderStages.Vertex) == ShaderStages.Vertex)
            {
                samplerStatesArray[0].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }

            if ((resourceShareStages & ShaderStages.Hull) == ShaderStages.Hull)
            {
                samplerStatesArray[1].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }

            if ((resourceShareStages & ShaderStages.Domain) == ShaderStages.Domain)
            {
                samplerStatesArray[2].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }

            if ((resourceShareStages & ShaderStages.Geometry) == ShaderStages.Geometry)
            {
                samplerStatesArray[3].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }

            if ((resourceShareStages & ShaderStages.Pixel) == ShaderStages.Pixel)
            {
                samplerStatesArray[4].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }

            if ((resourceShareStages & ShaderStages.Compute) == ShaderStages.Compute)
            {
                samplerStatesArray[5].Add(new Tuple<LayoutElementDescription, SamplerState>(info, samplerState));
            }
        }

        /// <summary>
        /// Fills one constant-buffer record for a run, where startIndex is the position in the
        /// stage list and startSlot the shader register of its first buffer.
        /// </summary>
        private void SetBufferBindingInfo(int cBufferIndex, int stageIndex, List<Tuple<LayoutElementDescription, Buffer>> buffers, int startIndex, uint startSlot, int slotCount)
        {
            ref var resourceSetBindInfo = ref this.CBuffersBindInfo[cBufferIndex];

            resourceSetBindInfo.StageIndex = stageIndex;
            resourceSetBindInfo.StartSlot = (int)startSlot;
            resourceSetBindInfo.SlotCount = slotCount;
            // Skip and Take select by list position, which lines up with the run because the run
            // was cut from consecutive list entries.
            resourceSetBindInfo.Buffers = buffers.Select(s => s.Item2).Skip(startIndex).Take(slotCount).ToArray();
            resourceSetBindInfo.NumConstants = new int[slotCount];
            // Offsets is only allocated here, one zero per buffer in the run.
            resourceSetBindInfo.Offsets = new int[slotCount];
            resourceSetBindInfo.OffsetIndex = new int[slotCount];

            int offsetIndex = 0;

            for (var i = 0; i < slotCount; ++i)
            {
                var resourceInfo = buffers[startIndex + i].Item1;
                // A Range of 0 gives 4096 constants; otherwise the aligned range is divided by 16,
                // the byte size of one four-component shader constant.
                resourceSetBindInfo.NumConstants[i] = (int)(resourceInfo.Range == 0 ? 1024 * 4 : (Helpers.AlignUp(resourceInfo.Range) / 16));

                // OffsetIndex collects the positions within the run of buffers that allow a
                // dynamic offset; for a run of three where only the last allows one, it ends as
                // [2].
                if (resourceInfo.AllowDynamicOffset)
                {
                    resourceSetBindInfo.OffsetIndex[offsetIndex++] = i;
                }
            }

            // Shrinks OffsetIndex to the entries written, leaving an empty array when no buffer in
            // the run allows a dynamic offset.
            Array.Resize(ref resourceSetBindInfo.OffsetIndex, offsetIndex);
        }

        /// <summary>
        /// Fills one shader resource record for a run; the views are copied out of the stage list
        /// by position.
        /// </summary>
        private void SetShaderResourceInfo(int bindInfoIndex, int stageIndex, List<Tuple<LayoutElementDescription, ShaderResourceView>> shaderResources, int startIndex, uint startSlot, int slotCount)
        {
            ref var resourceSetBindInfo = ref this.ShaderResourcesBindInfo[bindInfoIndex];

            resourceSetBindInfo.StageIndex = stageIndex;
            resourceSetBindInfo.StartSlot = (int)startSlot;
            resourceSetBindInfo.SlotCount = slotCount;
            resourceSetBindInfo.ShaderResources = shaderResources.Select(s => s.Item2).Skip(startIndex).Take(slotCount).ToArray();
        }

        /// <summary>
        /// Fills one sampler record for a run; the samplers are copied out of the stage list by
        /// position.
        /// </summary>
        private void SetSamplerStateInfo(int bindInfoIndex, int stageIndex, List<Tuple<LayoutElementDescription, SamplerState>> shaderResources, int startIndex, uint startSlot, int slotCount)
        {
            ref var resourceSetBindInfo = ref this.SamplerStateBindInfo[bindInfoIndex];

            resourceSetBindInfo.StageIndex = stageIndex;
            resourceSetBindInfo.StartSlot = (int)startSlot;
            resourceSetBindInfo.SlotCount = slotCount;
            resourceSetBindInfo.SamplerStates = shaderResources.Select(s => s.Item2).Skip(startIndex).Take(slotCount).ToArray();
        }

        /// <summary>
        /// Fills one read-write view record for a run; the views are copied out of the flat list by
        /// position.
        /// </summary>
        private void SetUnorderedAccessViewInfo(int bindInfoIndex, int stageIndex, List<Tuple<LayoutElementDescription, UnorderedAccessView>> unorderedAccessViews, int startIndex, uint startSlot, int slotCount)
        {
            ref var resourceSetBindInfo = ref this.UnorderedAccessViewsBindInfo[bindInfoIndex];

            resourceSetBindInfo.StageIndex = stageIndex;
            resourceSetBindInfo.StartSlot = (int)startSlot;
            resourceSetBindInfo.SlotCount = slotCount;
            resourceSetBindInfo.UnorderedAccessViews = unorderedAccessViews.Select(s => s.Item2).Skip(startIndex).Take(slotCount).ToArray();
        }
    }
}
