/*
 * Runs three compute passes over a single-channel float mask texture on the GPU each time Run is
 * called. The dilate pass binds the mask and dilateOutputTexture. The erode pass binds the mask,
 * the dilate result and erodeOutputTexture. The steady pass binds the erode result, a
 * WINDOW_SIZE-slice texture array and steadyOutputTexture, which is then copied back over the
 * mask. The constructor sizes every intermediate resource from the mask, compiles the three
 * shaders from files and builds one resource set per pass. Run advances a ring index in a constant
 * buffer before each batch and blocks until the queue is idle.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WaveEngine.Common.Graphics;
using WaveEngine.Common.Graphics.VertexFormats;
using WaveEngine.DirectX11;
using Buffer = WaveEngine.Common.Graphics.Buffer;

namespace RalriBex.Recast.Wpf.AI
{
    public class TexturePostprocessing
    {
        /// <summary>
        /// Number of slices in windowTextureArray and the modulus of window.currentIndex, so the
        /// index cycles through 0 to 3; the same value is sent to the steady shader as windowSize.
        /// </summary>
        private const int WINDOW_SIZE = 4;
        /// <summary>
        /// Every dispatch in Run passes SHADER_GRID_SIZE / 4 = 8 as both of its last two arguments.
        /// </summary>
        private const uint SHADER_GRID_SIZE = 32;

        /// <summary>
        /// Mirror of the constant buffer bound at slot 0 of the steady pass; Size = 16 pads the two
        /// ints at offsets 0 and 4 to a full 16 bytes, the granularity Direct3D 11 requires for
        /// constant buffer sizes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct SteadyParameters
        {
            [FieldOffset(0)]
            public int windowSize;
            [FieldOffset(4)]
            public int width;
        }

        /// <summary>
        /// Constant buffer bound at slot 1 of the steady pass, padded to 16 bytes for the same
        /// reason; only currentIndex at offset 0 carries data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct Window
        {
            [FieldOffset(0)]
            public int currentIndex;
        }

        DX11GraphicsContext graphicsContext;

        CompilerParameters parameters;

        /// <summary>
        /// The caller's mask texture, bound as the read-only input of the dilate and erode passes
        /// and overwritten with the steady result at the end of every Run.
        /// </summary>
        Texture inputTexture;
        Texture dilateOutputTexture;

        Buffer SteadyParametersBuffer;
        Buffer CurrentLocalWindowBuffer;

        Texture erodeOutputTexture;
        /// <summary>
        /// Has WINDOW_SIZE slices, is bound read-write only to the steady pass and is never
        /// cleared, so whatever the shader writes there carries over from one Run to the next.
        /// </summary>
        Texture windowTextureArray;

        Texture steadyOutputTexture;

        /// <summary>
        /// CPU copies of the two constant buffers: steadyParams is uploaded once in the
        /// constructor, and window is uploaded again at the start of each Run.
        /// </summary>
        SteadyParameters steadyParams;
        Window window;

        //Dilate Shader
        ComputePipelineState dilateCSPipelineState;
        //Erode Shader
        ComputePipelineState erodeCSPipelineState;
        //Steady Shader
        ComputePipelineState steadyCSPipelineState;

        /// <summary>
        /// One resource set per pass, each listing its resources in the same order as the layout
        /// elements it was built against.
        /// </summary>
        ResourceSet dilateResourceSet;
        ResourceSet erodeResourceSet;
        ResourceSet steadyResourceSet;

        CommandQueue computeCommandQueue;

        (uint, uint) dispatchSize;

        /// <summary>
        /// Every resource is sized from maskTexture's description here, so the mask must keep its
        /// width and height for the object's lifetime; a shader that fails to compile throws out of
        /// the constructor.
        /// </summary>
        public TexturePostprocessing(DX11GraphicsContext graphicsContext, Texture maskTexture)
        {
            this.graphicsContext = graphicsContext;
            this.inputTexture = maskTexture;

            // Shared by the three single-channel float textures; UnorderedAccess lets a pass write
            // them and ShaderResource lets them be read.
            var textureDescription = new TextureDescription
            {
                Type = TextureType.Texture2D,
                Usage = ResourceUsage.Default,
                Flags = TextureFlags.UnorderedAccess | TextureFlags.ShaderResource,
                Format = PixelFormat.R32_Float,
                Width = maskTexture.Description.Width,
                Height = maskTexture.Description.Height,
                Depth = 1,
                MipLevels = 1,
                ArraySize = 1,
                Faces = 1,
                CpuAccess = ResourceCpuAccess.None,
                SampleCount = TextureSampleCount.None
            };

            dilateOutputTexture = graphicsContext.Factory.CreateTexture(ref textureDescription);
            erodeOutputTexture = graphicsContext.Factory.CreateTexture(ref textureDescription);
            steadyOutputTexture = graphicsContext.Factory.CreateTexture(ref textureDescription);

            // Unsafe.SizeOf returns 16 here because of the explicit Size on both structs.
            var parametersBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<SteadyParameters>(), BufferFlags.ConstantBuffer, ResourceUsage.Default, ResourceCpuAccess.None, 0);
            SteadyParametersBuffer = graphicsContext.Factory.CreateBuffer(ref parametersBufferDescription);

            var windowBufferDescription = new BufferDescription((uint)Unsafe.SizeOf<Window>(), BufferFlags.ConstantBuffer, ResourceUsage.Default, ResourceCpuAccess.None, 0);
            CurrentLocalWindowBuffer = graphicsContext.Factory.CreateBuffer(ref windowBufferDescription);

            var textureArrayDescription = new TextureDescription
            {
                Type = TextureType.Texture2DArray,
                Usage = ResourceUsage.Default,
                Flags = TextureFlags.UnorderedAccess | TextureFlags.ShaderResource,
                Format = PixelFormat.R32_Float,
                Width = maskTexture.Description.Width,
                Height = maskTexture.Description.Height,
                Depth = 1,
                MipLevels = 1,
                ArraySize = WINDOW_SIZE,
                Faces = 1,
                CpuAccess = ResourceCpuAccess.None,
                SampleCount = TextureSampleCount.None
            };

            windowTextureArray = graphicsContext.Factory.CreateTexture(ref textureArrayDescription);

            parameters = new CompilerParameters()
            {
                CompilationMode = CompilationMode.None,
                Profile = GraphicsProfile.Level_11_0
            };

            // Pixel width and height, used as the first two arguments of every Dispatch2D call in
            // Run.
            dispatchSize = (maskTexture.Description.Width, maskTexture.Description.Height);

            var shader = CompileShader("AI/Video/Shaders/DilateCS.fx");
            // Index 0 appears twice because read-only textures and read-write textures are
            // numbered separately.
            ResourceLayoutDescription resourceLayoutDescription = new ResourceLayoutDescription(new LayoutElementDescription[]
            {
                new LayoutElementDescription(0, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute)
            });

            var resourceLayout = graphicsContext.Factory.CreateResourceLayout(ref resourceLayoutDescription);

            // Binds inputTexture to the read-only slot and dilateOutputTexture to read-write slot
            // 0.
            var resourceSetDescription = new ResourceSetDescription(resourceLayout, inputTexture, dilateOutputTexture);
            dilateResourceSet = graphicsContext.Factory.CreateResourceSet(ref resourceSetDescription);

            ComputePipelineDescription computePipelineDescription = new ComputePipelineDescription
            {
                shaderDescription = new ComputeShaderStateDescription
                {
                    ComputeShader = shader
                },
                ResourceLayouts = new ResourceLayout[]
                {
                    resourceLayout
                }
            };

            this.dilateCSPipelineState = graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);

            shader = CompileShader("AI/Video/Shaders/ErodeCS.fx");
            resourceLayoutDescription = new ResourceLayoutDescription(new LayoutElementDescription[]
            {
                new LayoutElementDescription(0, ResourceType.Texture, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureReadWrite, ShaderStages.Compute)
            });

            resourceLayout = graphicsContext.Factory.CreateResourceLayout(ref resourceLayoutDescription);

            // The erode pass sees the original mask, the dilate result at read-write slot 0 and
            // its own output at read-write slot 1.
            resourceSetDescription = new ResourceSetDescription(resourceLayout, inputTexture, dilateOutputTexture, erodeOutputTexture);
            erodeResourceSet = graphicsContext.Factory.CreateResourceSet(ref resourceSetDescription);

            computePipelineDescription = new ComputePipelineDescription
            {
                shaderDescription = new ComputeShaderStateDescription
                {
                    ComputeShader = shader
                },
                ResourceLayouts = new ResourceLayout[]
                {
                    resourceLayout
                },
                ThreadGroupSizeZ = 1
            };

            this.erodeCSPipelineState = graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);

            shader = CompileShader("AI/Video/Shaders/SteadyCS.fx");
            // Two constant buffers followed by three read-write textures: the erode result, the
            // window array and the steady output.
            resourceLayoutDescription = new ResourceLayoutDescription(new LayoutElementDescription[]
            {
                new LayoutElementDescription(0, ResourceType.ConstantBuffer, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.ConstantBuffer, ShaderStages.Compute),
                new LayoutElementDescription(0, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(1, ResourceType.TextureReadWrite, ShaderStages.Compute),
                new LayoutElementDescription(2, ResourceType.TextureReadWrite, ShaderStages.Compute)
            });

            resourceLayout = graphicsContext.Factory.CreateResourceLayout(ref resourceLayoutDescription);

            resourceSetDescription = new ResourceSetDescription(resourceLayout, SteadyParametersBuffer, CurrentLocalWindowBuffer, erodeOutputTexture, windowTextureArray, steadyOutputTexture);
            steadyResourceSet = graphicsContext.Factory.CreateResourceSet(ref resourceSetDescription);

            computePipelineDescription = new ComputePipelineDescription
            {
                shaderDescription = new ComputeShaderStateDescription
                {
                    ComputeShader = shader
                },
                ResourceLayouts = new ResourceLayout[]
                {
                    resourceLayout
                },
                ThreadGroupSizeZ = 1
            };

            this.steadyCSPipelineState = graphicsContext.Factory.CreateComputePipeline(ref computePipelineDescription);

            this.steadyParams = new SteadyParameters
            {
                windowSize = WINDOW_SIZE,
                width = (int)maskTexture.Description.Width
            };

            // steadyParams never changes afterwards, so this is its only upload.
            this.graphicsContext.UpdateBufferData(this.SteadyParametersBuffer, ref this.steadyParams);

            this.window = new Window
            {
                currentIndex = 0
            };

            // Run increments before uploading, so the first Run uses index 1, and index 0 is first
            // used on the fourth call.
            this.graphicsContext.UpdateBufferData(this.CurrentLocalWindowBuffer, ref this.window);

            // A single Graphics-type queue carries all three compute dispatches and the final
            // copy.
            this.computeCommandQueue = graphicsContext.Factory.CreateCommandQueue(CommandQueueType.Graphics);
        }

        /// <summary>
        /// Reads the shader source through a relative path, which File.ReadAllText resolves against
        /// the process's current directory. It then compiles the CS entry point with the shared
        /// parameters and wraps the bytecode in a compute Shader.
        /// </summary>
        private Shader CompileShader(string filename)
        {
            string shaderSource = File.ReadAllText(filename);
            string entryPoint = "CS";

            var compilationResult = this.graphicsContext.ShaderCompile(
                shaderSource,
                entryPoint: entryPoint,
                ShaderStages.Compute,
                parameters: parameters);

            // Compilation errors surface as a plain System.Exception carrying the compiler
            // message.
            if (compilationResult.HasErrors)
            {
                throw new System.Exception(compilationResult.Message);
            }

            ShaderDescription shaderDescription = new ShaderDescription(ShaderStages.Compute, entryPoint, compilationResult.ByteCode);
            return this.graphicsContext.Factory.CreateShader(ref shaderDescription);
        }

        /// <summary>
        /// Records dilate, erode, steady and a copy into one command buffer, submits it, then
        /// blocks until the queue is idle, so inputTexture already holds the processed mask when
        /// this returns.
        /// </summary>
        public void Run()
        {
            // Advances the ring index before use: from 3, 3 + 1 = 4 and 4 % 4 = 0, so it wraps to
            // 0.
            this.window.currentIndex++;
            this.window.currentIndex %= WINDOW_SIZE;

            // Uploaded before recording so the steady dispatch in this batch sees the new index.
            this.graphicsContext.UpdateBufferData(this.CurrentLocalWindowBuffer, ref this.window);

            CommandBuffer computeCommandBuffer = this.computeCommandQueue.CommandBuffer();

            computeCommandBuffer.Begin();

            //Dilate
            computeCommandBuffer.SetComputePipelineState(this.dilateCSPipelineState);
            computeCommandBuffer.SetResourceSet(this.dilateResourceSet);

            // Order matters: erode binds dilateOutputTexture and steady binds erodeOutputTexture,
            // so each pass must be recorded after the one whose output it uses.
            computeCommandBuffer.Dispatch2D(this.dispatchSize.Item1, this.dispatchSize.Item2, SHADER_GRID_SIZE / 4, SHADER_GRID_SIZE / 4);

            //Erode
            computeCommandBuffer.SetComputePipelineState(this.erodeCSPipelineState);
            computeCommandBuffer.SetResourceSet(this.erodeResourceSet);

            computeCommandBuffer.Dispatch2D(this.dispatchSize.Item1, this.dispatchSize.Item2, SHADER_GRID_SIZE / 4, SHADER_GRID_SIZE / 4);

            //Steady
            computeCommandBuffer.SetComputePipelineState(this.steadyCSPipelineState);
            computeCommandBuffer.SetResourceSet(this.steadyResourceSet);

            computeCommandBuffer.Dispatch2D(this.dispatchSize.Item1, this.dispatchSize.Item2, SHADER_GRID_SIZE / 4, SHADER_GRID_SIZE / 4);

            // Copying after the steady dispatch replaces the caller's mask in place, so the next
            // Run dilates this result.
            computeCommandBuffer.CopyTextureDataTo(this.steadyOutputTexture, this.inputTexture);
            computeCommandBuffer.End();
            computeCommandBuffer.Commit();

            this.computeCommandQueue.Submit();
            // WaitIdle makes Run synchronous; without it the caller could read inputTexture before
            // the copy has completed.
            this.computeCommandQueue.WaitIdle();
        }
    }
}
