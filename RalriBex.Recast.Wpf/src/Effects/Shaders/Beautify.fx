// Beautify: soft skin. Each pixel is blended, by the smoothness, with an edge-preserving
// (bilateral) blur of its neighbourhood, so skin is smoothed while edges stay sharp.
// Bindings: b0 parameters, t0 frame, u0 output, s0 linear clamp sampler.
cbuffer Parameters : register(b0)
{
    float smoothness;
    float pad0;
    float pad1;
    float pad2;
};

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

    float4 color = input[id.xy];
    float3 sum = 0;
    float weights = 0;
    for (int y = -3; y <= 3; y++)
    {
        for (int x = -3; x <= 3; x++)
        {
            float3 sample = input[clamp(int2(id.xy) + int2(x, y) * 2, int2(0, 0), int2(width - 1, height - 1))].rgb;
            float3 d = sample - color.rgb;
            float weight = exp(-(x * x + y * y) / 8.0) * exp(-dot(d, d) / 0.02);
            sum += sample * weight;
            weights += weight;
        }
    }

    output[id.xy] = float4(lerp(color.rgb, sum / weights, smoothness), color.a);
}
