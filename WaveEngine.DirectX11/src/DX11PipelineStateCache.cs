/*
 * Creates Direct3D 11 rasterizer, blend, depth-stencil and input-layout objects from engine
 * descriptions and caches them in four dictionaries keyed by an int hash. Each public Get method
 * computes the key, returns the cached object on a hit, and on a miss calls the matching private
 * Create method, which maps the engine enums and fields onto the SharpDX description and builds
 * the object on the graphics context's device. The cache owns every object it creates, so callers
 * must not dispose them; Dispose releases all of them and empties the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using WaveEngine.Common.Graphics;
using SharpDX.Direct3D11;
using SharpDX;
using BlendStateDescription = WaveEngine.Common.Graphics.BlendStateDescription;
using DepthStencilStateDescription = WaveEngine.Common.Graphics.DepthStencilStateDescription;
using RasterizerStateDescription = WaveEngine.Common.Graphics.RasterizerStateDescription;

namespace WaveEngine.DirectX11
{
    /// <summary>
    /// Caches one native Direct3D 11 state object per engine description, keyed by the
    /// description's hash code (for rasterizer states, with the multisample flag), so repeated requests for an equal description reuse the same device
    /// object instead of creating a new one.
    /// </summary>
    public class DX11PipelineStateCache : IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Supplies the DXDevice on which every native state and layout is created.
        /// </summary>
        private DX11GraphicsContext DXGraphicsContext;

        /// <summary>
        /// Each cache maps a hash key to the native object made for it; the values stay alive until
        /// Dispose.
        /// </summary>
        private Dictionary<int, RasterizerState> rasterizerStateCache;
        private Dictionary<int, BlendState> blendStateCache;
        private Dictionary<int, DepthStencilState> depthStencilStateCache;
        private Dictionary<int, InputLayout> inputLayoutCache;

        /// <summary>
        /// The context is stored, not used, until the first cache miss needs its device.
        /// </summary>
        public DX11PipelineStateCache(DX11GraphicsContext graphicsContext)
        {
            this.DXGraphicsContext = graphicsContext;

            rasterizerStateCache = new Dictionary<int, RasterizerState>();
            blendStateCache = new Dictionary<int, BlendState>();
            depthStencilStateCache = new Dictionary<int, DepthStencilState>();
            inputLayoutCache = new Dictionary<int, InputLayout>();
        }

        public RasterizerState GetNativeRasterizerState(ref RasterizerStateDescription description, bool isMultisampleEnabled)
        {
            // Mixes the multisample flag into the key because it is not part of the engine
            // description. Since bool hashes to 1 or 0, a description hash of 10 gives key 3971
            // with multisampling and 3970 without, so both variants get their own cached state.
            int descriptionHashCode = (description.GetHashCode() * 397) ^ isMultisampleEnabled.GetHashCode();
            RasterizerState rasterizerStateNative;
            // A hit returns the same object as earlier calls; a miss creates it and stores it
            // under the key, so later calls with this key reuse it.
            if (!this.rasterizerStateCache.TryGetValue(descriptionHashCode, out rasterizerStateNative))
            {
                rasterizerStateNative = this.CreateNativeRasterizerState(ref description, isMultisampleEnabled);
                this.rasterizerStateCache.Add(descriptionHashCode, rasterizerStateNative);
            }

            return rasterizerStateNative;
        }

        public BlendState GetNativeBlendState(ref BlendStateDescription description)
        {
            // Blend and depth-stencil keys are the description hash alone; no extra value is mixed
            // in.
            int descriptionHashCode = description.GetHashCode();
            BlendState blendStateNative;
            if (!this.blendStateCache.TryGetValue(descriptionHashCode, out blendStateNative))
            {
                blendStateNative = this.CreateNativeBlendState(description);
                this.blendStateCache.Add(descriptionHashCode, blendStateNative);
            }

            return blendStateNative;
        }

        public DepthStencilState GetNativeDepthStencilState(ref DepthStencilStateDescription description)
        {
            int descriptionHashCode = description.GetHashCode();
            DepthStencilState depthStencilStateNative;
            if (!this.depthStencilStateCache.TryGetValue(descriptionHashCode, out depthStencilStateNative))
            {
                depthStencilStateNative = this.CreateNativeDepthStencilState(ref description);
                this.depthStencilStateCache.Add(descriptionHashCode, depthStencilStateNative);
            }

            return depthStencilStateNative;
        }

        public InputLayout GetNativeInputLayout(ref InputLayouts inputs, byte[] vertexShaderByteCode)
        {
            int descriptionHashCode = inputs.GetHashCode();

            // The shader bytecode joins the key through a BigInteger built from its bytes, so the
            // same element layout with different shaders gets separate input layouts. An empty
            // array gives BigInteger zero.
            descriptionHashCode = (descriptionHashCode * 397) ^ new BigInteger(vertexShaderByteCode).GetHashCode();

            InputLayout inputLayoutNative;
            if (!this.inputLayoutCache.TryGetValue(descriptionHashCode, out inputLayoutNative))
            {
                // The result can be null when no layout has elements, and that null is cached like
                // any other value.
                inputLayoutNative = this.CreateNativeInputLayout(inputs, vertexShaderByteCode);
                this.inputLayoutCache.Add(descriptionHashCode, inputLayoutNative);
            }

            return inputLayoutNative;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Casts engine cull and fill modes straight to the SharpDX enums, which requires both
        /// enums to share numeric values; the multisample flag comes from the argument, not the
        /// description.
        /// </summary>
        private RasterizerState CreateNativeRasterizerState(ref RasterizerStateDescription description, bool isMultisampleEnabled)
        {
            var rasDesc = new SharpDX.Direct3D11.RasterizerStateDescription()
            {
                CullMode = (SharpDX.Direct3D11.CullMode)description.CullMode,
                FillMode = (SharpDX.Direct3D11.FillMode)description.FillMode,
                IsFrontCounterClockwise = description.FrontCounterClockwise,
                DepthBias = description.DepthBias,
                SlopeScaledDepthBias = description.SlopeScaledDepthBias,
                DepthBiasClamp = description.DepthBiasClamp,
                IsDepthClipEnabled = description.DepthClipEnable,
                IsScissorEnabled = description.ScissorEnable,
                IsMultisampleEnabled = isMultisampleEnabled,
                IsAntialiasedLineEnabled = description.AntialiasedLineEnable
            };

            return new RasterizerState(this.DXGraphicsContext.DXDevice, rasDesc);
        }

        /// <summary>
        /// The description is taken by value so its address can be taken directly below; a ref
        /// parameter would need a fixed statement.
        /// </summary>
        private unsafe BlendState CreateNativeBlendState(BlendStateDescription description)
        {
            var blendDesc = new SharpDX.Direct3D11.BlendStateDescription()
            {
                AlphaToCoverageEnable = description.AlphaToCoverageEnable,
                IndependentBlendEnable = description.IndependentBlendEnable
            };

            // Treats RenderTarget0 as the first of eight consecutive render-target blend entries,
            // which holds only if the description lays RenderTarget0 through RenderTarget7 out
            // contiguously in memory.
            var targets = &description.RenderTarget0;

            // Fills all eight Direct3D 11 render-target slots; with IndependentBlendEnable false
            // Direct3D uses only slot 0.
            for (int i = 0; i < 8; i++)
            {
                blendDesc.RenderTarget[i].IsBlendEnabled = targets[i].BlendEnable;
                blendDesc.RenderTarget[i].SourceBlend = (SharpDX.Direct3D11.BlendOption)targets[i].SourceBlendColor;
                blendDesc.RenderTarget[i].DestinationBlend = (SharpDX.Direct3D11.BlendOption)targets[i].DestinationBlendColor;
                blendDesc.RenderTarget[i].BlendOperation = (SharpDX.Direct3D11.BlendOperation)targets[i].BlendOperationColor;
                blendDesc.RenderTarget[i].SourceAlphaBlend = (SharpDX.Direct3D11.BlendOption)targets[i].SourceBlendAlpha;
                blendDesc.RenderTarget[i].DestinationAlphaBlend = (SharpDX.Direct3D11.BlendOption)targets[i].DestinationBlendAlpha;
                blendDesc.RenderTarget[i].AlphaBlendOperation = (SharpDX.Direct3D11.BlendOperation)targets[i].BlendOperationAlpha;
                blendDesc.RenderTarget[i].RenderTargetWriteMask = (ColorWriteMaskFlags)targets[i].ColorWriteChannels;
            }

            return new BlendState(this.DXGraphicsContext.DXDevice, blendDesc);
        }

        private DepthStencilState CreateNativeDepthStencilState(ref DepthStencilStateDescription description)
        {
            var stateDesc = new SharpDX.Direct3D11.DepthStencilStateDescription()
            {
                IsDepthEnabled = description.DepthEnable,
                DepthComparison = description.DepthFunction.ToDirectX(),
                DepthWriteMask = description.DepthWriteMask ? SharpDX.Direct3D11.DepthWriteMask.All : SharpDX.Direct3D11.DepthWriteMask.Zero,

                IsStencilEnabled = description.StencilEnable,
                StencilReadMask = description.StencilReadMask,
                StencilWriteMask = description.StencilWriteMask,

                FrontFace = new DepthStencilOperationDescription
                {
                    FailOperation = (SharpDX.Direct3D11.StencilOperation)description.FrontFace.StencilFailOperation,
                    PassOperation = (SharpDX.Direct3D11.StencilOperation)description.FrontFace.StencilPassOperation,
                    DepthFailOperation = (SharpDX.Direct3D11.StencilOperation)description.FrontFace.StencilDepthFailOperation,
                    Comparison = description.FrontFace.StencilFunction.ToDirectX()
                },

                BackFace = new DepthStencilOperationDescription
                {
                    FailOperation = (SharpDX.Direct3D11.StencilOperation)description.BackFace.StencilFailOperation,
                    PassOperation = (SharpDX.Direct3D11.StencilOperation)description.BackFace.StencilPassOperation,
                    DepthFailOperation = (SharpDX.Direct3D11.StencilOperation)description.BackFace.StencilDepthFailOperation,
                    Comparison = description.BackFace.StencilFunction.ToDirectX()
                }
            };

            return new DepthStencilState(this.DXGraphicsContext.DXDevice, stateDesc);
        }

        /// <summary>
        /// Flattens the per-buffer layouts into one InputElement array, using each layout's
        /// position in the list as its input slot.
        /// </summary>
        private InputLayout CreateNativeInputLayout(InputLayouts vertexLayouts, byte[] vertexShaderByteCode)
        {
            // First pass counts elements so the array is allocated once at its final size.
            int numElements = 0;
            for (int i = 0; i < vertexLayouts.LayoutElements.Count; i++)
            {
                numElements += vertexLayouts.LayoutElements[i].Elements.Count;
            }

            int elemIndex = 0;
            var slots = new InputElement[numElements];
            for (int i = 0; i < vertexLayouts.LayoutElements.Count; i++)
            {
                var currentLayout = vertexLayouts.LayoutElements[i];
                var layoutElements = currentLayout.Elements;
                // Step rate and step function belong to the layout, so every element in that
                // buffer shares them.
                int stepRate = currentLayout.StepRate;
                VertexStepFunction function = currentLayout.StepFunction;
                for (int j = 0; j < layoutElements.Count; j++)
                {
                    var element = layoutElements[j];

                    // Example: two layouts with 3 and 2 elements fill slots[0..2] with slot 0 and
                    // slots[3..4] with slot 1, in list order.
                    slots[elemIndex] = new SharpDX.Direct3D11.InputElement(
                        element.Semantic.ToHLSLSemantic(),
                        (int)element.SemanticIndex,
                        element.Format.ToDirectX(),
                        element.Offset,
                        i,
                        function.ToDirectX(),
                        stepRate);

                    elemIndex++;
                }
            }

            // With no elements at all no device layout is created and null is returned.
            if (slots.Length == 0)
            {
                return null;
            }

            return new InputLayout(this.DXGraphicsContext.DXDevice, vertexShaderByteCode, slots);
        }

        /// <summary>
        /// With disposing false only the flag is set and the native objects are left untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    foreach (var state in this.rasterizerStateCache.Values)
                    {
                        state.Dispose();
                    }

                    foreach (var state in this.blendStateCache.Values)
                    {
                        state.Dispose();
                    }

                    foreach (var state in this.depthStencilStateCache.Values)
                    {
                        state.Dispose();
                    }

                    foreach (var layout in this.inputLayoutCache.Values)
                    {
                        // Null-conditional because an empty layout set caches null.
                        layout?.Dispose();
                    }

                    // Clearing drops references to the released objects so no disposed state can
                    // be handed out from the dictionaries.
                    this.rasterizerStateCache?.Clear();
                    this.blendStateCache?.Clear();
                    this.depthStencilStateCache?.Clear();
                    this.inputLayoutCache?.Clear();
                }

                this.disposed = true;
            }
        }
    }
}
