/*
 * Builds a DX11 resource layout of eight compute-stage slots of one resource type, fills it with
 * resources created without running their constructors, and passes if creating and disposing the
 * DX11ResourceSet throws nothing.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using WaveEngine.Common.Graphics;
using WaveEngine.DirectX11;
using Xunit;

namespace RalriBex.Recast.Wpf.Tests
{
    public class ResourceSetTests
    {
        // Direct3D 11 does not run here: the resources carry no native objects, which the binding
        // tables only hold on to.
        [Theory]
        [InlineData(ResourceType.ConstantBuffer)]
        [InlineData(ResourceType.Texture)]
        [InlineData(ResourceType.SamplerState)]
        [InlineData(ResourceType.TextureReadWrite)]
        public void SlotsWithGapsInMoreThanSixRunsAllBind(ResourceType type)
        {
            // Slots 0, 2, 4 and so on up to 14 each leave a gap, so the eight bindings form eight
            // separate runs.
            var elements = Enumerable.Range(0, 8).Select(i => new LayoutElementDescription((uint)(i * 2), type, ShaderStages.Compute)).ToArray();
            var layoutDescription = new ResourceLayoutDescription(elements);
            var layout = new DX11ResourceLayout(ref layoutDescription);
            var resourceType = type == ResourceType.ConstantBuffer ? typeof(DX11Buffer) : type == ResourceType.SamplerState ? typeof(DX11SamplerState) : typeof(DX11Texture);
            // GetUninitializedObject skips the constructors, so no graphics device is needed and
            // every field keeps its default value.
            var resources = elements.Select(e => (GraphicsResource)RuntimeHelpers.GetUninitializedObject(resourceType)).ToArray();
            var description = new ResourceSetDescription(layout, resources);

            using var set = new DX11ResourceSet(ref description);
        }
    }
}
