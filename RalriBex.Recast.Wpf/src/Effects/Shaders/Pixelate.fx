// Pixelate: the picture made of 16 x 16 pixel blocks, each the colour of its centre.
// Bindings (BaseComputeShaderEffect's default): t0 frame, u0 output, s0 linear clamp sampler.
Texture2D<float4> input : register(t0);
RWTexture2D<float4> output : register(u0);
SamplerState linearSampler : register(s0);

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    const uint block = 16;
    uint2 center = min((id.xy / block) * block + block / 2, uint2(width - 1, height - 1));
    output[id.xy] = input[center];
}
