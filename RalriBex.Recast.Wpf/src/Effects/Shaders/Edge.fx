// Edge: the edges of everything, found with a Sobel filter over the luminance.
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

    float gx = 0;
    float gy = 0;
    for (int y = -1; y <= 1; y++)
    {
        for (int x = -1; x <= 1; x++)
        {
            float l = Luminance(input[clamp(int2(id.xy) + int2(x, y), int2(0, 0), int2(width - 1, height - 1))].rgb);
            gx += l * x * (y == 0 ? 2 : 1);
            gy += l * y * (x == 0 ? 2 : 1);
        }
    }

    float edge = saturate(length(float2(gx, gy)));
    output[id.xy] = float4(edge.xxx, 1);
}
