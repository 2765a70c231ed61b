// CRT: an old CRT screen, with a curved glass, dark scanlines and darker corners.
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

    float2 uv = (id.xy + 0.5) / float2(width, height);
    float2 centered = uv * 2 - 1;
    centered *= 1 + 0.1 * dot(centered, centered).xx;
    uv = centered * 0.5 + 0.5;
    if (any(uv < 0) || any(uv > 1))
    {
        output[id.xy] = float4(0, 0, 0, 1);
        return;
    }

    float4 color = input.SampleLevel(linearSampler, uv, 0);
    float scanline = (id.y % 3 == 0) ? 0.6 : 1.0;
    float vignette = saturate(1 - 0.4 * dot(centered, centered));
    output[id.xy] = float4(color.rgb * scanline * vignette, color.a);
}
