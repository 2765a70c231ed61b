/*
 * Runs a compute shader over each captured video frame and writes the result to a GPU output
 * texture. The shader combines the frame with a background picture or video and a fixed mask
 * image. SetFormat must be called before ProcessFrame. Its first call creates the device, compiles
 * the shader and loads both textures. Every call then rebuilds the frame-sized input and output
 * textures, and after them the pipeline. ProcessFrame copies the frame into the shared input
 * texture, advances the background and mask, dispatches the shader and returns the output texture.
 * SetParameters hooks the file parameter, so that choosing a new background rebuilds the pipeline
 * around it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RalriBex.Recast.Wpf.Models;
using RalriBex.Recast.Wpf.Models.Parameters;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace RalriBex.Recast.Wpf.Effects;

public class TestWaveEngineEffect : IVideoEffect
{
    /// <summary>
    /// Set after the first Initialize; it also gates the file-change handler, because before then
    /// no device exists.
    /// </summary>
    private bool initialized;
    private DX11GraphicsContext graphicsContext;
    private ResourceSet computeResourceSet;
    private ComputePipelineState computePipeline;
    private WaveEngine.Common.Graphics.SamplerState samplerState;
    private Shader shader;
    private ShaderDescription shaderDescriptor;
    private CommandQueue commandQueue;

    /// <summary>
    /// The native D3D11 texture that frames are copied into, and below it the WaveEngine wrapper
    /// over the same pointer, which the shader reads.
    /// </summary>
    private SharpDX.Direct3D11.Texture2D inputNativeTexture;
    private DX11Texture inputTexture2D;
    /// <summary>
    /// The native output texture that ProcessFrame returns, followed by its WaveEngine wrapper,
    /// which the shader writes.
    /// </summary>
    private Texture2D outputNativeTexture;
    private WaveEngine.Common.Graphics.Texture outputTexture2D;
    private TextureFromFile maskTexture2D;
    private TextureFromFile backgroundTexture2D;
    /// <summary>
    /// Filled in by SetParameters and read by Initialize to pick the first background file.
    /// </summary>
    private FileEffectParameter fileParameter;

    /// <summary>
    /// Later calls with a new size reallocate only the frame-sized textures and the pipeline; the
    /// device, shader bytecode, background and mask are kept.
    /// </summary>
    public void SetFormat(RalriBex.Recast.Wpf.Models.VideoFormat format)
    {
        if (!this.initialized)
        {
            this.Initialize();
            this.initialized = true;
        }
        // A 1920 by 1080 format, for example, gives an input and an output texture of 1920 by 1080
        // BGRA pixels each.
        this.UpdateResourceSet(new Size2(format.Width, format.Height));
    }

    /// <summary>
    /// Creates the device, compiles the "CS" entry point and loads the background and mask; it runs
    /// once, from the first SetFormat.
    /// </summary>
    private void Initialize()
    {
        this.graphicsContext = new DX11GraphicsContext();
        this.graphicsContext.CreateDevice();

        var shaderSource = File.ReadAllText(@"Effects\Shaders\TestWaveEngineEffect.fx");

        var parameters = new CompilerParameters
        {
            CompilationMode = CompilationMode.None,
            Profile = GraphicsProfile.Level_11_0
        };

        var compilationResult = this.graphicsContext.ShaderCompile(shaderSource, "CS", ShaderStages.Compute, parameters);

        // The description is kept so that UpdateComputePipeline can create a fresh shader object
        // on every rebuild without compiling again.
        this.shaderDescriptor = new ShaderDescription(ShaderStages.Compute, "CS", compilationResult.ByteCode);
        this.commandQueue = this.graphicsContext.Factory.CreateCommandQueue(CommandQueueType.Compute);
        // If SetParameters has not run yet, fileParameter is null and TextureFromFile falls back
        // to a 1 by 1 blank texture.
        this.backgroundTexture2D = new TextureFromFile(this.graphicsContext, fileParameter?.Value);
        this.maskTexture2D = new TextureFromFile(this.graphicsContext, @"Effects\Resources\TestMask.jpg");
    }

    /// <summary>
    /// The old textures are disposed first, so an output texture returned by an earlier
    /// ProcessFrame is no longer valid after a size change.
    /// </summary>
    private void UpdateResourceSet(Size2 size)
    {
        // Textures
        this.outputNativeTexture?.Dispose();
        this.inputNativeTexture?.Dispose();
        this.outputTexture2D?.Dispose();
        this.inputTexture2D?.Dispose();

        // UnorderedAccess lets the compute shader write the output. The 8-bit BGRA format matches
        // the input texture.
        var outputNativeTextureDesc = new Texture2DDescription()
        {
            CpuAccessFlags = CpuAccessFlags.None,
            Width = size.Width,
            Height = size.Height,
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            Format = Format.B8G8R8A8_UNorm,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            OptionFlags = ResourceOptionFlags.None,
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0)
        };
        this.outputNativeTexture = new Texture2D(graphicsContext.DXDevice, outputNativeTextureDesc);
        // The wrapper shares the native pointer, so what the shader writes is exactly what
        // ProcessFrame hands back.
        this.outputTexture2D = DX11Texture.FromDirectXTexture(this.graphicsContext, this.outputNativeTexture.NativePointer);

        // Uses the same size and format as the output, so the shader can map input pixels to
        // output pixels one to one.
        var inputNativeTextureDesc = new Texture2DDescription()
        {
            CpuAccessFlags = CpuAccessFlags.None,
            Width = size.Width,
            Height = size.Height,
            Usage = SharpDX.Direct3D11.ResourceUsage.Default,
            Format = Format.B8G8R8A8_UNorm,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            OptionFlags = ResourceOptionFlags.Shared,  // This line is important, otherwise the window capture fails (it must return a texture with shared resource)   
            MipLevels = 1,
            SampleDescription = new SampleDescription(1, 0)
        };
        this.inputNativeTexture = new Texture2D(graphicsContext.DXDevice, inputNativeTextureDesc);
        this.inputTexture2D = DX11Texture.FromDirectXTexture(this.graphicsContext, this.inputNativeTexture.NativePointer);

        // update resource set
        this.UpdateComputePipeline();
    }

    /// <summary>
    /// Rebuilds the sampler, layout, resource set, shader and pipeline. It runs after each size
    /// change and each background change, because the resource set is bound to specific texture
    /// objects.
    /// </summary>
    private void UpdateComputePipeline()
    {
        this.computeResourceSet?.Dispose();
        this.computePipeline?.Dispose();

        var desc = SamplerStates.LinearClamp;
        this.samplerState?.Dispose();
        this.samplerState = this.graphicsContext.Factory.CreateSamplerState(ref desc);

        // The order here must match the order of the resource set below and the shader's
        // registers. Input, background and mask are read at texture slots 0 to 2; the output is
        // read-write at slot 0; the linear clamp sampler is at slot 0.
        ResourceLayoutDescription resourceLayoutDescription = new ResourceLayoutDescription(
                new LayoutElementDescription(0u, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(1u, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(2u, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.Sampler, ShaderStages.Compute)
            );

        ResourceLayout computeResourceLayout = this.graphicsContext.Factory.CreateResourceLayout(ref resourceLayoutDescription);

        // The resources are listed in layout order: input, background, mask, output, sampler.
        var computeResourceSetDescription = new ResourceSetDescription(
            computeResourceLayout,
            this.inputTexture2D,
            this.backgroundTexture2D.Texture2D,
            this.maskTexture2D.Texture2D,
            this.outputTexture2D,
            samplerState);

        this.computeResourceSet = this.graphicsContext.Factory.CreateResourceSet(ref computeResourceSetDescription);

        this.shader?.Dispose();
        this.shader = this.graphicsContext.Factory.CreateShader(ref this.shaderDescriptor);
        var computePipelineDescription = new ComputePipelineDescription()
        {
            shaderDescription = new ComputeShaderStateDescription
            {
                ComputeShader = shader
            },
            ResourceLayouts = new[]
            {
                computeResourceLayout,
            }
        };
        this.computePipeline = this.graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);
    }

    /// <summary>
    /// The frame may live on a different device from the effect's own. It is therefore copied
    /// through the shared handle of the input texture instead of being bound directly.
    /// </summary>
    public SharpDX.Direct3D11.Texture2D ProcessFrame(SharpDX.Direct3D11.Texture2D frame)
    {
        // Opening the shared handle on the frame's device gives a second view of the input
        // texture's memory there. Both temporary objects are released after the copy, and the
        // input texture itself remains.
        using(var resource = this.inputNativeTexture.QueryInterface<SharpDX.DXGI.Resource>())
        using(var texture2D = frame.Device.OpenSharedResource<SharpDX.Direct3D11.Texture2D>(resource.SharedHandle))
        {
            // The frame is the source and the opened texture is the destination. The frame needs
            // the size and format set by the last SetFormat for this copy to match.
            frame.Device.ImmediateContext.CopyResource(frame, texture2D);
        }

        // Update textures. Important to review WaveEngine calls order
        this.backgroundTexture2D?.Update();
        this.maskTexture2D?.Update();

        var commandBuffer = this.commandQueue.CommandBuffer();
        commandBuffer.Begin();
        commandBuffer.SetComputePipelineState(this.computePipeline);
        commandBuffer.SetResourceSet(this.computeResourceSet);
        // The dispatch covers the frame's pixel dimensions, for example 1280 by 720.
        commandBuffer.Dispatch2D((uint)frame.Description.Width, (uint)frame.Description.Height);
        commandBuffer.End();
        commandBuffer.Commit();
        this.commandQueue.Submit();
        // Blocks until the shader has finished, so the output texture is complete when it is
        // returned.
        this.commandQueue.WaitIdle();

        // Sends any pending commands on the effect's own device context before the output is
        // handed to the caller.
        this.graphicsContext.DXDevice.ImmediateContext.Flush();
        
        // Returns the same texture object on every call; the effect owns it and disposes it on
        // resize or in Dispose.
        return this.outputNativeTexture;
    }

    /// <summary>
    /// Looks up the parameter named like the single entry of Parameters(). First throws if no such
    /// parameter exists, and the cast throws if it is not a FileEffectParameter.
    /// </summary>
    public void SetParameters (IEnumerable<IEffectParameter> parameters)
    {
        this.fileParameter = (FileEffectParameter)parameters.First(x => x.Name == Parameters().First().Name);
        this.fileParameter.PropertyChanged += this.FileParameter_PropertyChanged;
    }

    /// <summary>
    /// Reacts only to changes of Value once initialized. It builds the new background before
    /// disposing the old one, then rebuilds the pipeline, whose resource set still points at the
    /// old texture.
    /// </summary>
    private void FileParameter_PropertyChanged (object sender, PropertyChangedEventArgs e)
    {
        // Before the first SetFormat there is no device yet; Initialize then loads the chosen file.
        if (e.PropertyName == nameof(FileEffectParameter.Value) && this.initialized)
        {
            var newBackground = new TextureFromFile(this.graphicsContext, fileParameter?.Value);
            this.backgroundTexture2D?.Dispose();
            this.backgroundTexture2D = newBackground;
            this.UpdateComputePipeline();
        }
    }

    /// <summary>
    /// Declares the one parameter this effect takes; SetParameters finds it again by its name.
    /// </summary>
    public static IEnumerable<IEffectParameter> Parameters ()
    {
        return new[]
        {
            new FileEffectParameter
            {
                Name = "Background file",
                AllowedExtensions = "Photo or video files (*.jpg;*.png;*.mp4;*.mkv)|*.jpg;*.png;*.mp4;*.mkv"
            }
        };
    }

    /// <summary>
    /// Unsubscribes first, so a later file change cannot reach released objects. The graphics
    /// context is disposed last, after everything created from it.
    /// </summary>
    public void Dispose()
    {
        if (this.fileParameter != null)
        {
            this.fileParameter.PropertyChanged -= this.FileParameter_PropertyChanged;
        }

        this.outputNativeTexture?.Dispose();
        this.inputNativeTexture?.Dispose();
        this.backgroundTexture2D?.Dispose();
        this.maskTexture2D?.Dispose();
        this.outputTexture2D?.Dispose();
        this.inputTexture2D?.Dispose();
        this.computeResourceSet?.Dispose();
        this.computePipeline?.Dispose();
        this.samplerState?.Dispose();
        this.shader?.Dispose();
        this.commandQueue?.Dispose();
        this.graphicsContext?.Dispose();

        // Clearing the fields makes the null-conditional disposals above safe to run again.
        this.outputNativeTexture = null;
        this.inputNativeTexture = null;
        this.backgroundTexture2D = null;
        this.maskTexture2D = null;
        this.outputTexture2D = null;
        this.inputTexture2D = null;
        this.computeResourceSet = null;
        this.computePipeline = null;
        this.samplerState = null;
        this.shader = null;
        this.commandQueue = null;
        this.graphicsContext = null;
    }
}
