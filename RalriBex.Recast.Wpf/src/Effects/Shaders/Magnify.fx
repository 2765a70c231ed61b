// Magnify: a convex lens in the centre enlarges what is under it.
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

    float2 size = float2(width, height);
    float2 uv = (id.xy + 0.5) / size;
    float2 offset = (uv - 0.5) * size;
    float radius = 0.3 * min(width, height);
    float distance = length(offset);
    if (distance < radius)
    {
        // Inside the lens, pixels are drawn from closer to the centre the nearer they are to it.
        offset *= distance / radius;
        uv = 0.5 + offset / size;
    }

    output[id.xy] = input.SampleLevel(linearSampler, uv, 0);
}
