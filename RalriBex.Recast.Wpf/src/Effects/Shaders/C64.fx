// C64: each pixel of a 4 x 4 grid takes the nearest colour of the Commodore 64 palette.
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

    static const float3 palette[16] =
    {
        float3(0.000, 0.000, 0.000), float3(1.000, 1.000, 1.000), float3(0.533, 0.000, 0.000), float3(0.667, 1.000, 0.933),
        float3(0.800, 0.267, 0.800), float3(0.000, 0.800, 0.333), float3(0.000, 0.000, 0.667), float3(0.933, 0.933, 0.467),
        float3(0.867, 0.533, 0.333), float3(0.400, 0.267, 0.000), float3(1.000, 0.467, 0.467), float3(0.200, 0.200, 0.200),
        float3(0.467, 0.467, 0.467), float3(0.667, 1.000, 0.400), float3(0.000, 0.533, 1.000), float3(0.733, 0.733, 0.733),
    };
    uint2 cell = min((id.xy / 4) * 4 + 2, uint2(width - 1, height - 1));
    float4 color = input[cell];
    float3 best = palette[0];
    float bestDistance = 4;
    for (int i = 0; i < 16; i++)
    {
        float3 d = color.rgb - palette[i];
        float distance = dot(d, d);
        if (distance < bestDistance)
        {
            bestDistance = distance;
            best = palette[i];
        }
    }

    output[id.xy] = float4(best, 1);
}
