// GameBoy: four shades of green on a coarse pixel grid, like the original Game Boy.
// Bindings (BaseComputeShaderEffect's default): t0 frame, u0 output, s0 linear clamp sampler.
Texture2D<float4> input : register(t0);
RWTexture2D<float4> output : register(u0);
SamplerState linearSampler : register(s0);
float Luminance(float3 c)
{
    return dot(c, float3(0.299, 0.587, 0.114));
}

[numthreads(8, 8, 1)]
void CS(uint3 id : SV_DispatchThreadID)
{
    uint width, height;
    output.GetDimensions(width, height);
    if (id.x >= width || id.y >= height)
    {
        return;
    }

    static const float3 shades[4] =
    {
        float3(0.059, 0.220, 0.059), float3(0.188, 0.384, 0.188), float3(0.545, 0.675, 0.059), float3(0.608, 0.737, 0.059),
    };
    uint2 cell = min((id.xy / 4) * 4 + 2, uint2(width - 1, height - 1));
    uint shade = min((uint)(Luminance(input[cell].rgb) * 4), 3);
    output[id.xy] = float4(shades[shade], 1);
}
