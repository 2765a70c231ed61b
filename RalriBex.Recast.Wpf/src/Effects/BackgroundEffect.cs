/*
 * Replaces the background of video frames on the GPU. Each incoming frame is copied into a shared
 * texture, and a mask generator computes a mask from a crop-resized copy. A compute shader from
 * that generator then combines the frame, a background loaded from a file and the mask into an
 * output texture. SetFormat must run before ProcessFrame: its first call creates the DirectX 11
 * device and compute queue, and every call rebuilds the mask generator, the frame-sized textures,
 * the resource set, the pipeline and the helper objects. Changing the background file rebuilds
 * only the resource set and pipeline.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using RalriBex.Recast.Wpf.AI;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using SharpDX;
using SharpDX.Direct3D11;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;
using WaveEngine.Mathematics;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.DXGI.Resource;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;
using SamplerState = WaveEngine.Common.Graphics.SamplerState;
using Vector2 = WaveEngine.Mathematics.Vector2;

namespace RalriBex.Recast.Wpf.Effects
{
    public class BackgroundEffect : IVideoEffect
    {
        /// <summary>
        /// Width and height of the input texture in pixels, copied from its description each time
        /// the pipeline is rebuilt.
        /// </summary>
        private (uint, uint) dispatchSize;
        /// <summary>
        /// Set after the device is first created, so later SetFormat calls reuse the same device
        /// and queue.
        /// </summary>
        private bool initialized;
        private DX11GraphicsContext graphicsContext;
        private ResourceSet computeResourceSet;
        private ComputePipelineState computePipeline;
        private CommandQueue commandQueue;
        /// <summary>
        /// Created with the Shared option so the caller's device can open it and copy frames into
        /// it; inputTexture2D wraps the same native pointer for the engine.
        /// </summary>
        private SharpDX.Direct3D11.Texture2D inputNativeTexture;
        private DX11Texture inputTexture2D;
        /// <summary>
        /// Returned from every ProcessFrame call, so callers receive the same texture each frame
        /// until SetFormat replaces it.
        /// </summary>
        private SharpDX.Direct3D11.Texture2D outputNativeTexture;
        private WaveEngine.Common.Graphics.Texture outputTexture2D;
        private IMaskGenerator mask_generator;
        private TextureFromFile backgroundTexture2D;
        private FileEffectParameter fileParameter;
        private TextureCropResizeHelpers textureCropResizeHelpers;
        private TexturePostprocessing texturePostprocessing;
        private SamplerState sampler;
        private Shader maskComputeShaderState;

        public void SetFormat(VideoFormat format)
        {
            if (!initialized)
            {
                Initialize();
                initialized = true;
            }

            // The previous generator is released before a new one is built, so a format change
            // never leaves two models loaded.
            if (mask_generator != null)
            {
                mask_generator.Dispose();
                mask_generator = null;
            }

            // This must run before UpdateResourceSet, because UpdateComputePipeline reads the
            // generator's mask texture and creates its shader.
            mask_generator = new DeconvMaskGeneratorOnnx();
            mask_generator.Initialize(graphicsContext); // graphics context db mmust already be set

            UpdateResourceSet(new Size2(format.Width, format.Height));
            // The helper reads from inputTexture2D, which UpdateResourceSet has just replaced, so
            // it is created only after that call.
            textureCropResizeHelpers = new TextureCropResizeHelpers(graphicsContext, inputTexture2D, new Vector2(format.Width, format.Height), new Vector2(mask_generator.GetModelWidth(), mask_generator.GetModelHeight()));
            texturePostprocessing    = new TexturePostprocessing(graphicsContext, mask_generator.GetMaskTexture());
        }

        /// <summary>
        /// Runs once per instance; the background uses whatever file path is set at this point, and
        /// later changes go through FileParameter_PropertyChanged.
        /// </summary>
        private void Initialize()
        {
            this.graphicsContext = new DX11GraphicsContext();
            this.graphicsContext.CreateDevice();
            this.commandQueue = this.graphicsContext.Factory.CreateCommandQueue(CommandQueueType.Compute);

            backgroundTexture2D = new TextureFromFile(graphicsContext, fileParameter?.Value);
        }

        /// <summary>
        /// Releases the previous frame-sized textures and creates new ones of the given size, then
        /// rebuilds the pipeline that binds them.
        /// </summary>
        private void UpdateResourceSet(Size2 size)
        {
            outputNativeTexture?.Dispose();
            inputNativeTexture?.Dispose();
            outputTexture2D?.Dispose();
            inputTexture2D?.Dispose();

            // Unordered access lets the compute shader write the blended result; shader-resource
            // binding lets later stages read it.
            var textureDesc = new Texture2DDescription()
            {
                CpuAccessFlags    = CpuAccessFlags.None,
                Width             = size.Width,
                Height            = size.Height,
                Usage             = ResourceUsage.Default,
                Format            = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                ArraySize         = 1,
                BindFlags         = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                OptionFlags       = ResourceOptionFlags.None,
                MipLevels         = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            };
            outputNativeTexture = new SharpDX.Direct3D11.Texture2D(graphicsContext.DXDevice, textureDesc);
            outputTexture2D     = DX11Texture.FromDirectXTexture(graphicsContext, outputNativeTexture.NativePointer);

            var inputTextureDescShared = new Texture2DDescription()
            {
                CpuAccessFlags    = CpuAccessFlags.None,
                Width             = size.Width,
                Height            = size.Height,
                Usage             = ResourceUsage.Default,
                Format            = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                ArraySize         = 1,
                BindFlags         = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                OptionFlags       = ResourceOptionFlags.Shared,
                MipLevels         = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
            };

            this.inputNativeTexture = new SharpDX.Direct3D11.Texture2D(this.graphicsContext.DXDevice, inputTextureDescShared);
            this.inputTexture2D = DX11Texture.FromDirectXTexture(this.graphicsContext, this.inputNativeTexture.NativePointer);

            var samplerLinear = SamplerStates.AnisotropicClamp;
            this.sampler?.Dispose();
            // The sampler is replaced together with the textures so the resource set built next
            // never refers to a disposed one.
            this.sampler = this.graphicsContext.Factory.CreateSamplerState(ref samplerLinear);

            UpdateComputePipeline();
        }

        /// <summary>
        /// The layout declares three read-only textures in slots 0 to 2 (frame, background, mask),
        /// one read-write texture in slot 0 and one sampler in slot 0. The resource set below must
        /// list its objects in the same order. The method is called both from UpdateResourceSet and
        /// after a background change, so it reads the current fields each time.
        /// </summary>
        private void UpdateComputePipeline()
        {
            computeResourceSet?.Dispose();
            computePipeline?.Dispose();

            var inputTextureIndex                 = new LayoutElementDescription(0, ResourceType.Texture, ShaderStages.Compute);
            var inputBackgroundTextureIndex       = new LayoutElementDescription(1, ResourceType.Texture, ShaderStages.Compute);
            var maskTextureIndex                  = new LayoutElementDescription(2, ResourceType.Texture, ShaderStages.Compute);
            var outputTextureIndex                = new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute);
            var samplerIndex                      = new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute);
            var computeResourceLayoutDescription  = new ResourceLayoutDescription(inputTextureIndex, inputBackgroundTextureIndex, maskTextureIndex, outputTextureIndex, samplerIndex);
            var computeResourceLayout             = this.graphicsContext.Factory.CreateResourceLayout(ref computeResourceLayoutDescription);

            var computeResourceSetDescription     = new ResourceSetDescription(
               computeResourceLayout,
               this.inputTexture2D,
               this.backgroundTexture2D.Texture2D,
               this.mask_generator.GetMaskTexture(),
               this.outputTexture2D,
               this.sampler
            );

            this.computeResourceSet = this.graphicsContext.Factory.CreateResourceSet(ref computeResourceSetDescription);
            // For a 1280 by 720 format this is (1280, 720), and the dispatch covers that area in 8
            // by 8 tiles.
            this.dispatchSize = (this.inputTexture2D.Description.Width, this.inputTexture2D.Description.Height);

            this.maskComputeShaderState?.Dispose();
            this.maskComputeShaderState = this.mask_generator.CreateMaskShader(this.graphicsContext);
            var computePipelineDescription = new ComputePipelineDescription()
            {
                shaderDescription = new ComputeShaderStateDescription()
                {
                    ComputeShader = maskComputeShaderState,
                },
                ResourceLayouts = new ResourceLayout[] {
                    computeResourceLayout,
                }
            };
            this.computePipeline = this.graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);
        }

        /// <summary>
        /// The frame belongs to the caller's device, so it is copied through the shared handle of
        /// inputNativeTexture. The flush submits that copy before this effect's device reads the
        /// texture. The steps that follow are: update the background, produce the model-sized
        /// input, compute and post-process the mask, then run the blending shader.
        /// </summary>
        public Texture2D ProcessFrame(Texture2D frame)
        {
            using (var resource = this.inputNativeTexture.QueryInterface<Resource>())
            {
                using (var sharedTexture = frame.Device.OpenSharedResource<Texture2D>(resource.SharedHandle))
                {
                    frame.Device.ImmediateContext.CopyResource(frame, sharedTexture);
                    frame.Device.ImmediateContext.Flush();
                }
            }

            // Lets a video background advance before the blend samples it.
            backgroundTexture2D?.Update();

            // The order matters, because the mask must exist before the blend shader reads it from
            // slot 2.
            Texture2D cropResized = textureCropResizeHelpers.CropResizeToRGBA32();
            mask_generator.ComputeMask(cropResized);
            texturePostprocessing.Run();

            CommandBuffer commandBuffer = this.commandQueue.CommandBuffer();
            commandBuffer.Begin();
            commandBuffer.SetComputePipelineState(this.computePipeline);
            commandBuffer.SetResourceSet(this.computeResourceSet);
            commandBuffer.Dispatch2D(dispatchSize.Item1, dispatchSize.Item2, 8, 8);
            commandBuffer.End();
            commandBuffer.Commit();
            this.commandQueue.Submit();
            // Waiting here makes the call synchronous, so the output is complete when it is
            // returned.
            this.commandQueue.WaitIdle();

            graphicsContext.DXDevice.ImmediateContext.Flush();

            return this.outputNativeTexture;
        }

        public void SetParameters(IEnumerable<IEffectParameter> parameters)
        {
            // The parameter is found by the name declared in Parameters, and First throws
            // InvalidOperationException if no parameter has that name.
            this.fileParameter = parameters.First(x => x.Name == Parameters().First().Name) as FileEffectParameter;
            this.fileParameter.PropertyChanged += FileParameter_PropertyChanged;
        }

        /// <summary>
        /// A new background is loaded before the old one is disposed, and the resource set is
        /// rebuilt so it no longer refers to the disposed texture. Before the first SetFormat there
        /// is no device yet; Initialize then loads the chosen file.
        /// </summary>
        private void FileParameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileEffectParameter.Value) && initialized)
            {
                var texture = new TextureFromFile(graphicsContext, fileParameter?.Value);
                backgroundTexture2D?.Dispose();
                backgroundTexture2D = texture;
                UpdateComputePipeline();
            }
        }

        /// <summary>
        /// The dialog filter lists image and video types, in the usual label|patterns form.
        /// </summary>
        public static IEnumerable<IEffectParameter> Parameters()
        {
            return new IEffectParameter[] {
                new FileEffectParameter { Name = "Background file", AllowedExtensions = "Photo or video files (*.jpg;*.png;*.mp4;*.mkv)|*.jpg;*.png;*.mp4;*.mkv" },
            };
        }

        /// <summary>
        /// The parameter handler is removed first so a late file change cannot rebuild the pipeline
        /// on released objects. The graphics context is released last, after everything created
        /// from it. The fields are nulled so a second call does nothing beyond the null checks.
        /// </summary>
        public void Dispose()
        {
            if (fileParameter != null)
            {
                fileParameter.PropertyChanged -= FileParameter_PropertyChanged;
            }

            mask_generator?.Dispose();
            outputNativeTexture?.Dispose();
            inputNativeTexture?.Dispose();
            backgroundTexture2D?.Dispose();
            outputTexture2D?.Dispose();
            inputTexture2D?.Dispose();
            computeResourceSet?.Dispose();
            computePipeline?.Dispose();
            sampler?.Dispose();
            maskComputeShaderState?.Dispose();
            commandQueue?.Dispose();
            graphicsContext?.Dispose();

            mask_generator = null;
            outputNativeTexture = null;
            inputNativeTexture = null;
            backgroundTexture2D = null;
            outputTexture2D = null;
            inputTexture2D = null;
            computeResourceSet = null;
            computePipeline = null;
            sampler = null;
            maskComputeShaderState = null;
            commandQueue = null;
            graphicsContext = null;
        }
    }
}
