// Brannan: more contrast and exposure, with a metallic tint.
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

    float4 color = input[id.xy];
    float3 c = saturate((color.rgb - 0.5) * 1.3 + 0.5) * 1.1;
    float3 metal = Luminance(c) * float3(0.9, 0.95, 1.05);
    output[id.xy] = float4(saturate(lerp(c, metal, 0.3)), color.a);
}
